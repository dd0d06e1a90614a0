// Stand-in for Revit's API (Autodesk.Revit.DB): a planar face.
namespace Autodesk.Revit.DB;

public partial class PlanarFace : Face
{
}
