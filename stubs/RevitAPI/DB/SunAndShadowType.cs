// Stand-in for Revit's API (Autodesk.Revit.DB): the kind of a sun study.
namespace Autodesk.Revit.DB;

public enum SunAndShadowType
{
    StillImage = 0,
    OneDayStudy = 1,
    MultiDayStudy = 2,
    Lighting = 3,
}
