// Stand-in for Revit's API (Autodesk.Revit.DB): a color with transparency.
namespace Autodesk.Revit.DB;

public partial class ColorWithTransparency
{
}
