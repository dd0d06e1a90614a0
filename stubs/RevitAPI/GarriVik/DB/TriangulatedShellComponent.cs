// Stand-in for Revit's API (Autodesk.Revit.DB): one connected shell of a tessellated solid: shared vertices and
// triangles over them.
namespace Autodesk.Revit.DB;

public partial class TriangulatedShellComponent
{
    private readonly List<XYZ> _vertices;
    private readonly List<TriangleInShellComponent> _triangles;

    internal TriangulatedShellComponent(List<XYZ> vertices, List<TriangleInShellComponent> triangles, bool isClosed)
    {
        _vertices = vertices;
        _triangles = triangles;
        IsClosed = isClosed;
    }

    public bool IsClosed { get; }
    public bool IsValidObject => true;
    public int VertexCount => _vertices.Count;
    public int TriangleCount => _triangles.Count;
    public XYZ GetVertex(int index) => _vertices[index];
    public TriangleInShellComponent GetTriangle(int index) => _triangles[index];
}
