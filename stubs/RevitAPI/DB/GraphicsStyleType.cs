// Stand-in for Revit's API (Autodesk.Revit.DB): projection or cut graphics.
namespace Autodesk.Revit.DB;

public enum GraphicsStyleType
{
    Projection = 0,
    Cut = 1,
}
