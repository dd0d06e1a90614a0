// Stand-in for Revit's API (Autodesk.Revit.DB): the cross-section of a wall.
namespace Autodesk.Revit.DB;

public enum WallCrossSection
{
    Vertical = 1,
    Slanted = 2,
    Tapered = 3,
}
