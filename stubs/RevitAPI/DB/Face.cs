// Stand-in for Revit's API (Autodesk.Revit.DB): a face of a solid.
namespace Autodesk.Revit.DB;

public abstract partial class Face : GeometryObject
{
}
