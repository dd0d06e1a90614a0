// Stand-in for Revit's API (Autodesk.Revit.DB): a color.
namespace Autodesk.Revit.DB;

public partial class Color
{
}
