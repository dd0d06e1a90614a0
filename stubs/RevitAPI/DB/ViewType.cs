// Stand-in for Revit's API (Autodesk.Revit.DB): the kind of a view.
namespace Autodesk.Revit.DB;

public enum ViewType
{
    Undefined = 0,
    FloorPlan = 1,
    EngineeringPlan = 115,
    AreaPlan = 116,
    CeilingPlan = 2,
    Elevation = 3,
    Section = 117,
    Detail = 118,
    ThreeD = 4,
    Schedule = 5,
    DrawingSheet = 6,
    Legend = 11,
    SystemBrowser = 7,
    ProjectBrowser = 8,
    Report = 9,
    Internal = 214,
    DraftingView = 10,
    Walkthrough = 124,
    Rendering = 125,
}
