// Stand-in for Revit's API (Autodesk.Revit.DB): the source of a schedule field.
namespace Autodesk.Revit.DB;

public enum ScheduleFieldType
{
    Instance = 0,
    ElementType = 1,
    Count = 2,
    ViewBased = 3,
    Formula = 4,
    Percentage = 5,
    Room = 6,
    FromRoom = 7,
    ToRoom = 8,
}
