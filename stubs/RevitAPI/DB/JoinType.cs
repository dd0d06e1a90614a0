// Stand-in for Revit's API (Autodesk.Revit.DB): how walls join at an end.
namespace Autodesk.Revit.DB;

public enum JoinType
{
    Abut = 0,
    Miter = 1,
    SquareOff = 2,
}
