// Stand-in for Revit's API (Autodesk.Revit.DB): a datum (level, grid, reference plane).
namespace Autodesk.Revit.DB;

public partial class DatumPlane : Element
{
    protected DatumPlane() { }
}
