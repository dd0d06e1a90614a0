// Stand-in for Revit's API (Autodesk.Revit.DB): ids of the groups parameters are shown under.
namespace Autodesk.Revit.DB;

public static partial class GroupTypeId
{
    public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data-1.0.0");
    public static ForgeTypeId IdentityData { get; } = new("autodesk.parameter.group:identityData-1.0.0");
    public static ForgeTypeId Materials { get; } = new("autodesk.parameter.group:materials-1.0.0");
}
