// Stand-in for Revit's API (Autodesk.Revit.DB): the names Revit shows for built-in parameters.
namespace Autodesk.Revit.DB;

internal static class ParameterNames
{
    private static readonly Dictionary<BuiltInParameter, string> Known = new()
    {
        [BuiltInParameter.ALL_MODEL_MARK] = "Mark",
        [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = "Comments",
        [BuiltInParameter.ALL_MODEL_TYPE_COMMENTS] = "Type Comments",
        [BuiltInParameter.ALL_MODEL_TYPE_MARK] = "Type Mark",
        [BuiltInParameter.ALL_MODEL_FAMILY_NAME] = "Family Name",
        [BuiltInParameter.SYMBOL_NAME_PARAM] = "Type Name",
        [BuiltInParameter.ELEM_TYPE_PARAM] = "Type",
        [BuiltInParameter.LEVEL_ELEV] = "Elevation",
        [BuiltInParameter.DATUM_TEXT] = "Name",
        [BuiltInParameter.ROOM_NAME] = "Name",
        [BuiltInParameter.ROOM_NUMBER] = "Number",
        [BuiltInParameter.WALL_BASE_CONSTRAINT] = "Base Constraint",
        [BuiltInParameter.WALL_BASE_OFFSET] = "Base Offset",
        [BuiltInParameter.WALL_HEIGHT_TYPE] = "Top Constraint",
        [BuiltInParameter.WALL_TOP_OFFSET] = "Top Offset",
        [BuiltInParameter.WALL_USER_HEIGHT_PARAM] = "Unconnected Height",
        [BuiltInParameter.LEVEL_PARAM] = "Level",
        [BuiltInParameter.FAMILY_LEVEL_PARAM] = "Level",
        [BuiltInParameter.PHASE_CREATED] = "Phase Created",
        [BuiltInParameter.PHASE_DEMOLISHED] = "Phase Demolished",
        [BuiltInParameter.IFC_GUID] = "IfcGUID",
        [BuiltInParameter.VIEW_SCALE] = "View Scale",
    };

    internal static string Of(BuiltInParameter parameter)
    {
        if (Known.TryGetValue(parameter, out string? name)) return name;
        // Names outside the table are built from the enum name (RBS_PIPE_DIAMETER_PARAM gives "Rbs
        // Pipe Diameter"), not taken from Revit's localized labels.
        string[] words = parameter.ToString().Split('_', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words.Where(w => w != "PARAM").Select(w => w[..1] + w[1..].ToLowerInvariant()));
    }
}
