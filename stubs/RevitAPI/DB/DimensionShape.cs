// Stand-in for Revit's API (Autodesk.Revit.DB): the shape of a dimension.
namespace Autodesk.Revit.DB;

public enum DimensionShape
{
    Linear = 0,
    Radial = 1,
    Angular = 2,
    ArcLength = 3,
    SpotElevation = 4,
    SpotCoordinate = 5,
    Diameter = 7,
}
