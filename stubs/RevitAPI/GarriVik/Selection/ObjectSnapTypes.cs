// Stand-in for Revit's API (Autodesk.Revit.UI.Selection): the snaps a point pick uses.
namespace Autodesk.Revit.UI.Selection;

[Flags]
public enum ObjectSnapTypes
{
    None = 0,
    Endpoints = 1,
    Midpoints = 2,
    Nearest = 4,
    WorkPlaneGrid = 8,
    Intersections = 16,
    Centers = 32,
    Perpendicular = 128,
    Tangents = 256,
    Quadrants = 512,
    Points = 1024,
}
