// Stand-in for Revit's API (Autodesk.Revit.DB): a solid.
namespace Autodesk.Revit.DB;

public partial class Solid : GeometryObject
{
}
