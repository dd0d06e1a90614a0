// Stand-in for Revit's API (Autodesk.Revit.DB): ids of built-in parameters as ForgeTypeIds.
namespace Autodesk.Revit.DB;

public static partial class ParameterTypeId
{
    public static ForgeTypeId DoorOperationType { get; } = new("autodesk.revit.parameter:doorOperationType-1.0.0");
    public static ForgeTypeId DoorEvacuationExitType { get; } = new("autodesk.revit.parameter:doorEvacuationExitType-1.0.0");
}
