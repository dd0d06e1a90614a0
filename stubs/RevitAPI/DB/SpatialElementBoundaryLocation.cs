// Stand-in for Revit's API (Autodesk.Revit.DB): which face of the bounding elements a room's boundary follows.
namespace Autodesk.Revit.DB;

public enum SpatialElementBoundaryLocation
{
    Finish = 0,
    Center = 1,
    CoreBoundary = 2,
    CoreCenter = 3,
}
