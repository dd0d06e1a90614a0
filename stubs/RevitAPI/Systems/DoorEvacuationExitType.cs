// Stand-in for Revit's API (Autodesk.Revit.DB): the evacuation role of a door (DoorEvacuationExitType).
namespace Autodesk.Revit.DB;

public enum DoorEvacuationExitType
{
    Unknown = 0,
    None = 1,
    Exterior = 2,
    Interior = 3,
    InteriorPassage = 4,
}
