// Stand-in for Revit's API (Autodesk.Revit.DB): a viewport on a sheet.
namespace Autodesk.Revit.DB;

public partial class Viewport : Element
{
    protected Viewport() { }
}
