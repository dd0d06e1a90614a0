// Stand-in for Revit's API (Autodesk.Revit.DB): a schedule column's horizontal alignment.
namespace Autodesk.Revit.DB;

public enum ScheduleHorizontalAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
}
