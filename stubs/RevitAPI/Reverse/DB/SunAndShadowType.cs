// Stand-in for Revit's API (Autodesk.Revit.DB): the kind of a sun study.
namespace Autodesk.Revit.DB;

public enum SunAndShadowType
{
    StillImage,
    OneDayStudy,
    MultiDayStudy,
    Lighting,
}
