// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): the shape of a stair run.
namespace Autodesk.Revit.DB.Architecture;

public enum StairsRunStyle
{
    Straight = 0,
    Winder = 1,
    Spiral = 2,
    Sketched = 3,
}
