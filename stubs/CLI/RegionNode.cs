// Stand-in for the native point-cloud library (PointStreamCLI): the shapes a clipping region is built from.
using System.Numerics;
using Newtonsoft.Json.Linq;

namespace CLI;

internal abstract class RegionNode
{
    public abstract bool Contains(Vector3 p);
    public abstract JObject ToJson();

    public static RegionNode FromJson(JObject o)
    {
        string type = (string?)o["type"] ?? "all";
        switch (type)
        {
            case "all": return new AllNode();
            case "not": return new NotNode(FromJson((JObject)o["region"]!));
            case "union": return new UnionNode(((JArray)o["regions"]!).Select(r => FromJson((JObject)r)).ToList());
            case "intersection": return new IntersectionNode(((JArray)o["regions"]!).Select(r => FromJson((JObject)r)).ToList());
            case "polytope":
                return new PolytopeNode(((JArray)o["halfSpaces"]!).Select(h =>
                {
                    var a = h.Values<double>().ToArray();
                    return new HalfSpace(new Vector3(a[0], a[1], a[2]), new Vector3(a[3], a[4], a[5]));
                }).ToList());
            case "projected":
            {
                var vp = ((JArray)o["viewport"]!).Values<int>().ToArray();
                var m = ((JArray)o["viewProjection"]!).Values<float>().ToArray();
                var matrix = new Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
                var shapeJson = (JObject)o["shape"]!;
                ScreenShape shape = (string?)shapeJson["type"] == "circle"
                    ? new ScreenCircle(new Vector2((float)shapeJson["x"]!, (float)shapeJson["y"]!), (float)shapeJson["radius"]!)
                    : new ScreenPolygon(((JArray)shapeJson["points"]!).Select(p => new Vector2((float)p[0]!, (float)p[1]!)).ToArray());
                return new ProjectedNode(shape, new Viewport(vp[0], vp[1], vp[2], vp[3]), matrix);
            }
            default: throw new FormatException($"unknown clipping region type '{type}'");
        }
    }
}

internal sealed class AllNode : RegionNode
{
    public override bool Contains(Vector3 p) => true;
    public override JObject ToJson() => new() { ["type"] = "all" };
}

internal sealed class NotNode(RegionNode inner) : RegionNode
{
    public override bool Contains(Vector3 p) => !inner.Contains(p);
    public override JObject ToJson() => new() { ["type"] = "not", ["region"] = inner.ToJson() };
}

internal sealed class UnionNode(List<RegionNode> parts) : RegionNode
{
    public override bool Contains(Vector3 p) => parts.Any(r => r.Contains(p));
    public override JObject ToJson() => new() { ["type"] = "union", ["regions"] = new JArray(parts.Select(r => r.ToJson())) };
}

internal sealed class IntersectionNode(List<RegionNode> parts) : RegionNode
{
    public override bool Contains(Vector3 p) => parts.All(r => r.Contains(p));
    public override JObject ToJson() => new() { ["type"] = "intersection", ["regions"] = new JArray(parts.Select(r => r.ToJson())) };
}

internal sealed class PolytopeNode(List<HalfSpace> halfSpaces) : RegionNode
{
    public override bool Contains(Vector3 p) => halfSpaces.All(h => h.contains(p));
    public override JObject ToJson() => new()
    {
        ["type"] = "polytope",
        ["halfSpaces"] = new JArray(halfSpaces.Select(h => new JArray(h.Origin.X, h.Origin.Y, h.Origin.Z, h.Normal.X, h.Normal.Y, h.Normal.Z)))
    };
}

internal abstract class ScreenShape
{
    public abstract bool Contains(Vector2 s);
    public abstract JObject ToJson();
}

internal sealed class ScreenPolygon(Vector2[] points) : ScreenShape
{
    public override bool Contains(Vector2 s)
    {
        bool inside = false;
        for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
        {
            var a = points[i];
            var b = points[j];
            if ((a.Y > s.Y) != (b.Y > s.Y) && s.X < (b.X - a.X) * (s.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    public override JObject ToJson() => new() { ["type"] = "polygon", ["points"] = new JArray(points.Select(p => new JArray(p.X, p.Y))) };
}

internal sealed class ScreenCircle(Vector2 center, float radius) : ScreenShape
{
    public override bool Contains(Vector2 s) => Vector2.Distance(s, center) <= radius;
    public override JObject ToJson() => new() { ["type"] = "circle", ["x"] = center.X, ["y"] = center.Y, ["radius"] = radius };
}

/// <summary>A screen shape seen through a camera: projects each point (row vector times view-projection) to pixels.</summary>
internal sealed class ProjectedNode(ScreenShape shape, Viewport viewport, Matrix4x4 viewProjection) : RegionNode
{
    public override bool Contains(Vector3 p)
    {
        var clip = Vector4.Transform(new Vector4((float)p.X, (float)p.Y, (float)p.Z, 1f), viewProjection);
        if (clip.W <= 0) return false;
        float sx = viewport.X + (clip.X / clip.W + 1f) * 0.5f * viewport.Width;
        float sy = viewport.Y + (1f - clip.Y / clip.W) * 0.5f * viewport.Height;
        return shape.Contains(new Vector2(sx, sy));
    }

    public override JObject ToJson()
    {
        var m = viewProjection;
        return new JObject
        {
            ["type"] = "projected",
            ["shape"] = shape.ToJson(),
            ["viewport"] = new JArray(viewport.X, viewport.Y, viewport.Width, viewport.Height),
            ["viewProjection"] = new JArray(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44),
        };
    }
}
