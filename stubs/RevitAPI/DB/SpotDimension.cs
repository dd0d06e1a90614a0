// Stand-in for Revit's API (Autodesk.Revit.DB): a spot dimension.
namespace Autodesk.Revit.DB;

public partial class SpotDimension : Dimension
{
    protected SpotDimension() { }
}
