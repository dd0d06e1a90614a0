// Stand-in for Revit's API (Autodesk.Revit.DB): whether a schedule field shows totals, minimum or maximum.
namespace Autodesk.Revit.DB;

public enum ScheduleFieldDisplayType
{
    Standard = 0,
    Totals = 1,
    MinMax = 2,
    Max = 3,
    Min = 4,
}
