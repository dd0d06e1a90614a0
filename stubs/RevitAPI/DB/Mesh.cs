// Stand-in for Revit's API (Autodesk.Revit.DB): a triangle mesh.
namespace Autodesk.Revit.DB;

public partial class Mesh : GeometryObject
{
    private readonly List<XYZ> _vertices;
    private readonly List<(int A, int B, int C)> _triangles;

    internal Mesh(IEnumerable<XYZ> vertices, IEnumerable<(int, int, int)> triangles, ElementId materialId)
    {
        _vertices = vertices.ToList();
        _triangles = triangles.ToList();
        MaterialElementId = materialId;
    }

    public IList<XYZ> Vertices => _vertices.ToList();
    public int NumTriangles => _triangles.Count;
    public ElementId MaterialElementId { get; }
    public bool IsClosed => false;
    public MeshTriangle get_Triangle(int index) => new(_vertices, _triangles[index]);
}

public partial class MeshTriangle
{
    private readonly List<XYZ> _vertices;
    private readonly (int A, int B, int C) _indices;

    internal MeshTriangle(List<XYZ> vertices, (int, int, int) indices)
    {
        _vertices = vertices;
        _indices = indices;
    }

    public XYZ get_Vertex(int index) => _vertices[(int)get_Index(index)];
    public uint get_Index(int index) => (uint)(index switch { 0 => _indices.A, 1 => _indices.B, 2 => _indices.C, _ => throw new ArgumentOutOfRangeException(nameof(index)) });
}
