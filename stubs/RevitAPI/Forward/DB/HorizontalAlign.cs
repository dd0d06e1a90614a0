// Stand-in for Revit's API (Autodesk.Revit.DB): horizontal alignment of model text.
namespace Autodesk.Revit.DB;

public enum HorizontalAlign
{
    Left = 1,
    Center = 2,
    Right = 4,
}
