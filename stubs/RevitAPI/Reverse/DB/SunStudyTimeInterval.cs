// Stand-in for Revit's API (Autodesk.Revit.DB): the step of a sun study.
namespace Autodesk.Revit.DB;

public enum SunStudyTimeInterval
{
    Minutes15,
    Minutes30,
    Hour,
    Hours2,
    Day,
    Week,
    Month,
}
