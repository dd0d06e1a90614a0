// Stand-in for Revit's API (Autodesk.Revit.DB): a triangle mesh.
namespace Autodesk.Revit.DB;

public partial class Mesh : GeometryObject, IStoredValue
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
    /// <summary>
    /// Always false in this stub, whatever the triangles are. Revit's Mesh.IsClosed reports whether
    /// the mesh really is closed.
    /// </summary>
    public bool IsClosed => false;
    public MeshTriangle get_Triangle(int index) => new(_vertices, _triangles[index]);

    internal Mesh TransformedBy(Transform transform) => new(_vertices.Select(transform.OfPoint), _triangles, MaterialElementId);

    void IStoredValue.WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteNumber("material", MaterialElementId.Value);
        writer.WriteStartArray("vertices");
        foreach (XYZ v in _vertices) { writer.WriteNumberValue(v.X); writer.WriteNumberValue(v.Y); writer.WriteNumberValue(v.Z); }
        writer.WriteEndArray();
        writer.WriteStartArray("triangles");
        foreach (var (a, b, c) in _triangles) { writer.WriteNumberValue(a); writer.WriteNumberValue(b); writer.WriteNumberValue(c); }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
    {
        double[] v = json.GetProperty("vertices").EnumerateArray().Select(e => e.GetDouble()).ToArray();
        int[] t = json.GetProperty("triangles").EnumerateArray().Select(e => e.GetInt32()).ToArray();
        return new Mesh(Enumerable.Range(0, v.Length / 3).Select(i => new XYZ(v[3 * i], v[3 * i + 1], v[3 * i + 2])),
            Enumerable.Range(0, t.Length / 3).Select(i => (t[3 * i], t[3 * i + 1], t[3 * i + 2])), new ElementId(json.GetProperty("material").GetInt64()));
    }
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
