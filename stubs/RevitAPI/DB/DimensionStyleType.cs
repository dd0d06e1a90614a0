// Stand-in for Revit's API (Autodesk.Revit.DB): the style of a dimension type.
namespace Autodesk.Revit.DB;

public enum DimensionStyleType
{
    Linear = 0,
    Angular = 1,
    Radial = 2,
    ArcLength = 3,
    SpotElevation = 4,
    SpotCoordinate = 5,
    SpotSlope = 6,
    Diameter = 7,
    LinearFixed = 8,
    AlignmentStationLabel = 9,
}
