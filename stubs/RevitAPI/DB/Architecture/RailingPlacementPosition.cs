// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): where a stair's railing is placed.
namespace Autodesk.Revit.DB.Architecture;

public enum RailingPlacementPosition
{
    Treads = 0,
    Stringer = 1,
}
