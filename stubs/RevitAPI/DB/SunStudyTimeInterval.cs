// Stand-in for Revit's API (Autodesk.Revit.DB): the step of a sun study.
namespace Autodesk.Revit.DB;

public enum SunStudyTimeInterval
{
    FifteenMinutes = 0,
    ThirtyMinutes = 1,
    Hour = 2,
    TwoHours = 3,
    OneDay = 4,
    OneWeek = 5,
    OneMonth = 6,
}
