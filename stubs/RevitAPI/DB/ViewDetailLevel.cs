// Stand-in for Revit's API (Autodesk.Revit.DB): the level of detail of a view.
namespace Autodesk.Revit.DB;

public enum ViewDetailLevel
{
    Undefined = 0,
    Coarse = 1,
    Medium = 2,
    Fine = 3,
}
