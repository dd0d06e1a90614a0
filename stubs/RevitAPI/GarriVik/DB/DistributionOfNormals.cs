// Stand-in for Revit's API (Autodesk.Revit.DB): where a mesh's normals are given.
namespace Autodesk.Revit.DB;

public enum DistributionOfNormals
{
    AtEachPoint,
    OnePerFace,
    OnEachFacet,
}
