// Stand-in for Revit's API (Autodesk.Revit.DB): a mesh.
namespace Autodesk.Revit.DB;

public partial class Mesh : GeometryObject
{
}
