// Stand-in for Revit's API (Autodesk.Revit.DB): the normals of a mesh, one per triangle (right-hand rule).
namespace Autodesk.Revit.DB;

public partial class Mesh
{
    public DistributionOfNormals DistributionOfNormals => DistributionOfNormals.OnEachFacet;

    public int NumberOfNormals => NumTriangles;

    public IList<XYZ> GetNormals()
    {
        var normals = new List<XYZ>();
        for (int i = 0; i < NumTriangles; i++)
        {
            var t = get_Triangle(i);
            var n = (t.get_Vertex(1) - t.get_Vertex(0)).CrossProduct(t.get_Vertex(2) - t.get_Vertex(0));
            normals.Add(n.IsZeroLength() ? XYZ.Zero : n.Normalize());
        }
        return normals;
    }
}
