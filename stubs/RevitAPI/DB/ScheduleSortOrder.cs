// Stand-in for Revit's API (Autodesk.Revit.DB): the order of a schedule sort.
namespace Autodesk.Revit.DB;

public enum ScheduleSortOrder
{
    Ascending = 0,
    Descending = 1,
}
