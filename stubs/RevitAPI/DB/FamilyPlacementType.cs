// Stand-in for Revit's API (Autodesk.Revit.DB): how a family is placed.
namespace Autodesk.Revit.DB;

public enum FamilyPlacementType
{
    Invalid = -1,
    OneLevelBased = 0,
    OneLevelBasedHosted = 1,
    TwoLevelsBased = 2,
    ViewBased = 3,
    WorkPlaneBased = 4,
    CurveBased = 5,
    CurveBasedDetail = 6,
    CurveDrivenStructural = 7,
    Adaptive = 8,
}
