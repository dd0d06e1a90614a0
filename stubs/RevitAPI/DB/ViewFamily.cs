// Stand-in for Revit's API (Autodesk.Revit.DB): the family of a view type.
namespace Autodesk.Revit.DB;

public enum ViewFamily
{
    Invalid = 101,
    ThreeDimensional = 102,
    Walkthrough = 103,
    ImageView = 104,
    Schedule = 105,
    CostReport = 106,
    Sheet = 107,
    Legend = 108,
    FloorPlan = 109,
    StructuralPlan = 110,
    Elevation = 111,
    Section = 112,
    Detail = 113,
    CeilingPlan = 114,
    AreaPlan = 115,
    Drafting = 116,
}
