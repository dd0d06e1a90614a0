// Stand-in for Revit's API (Autodesk.Revit.DB): an edge of a face.
namespace Autodesk.Revit.DB;

public partial class Edge : GeometryObject
{
    private readonly Curve _curve;
    private readonly Face _face;

    internal Edge(Curve curve, Face face)
    {
        _curve = curve;
        _face = face;
    }

    public Curve AsCurve() => _curve.Clone();
    /// <summary>
    /// Ignores the face argument and returns a plain copy of the curve, while Revit orients the
    /// curve along the given face.
    /// </summary>
    public Curve AsCurveFollowingFace(Face face) => _curve.Clone();
    /// <summary>
    /// Ignores the index and always returns the one stored face, while a Revit edge has two faces,
    /// at index 0 and 1.
    /// </summary>
    public Face GetFace(int index) => _face;
    public IList<XYZ> Tessellate() => _curve.Tessellate();
    public double ApproximateLength => _curve.Length;
    public XYZ Evaluate(double parameter) => _curve.Evaluate(parameter, true);
    public Reference? Reference => null;
}

public partial class EdgeArray : IEnumerable<Edge>
{
    private readonly List<Edge> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Edge edge) => _items.Add(edge);
    public Edge this[int index] => _items[index];
    public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class EdgeArrayArray : IEnumerable<EdgeArray>
{
    private readonly List<EdgeArray> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(EdgeArray edges) => _items.Add(edges);
    public EdgeArray this[int index] => _items[index];
    public IEnumerator<EdgeArray> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class FaceArray : IEnumerable<Face>
{
    private readonly List<Face> _items;
    internal FaceArray(IEnumerable<Face> faces) => _items = faces.ToList();
    public FaceArray() => _items = new List<Face>();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Face face) => _items.Add(face);
    public Face this[int index] => _items[index];
    public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
