// Stand-in for Revit's API (Autodesk.Revit.DB): how a schedule filter compares.
namespace Autodesk.Revit.DB;

public enum ScheduleFilterType
{
    Equal = 0,
    NotEqual = 1,
    GreaterThan = 2,
    GreaterThanOrEqual = 3,
    LessThan = 4,
    LessThanOrEqual = 5,
    Contains = 6,
    NotContains = 7,
    BeginsWith = 8,
    NotBeginsWith = 9,
    EndsWith = 10,
    NotEndsWith = 11,
    HasParameter = 12,
    HasValue = 13,
    HasNoValue = 14,
}
