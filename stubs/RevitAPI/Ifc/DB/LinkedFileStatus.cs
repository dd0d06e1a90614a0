// Stand-in for Revit's API (Autodesk.Revit.DB): the state of a linked file.
namespace Autodesk.Revit.DB;

public enum LinkedFileStatus
{
    Invalid = 0,
    NotFound = 1,
    Unloaded = 2,
    Loaded = 3,
    InClosedWorkset = 4,
    LocallyUnloaded = 5,
    Imported = 6,
}
