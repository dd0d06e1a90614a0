// Stand-in for Revit's API (Autodesk.Revit.DB): how a compound structure ends.
namespace Autodesk.Revit.DB;

public enum EndCapCondition
{
    NoEndCap = 0,
    Exterior = 1,
    Interior = 2,
}
