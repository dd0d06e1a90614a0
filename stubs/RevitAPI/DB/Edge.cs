// Stand-in for Revit's API (Autodesk.Revit.DB): an edge of a solid.
namespace Autodesk.Revit.DB;

public partial class Edge : GeometryObject
{
}
