// Stand-in for Revit's API (Autodesk.Revit.DB): a grid line.
namespace Autodesk.Revit.DB;

public partial class Grid : DatumPlane
{
    protected Grid() { }
}
