// Stand-in for Revit's API (Autodesk.Revit.DB): a solid, here a closed polyhedron of planar faces
// with its real volume, area and centroid.
namespace Autodesk.Revit.DB;

public partial class Solid : GeometryObject, IStoredValue
{
    private readonly List<PlanarFace> _faces;

    internal Solid(IEnumerable<IReadOnlyList<XYZ>> polygons, ElementId? materialId = null)
    {
        // Only flat polygon faces with at least three vertices are kept. Revit solids can also
        // have curved faces.
        _faces = polygons.Where(p => p.Count >= 3).Select(p => new PlanarFace(p, materialId ?? ElementId.InvalidElementId)).ToList();
        foreach (PlanarFace face in _faces) face.Owner = this;
    }

    /// <summary>The prism of a planar polygon swept along a direction.</summary>
    internal static Solid Extrusion(IReadOnlyList<XYZ> profile, XYZ direction, ElementId? materialId = null)
    {
        List<XYZ> bottom = profile.ToList();
        // Orient the base so its normal points against the sweep (outward).
        if (CurveLoop.NewellNormal(bottom).DotProduct(direction) > 0) bottom.Reverse();
        List<XYZ> top = bottom.Select(p => p + direction).Reverse().ToList();
        var polygons = new List<IReadOnlyList<XYZ>> { bottom, top };
        for (int i = 0; i < bottom.Count; i++)
        {
            XYZ a = bottom[i], b = bottom[(i + 1) % bottom.Count];
            polygons.Add(new[] { b, a, a + direction, b + direction });
        }
        return new Solid(polygons, materialId);
    }

    internal static Solid Box(XYZ min, XYZ max, ElementId? materialId = null)
        => Extrusion(new[] { min, new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z) },
            new XYZ(0, 0, max.Z - min.Z), materialId);

    internal IReadOnlyList<PlanarFace> PlanarFaces => _faces;

    public FaceArray Faces => new(_faces);

    public EdgeArray Edges
    {
        get
        {
            var edges = new EdgeArray();
            var seen = new HashSet<(string, string)>();
            foreach (PlanarFace face in _faces)
            {
                for (int i = 0; i < face.Polygon.Count; i++)
                {
                    XYZ a = face.Polygon[i], b = face.Polygon[(i + 1) % face.Polygon.Count];
                    string ka = a.ToString(), kb = b.ToString();
                    // Each shared edge is kept once and is tied only to the first face found. A
                    // Revit edge knows both faces that meet at it.
                    if (!seen.Add(string.CompareOrdinal(ka, kb) < 0 ? (ka, kb) : (kb, ka))) continue;
                    if (a.DistanceTo(b) < 1e-9) continue;
                    edges.Append(new Edge(Line.CreateBound(a, b), face));
                }
            }
            return edges;
        }
    }

    /// <summary>Volume by the divergence theorem over the faces.</summary>
    public double Volume
    {
        get
        {
            double volume = 0;
            foreach (PlanarFace face in _faces)
            {
                IReadOnlyList<XYZ> p = face.Polygon;
                for (int i = 1; i + 1 < p.Count; i++) volume += p[0].DotProduct(p[i].CrossProduct(p[i + 1])) / 6;
            }
            return Math.Abs(volume);
        }
    }

    public double SurfaceArea => _faces.Sum(f => f.Area);

    public XYZ ComputeCentroid()
    {
        double volume = 0;
        XYZ sum = XYZ.Zero;
        foreach (PlanarFace face in _faces)
        {
            IReadOnlyList<XYZ> p = face.Polygon;
            for (int i = 1; i + 1 < p.Count; i++)
            {
                double v = p[0].DotProduct(p[i].CrossProduct(p[i + 1])) / 6;
                volume += v;
                sum += (p[0] + p[i] + p[i + 1]) * (v / 4);
            }
        }
        return Math.Abs(volume) < 1e-12 ? XYZ.Zero : sum / volume;
    }

    public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Around(_faces.SelectMany(f => f.Polygon)) ?? new BoundingBoxXYZ();

    internal IEnumerable<XYZ> Vertices => _faces.SelectMany(f => f.Polygon);

    internal Solid TransformedBy(Transform transform)
        => new(_faces.Select(f => (IReadOnlyList<XYZ>)f.Polygon.Select(transform.OfPoint).ToList()), _faces.FirstOrDefault()?.MaterialElementId);

    void IStoredValue.WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteNumber("material", _faces.FirstOrDefault()?.MaterialElementId.Value ?? -1);
        writer.WriteStartArray("faces");
        foreach (PlanarFace face in _faces)
        {
            writer.WriteStartArray();
            foreach (XYZ v in face.Polygon) { writer.WriteNumberValue(v.X); writer.WriteNumberValue(v.Y); writer.WriteNumberValue(v.Z); }
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
    {
        var faces = json.GetProperty("faces").EnumerateArray().Select(f =>
        {
            double[] v = f.EnumerateArray().Select(e => e.GetDouble()).ToArray();
            return (IReadOnlyList<XYZ>)Enumerable.Range(0, v.Length / 3).Select(i => new XYZ(v[3 * i], v[3 * i + 1], v[3 * i + 2])).ToList();
        }).ToList();
        return new Solid(faces, new ElementId(json.GetProperty("material").GetInt64()));
    }
}
