// Stand-in for the native point-cloud library (PointStreamCLI): a clipping region; a point is kept when the region
// contains it. The region is held as a tree of plain shapes that can be written to and read from JSON.
using Newtonsoft.Json.Linq;

namespace CLI;

public class ClippingRegion
{
    internal RegionNode? Node;

    /// <summary>An empty region object; FromJsonString fills it.</summary>
    public ClippingRegion() { }

    internal ClippingRegion(RegionNode node) { Node = node; }

    /// <summary>True when the region keeps the point. An unfilled region keeps every point.</summary>
    public bool contains(Vector3 point) => Node?.Contains(point) ?? true;

    public string ToJsonString() => (Node?.ToJson() ?? new JObject { ["type"] = "all" }).ToString(Newtonsoft.Json.Formatting.None);

    public void FromJsonString(string json) => Node = RegionNode.FromJson(JObject.Parse(json));

    public ClippingRegion Clone() => new ClippingRegion(RegionNode.FromJson(JObject.Parse(ToJsonString())));
}

public class InvertedClippingRegion : ClippingRegion
{
    private readonly ClippingRegion _inner;

    public InvertedClippingRegion(ClippingRegion inner) : base(new NotNode(inner.Node ?? new AllNode()))
    {
        _inner = inner;
    }

    /// <summary>The region this one inverts (inverting it again).</summary>
    public ClippingRegion CreateInverted() => _inner;
}

public class UnionClippingRegion : ClippingRegion
{
    private readonly List<ClippingRegion> _regions;

    public UnionClippingRegion(IEnumerable<ClippingRegion> regions)
        : this(regions.ToList()) { }

    private UnionClippingRegion(List<ClippingRegion> regions) : base(new UnionNode(regions.Select(r => r.Node ?? new AllNode()).ToList()))
    {
        _regions = regions;
    }

    public int Count => _regions.Count;
    public ClippingRegion this[int index] => _regions[index];
}

public class IntersectionClippingRegion : ClippingRegion
{
    private readonly List<ClippingRegion> _regions;

    public IntersectionClippingRegion(IEnumerable<ClippingRegion> regions)
        : this(regions.ToList()) { }

    private IntersectionClippingRegion(List<ClippingRegion> regions) : base(new IntersectionNode(regions.Select(r => r.Node ?? new AllNode()).ToList()))
    {
        _regions = regions;
    }

    public int Count => _regions.Count;
    public ClippingRegion this[int index] => _regions[index];
}

public class ConvexPolytopeClippingRegion : ClippingRegion
{
    public ConvexPolytopeClippingRegion(IEnumerable<HalfSpace> halfSpaces) : base(new PolytopeNode(halfSpaces.ToList())) { }
}

/// <summary>A polygon drawn on screen: keeps the points whose projection falls inside it.</summary>
public class ProjectedPolygonClippingRegion : ClippingRegion
{
    public ProjectedPolygonClippingRegion(System.Numerics.Vector2[] polygon, Viewport viewport, System.Numerics.Matrix4x4 viewProjection)
        : base(new ProjectedNode(new ScreenPolygon(polygon), viewport, viewProjection)) { }
}

public class ProjectedRectangleClippingRegion : ClippingRegion
{
    public ProjectedRectangleClippingRegion(System.Numerics.Vector2 origin, System.Numerics.Vector2 corner, Viewport viewport, System.Numerics.Matrix4x4 viewProjection)
        : base(new ProjectedNode(new ScreenPolygon(new[]
        {
            origin, new System.Numerics.Vector2(corner.X, origin.Y), corner, new System.Numerics.Vector2(origin.X, corner.Y)
        }), viewport, viewProjection)) { }
}

public class ProjectedCircleClippingRegion : ClippingRegion
{
    public ProjectedCircleClippingRegion(System.Numerics.Vector2 center, float radius, Viewport viewport, System.Numerics.Matrix4x4 viewProjection)
        : base(new ProjectedNode(new ScreenCircle(center, radius), viewport, viewProjection)) { }
}
