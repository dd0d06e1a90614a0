// Stand-in for Revit's API (Autodesk.Revit.DB): a dimension.
namespace Autodesk.Revit.DB;

public partial class Dimension : Element
{
    protected Dimension() { }
}
