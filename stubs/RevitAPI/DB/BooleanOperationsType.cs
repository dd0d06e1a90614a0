// Stand-in for Revit's API (Autodesk.Revit.DB): the kind of a solid boolean.
namespace Autodesk.Revit.DB;

public enum BooleanOperationsType
{
    Union = 0,
    Difference = 1,
    Intersect = 2,
}
