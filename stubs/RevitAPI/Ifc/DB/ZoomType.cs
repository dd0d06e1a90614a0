// Stand-in for Revit's API (Autodesk.Revit.DB.ZoomType): how an export scales the view.
namespace Autodesk.Revit.DB;

public enum ZoomType
{
    FitToPage = 0,
    Zoom = 1,
}
