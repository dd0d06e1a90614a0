// Stand-in for Revit's API (Autodesk.Revit.DB): the unit system of a new document.
namespace Autodesk.Revit.DB;

public enum UnitSystem
{
    Imperial = 0,
    Metric = 1,
}
