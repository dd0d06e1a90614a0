// Stand-in for Revit's API (Autodesk.Revit.UI.Selection): what a pick takes.
namespace Autodesk.Revit.UI.Selection;

public enum ObjectType
{
    Nothing,
    Element,
    PointOnElement,
    Edge,
    Face,
    LinkedElement,
    Subelement,
}
