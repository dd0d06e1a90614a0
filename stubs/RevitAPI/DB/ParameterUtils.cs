// Stand-in for Revit's API (Autodesk.Revit.DB): built-in parameters by ForgeTypeId.
namespace Autodesk.Revit.DB;

public static partial class ParameterUtils
{
    private const string Prefix = "autodesk.revit.parameter:";

    public static bool IsBuiltInParameter(ForgeTypeId parameterTypeId) => GetBuiltInParameter(parameterTypeId) != BuiltInParameter.INVALID;

    public static BuiltInParameter GetBuiltInParameter(ForgeTypeId parameterTypeId)
    {
        if (!parameterTypeId.TypeId.StartsWith(Prefix, StringComparison.Ordinal)) return BuiltInParameter.INVALID;
        string name = parameterTypeId.TypeId[Prefix.Length..];
        int dash = name.LastIndexOf('-');
        if (dash > 0) name = name[..dash];
        // Matches enum names ignoring case and underscores
        // ("autodesk.revit.parameter:wallBaseOffset-1.0.0" gives WALL_BASE_OFFSET), not Revit's
        // own id table.
        return Enum.GetValues<BuiltInParameter>().FirstOrDefault(p => string.Equals(p.ToString().Replace("_", string.Empty), name.Replace("_", string.Empty), StringComparison.OrdinalIgnoreCase),
            BuiltInParameter.INVALID);
    }

    public static ForgeTypeId GetParameterTypeId(BuiltInParameter builtInParameter) => new(Prefix + builtInParameter.ToString().ToLowerInvariant() + "-1.0.0");
}
