// Stand-in for Revit's API (Autodesk.Revit.DB): the orientation of a tag.
namespace Autodesk.Revit.DB;

public enum TagOrientation
{
    Horizontal = 0,
    Vertical = 1,
    AnyModelDirection = 2,
}
