// Stand-in for Revit's API (Autodesk.Revit.DB): a plane of a plan's view range.
namespace Autodesk.Revit.DB;

public enum PlanViewPlane
{
    TopClipPlane = 0,
    CutPlane = 1,
    BottomClipPlane = 2,
    UnderlayBottom = 3,
    ViewDepthPlane = 4,
}
