// Stand-in for Revit's API (Autodesk.Revit.DB): the geometry of an element.
namespace Autodesk.Revit.DB;

public partial class GeometryElement : GeometryObject
{
}
