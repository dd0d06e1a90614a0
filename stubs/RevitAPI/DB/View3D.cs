// Stand-in for Revit's API (Autodesk.Revit.DB): a 3D view.
namespace Autodesk.Revit.DB;

public partial class View3D : View
{
    protected View3D() { }
}
