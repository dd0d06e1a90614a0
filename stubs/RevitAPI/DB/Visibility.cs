// Stand-in for Revit's API (Autodesk.Revit.DB): the visibility of a geometry object.
namespace Autodesk.Revit.DB;

public enum Visibility
{
    Invisible = 0,
    Visible = 1,
}
