// Stand-in for Revit's API (Autodesk.Revit.DB): how a tag's leader ends.
namespace Autodesk.Revit.DB;

public enum LeaderEndCondition
{
    Attached = 0,
    Free = 1,
}
