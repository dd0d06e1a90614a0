// Stand-in for Revit's API (Autodesk.Revit.DB): a planar polygonal face (outward normal, UV in its own basis).
namespace Autodesk.Revit.DB;

public partial class PlanarFace : Face
{
    internal PlanarFace(IReadOnlyList<XYZ> polygon, ElementId materialId)
    {
        Polygon = polygon.ToList();
        MaterialElementId = materialId;
        XYZ normal = CurveLoop.NewellNormal(Polygon);
        FaceNormal = normal.IsZeroLength() ? XYZ.BasisZ : normal.Normalize();
        Origin = Polygon[0];
        XYZ x = Polygon.Skip(1).Select(p => p - Origin).FirstOrDefault(v => !v.IsZeroLength()) ?? XYZ.BasisX;
        XVector = (x - FaceNormal * x.DotProduct(FaceNormal)).Normalize();
        YVector = FaceNormal.CrossProduct(XVector);
    }

    internal Solid? Owner { get; set; }
    internal List<XYZ> Polygon { get; }
    public XYZ FaceNormal { get; }
    public XYZ Origin { get; }
    public XYZ XVector { get; }
    public XYZ YVector { get; }

    public override double Area => CurveLoop.NewellNormal(Polygon).GetLength() / 2;
    public override XYZ ComputeNormal(UV point) => FaceNormal;
    public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;

    private UV ToUV(XYZ point)
    {
        XYZ d = point - Origin;
        return new UV(d.DotProduct(XVector), d.DotProduct(YVector));
    }

    public override bool IsInside(UV point)
    {
        List<UV> polygon = Polygon.Select(ToUV).ToList();
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            UV a = polygon[i], b = polygon[j];
            if ((a.V > point.V) != (b.V > point.V) && point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U) inside = !inside;
        }
        return inside;
    }

    /// <summary>The foot of the perpendicular when it falls inside the face, else null (as Revit).</summary>
    public override IntersectionResult? Project(XYZ point)
    {
        UV uv = ToUV(point);
        if (!IsInside(uv)) return null;
        XYZ at = Evaluate(uv);
        return new IntersectionResult(at, 0, at.DistanceTo(point), uv);
    }

    public override BoundingBoxUV GetBoundingBox()
    {
        List<UV> uv = Polygon.Select(ToUV).ToList();
        return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
    }

    public override Mesh Triangulate()
    {
        var triangles = new List<(int, int, int)>();
        for (int i = 1; i + 1 < Polygon.Count; i++) triangles.Add((0, i, i + 1));
        return new Mesh(Polygon, triangles, MaterialElementId);
    }

    public override EdgeArrayArray EdgeLoops
    {
        get
        {
            // One loop from the single outline, so a face here never has holes, whereas a Revit
            // face can carry inner loops too.
            var loop = new EdgeArray();
            for (int i = 0; i < Polygon.Count; i++)
            {
                XYZ a = Polygon[i], b = Polygon[(i + 1) % Polygon.Count];
                if (a.DistanceTo(b) > 1e-9) loop.Append(new Edge(Line.CreateBound(a, b), this));
            }
            var loops = new EdgeArrayArray();
            loops.Append(loop);
            return loops;
        }
    }
}
