// Stand-in for Revit's API (Autodesk.Revit.DB): a room, space or area: placed at a point on a level,
// bounded by the walls around it (found as the nearest wall in each plan direction; rectangular rooms).
namespace Autodesk.Revit.DB;

public partial class SpatialElement : Element
{
    protected SpatialElement() { }

    public double Area => Boundary() is { } loop ? loop.Area() : 0.0;
    public double Perimeter => Boundary()?.GetExactLength() ?? 0.0;

    /// <summary>
    /// The options are ignored, so the loop is the same for every SpatialElementBoundaryLocation.
    /// Revit follows finish, center or core faces as asked.
    /// </summary>
    public IList<IList<BoundarySegment>>? GetBoundarySegments(SpatialElementBoundaryOptions options)
    {
        if (Boundary() is not { } loop) return null;
        var segments = new List<BoundarySegment>();
        foreach (Curve curve in loop) segments.Add(new BoundarySegment(curve, BoundingWallAt(curve)?.Id ?? ElementId.InvalidElementId));
        return new List<IList<BoundarySegment>> { segments };
    }

    /// <summary>Regenerates the boundary: kept as it was last regenerated, the element is modified when the walls around it moved it.</summary>
    internal void RegenerateBoundary()
    {
        string now = Boundary() is { } loop ? string.Join(" ", loop.Select(curve => curve.GetEndPoint(0))) : "";
        if (Get<string>("RegeneratedBoundary") is not { } was) Data["RegeneratedBoundary"] = now;
        else if (was != now) Set("RegeneratedBoundary", now);
    }

    private Wall? BoundingWallAt(Curve edge)
    {
        XYZ mid = edge.Evaluate(0.5, true);
        return Document.AllElements.OfType<Wall>().Where(w => w.Get<Curve>(LocationCurve.CurveKey) is Line)
            .OrderBy(w => w.Get<Curve>(LocationCurve.CurveKey)!.Project(new XYZ(mid.X, mid.Y, w.Get<Curve>(LocationCurve.CurveKey)!.GetEndPoint(0).Z)).Distance)
            .FirstOrDefault();
    }

    /// <summary>The enclosure: the nearest wall face to each side of the location point (east, north, west, south).</summary>
    private CurveLoop? Boundary()
    {
        if (Get<XYZ>(LocationPoint.PointKey) is not { } point) return null;
        double? Nearest(XYZ direction)
        {
            double? best = null;
            foreach (Wall wall in Document.AllElements.OfType<Wall>())
            {
                if (wall.LevelId != LevelId || wall.Get<Curve>(LocationCurve.CurveKey) is not Line line) continue;
                if (Math.Abs(line.Direction.DotProduct(direction)) > 1e-6) continue;
                XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
                XYZ across = new(-direction.Y, direction.X, 0);
                double pa = (a - point).DotProduct(across), pb = (b - point).DotProduct(across);
                if (Math.Min(pa, pb) > 1e-9 || Math.Max(pa, pb) < -1e-9) continue;
                double distance = (a - point).DotProduct(direction) - wall.Width / 2;
                if (distance > 0 && (best is null || distance < best)) best = distance;
            }
            return best;
        }
        double? east = Nearest(XYZ.BasisX), north = Nearest(XYZ.BasisY), west = Nearest(-XYZ.BasisX), south = Nearest(-XYZ.BasisY);
        if (east is null || north is null || west is null || south is null) return null;
        double z = point.Z;
        XYZ p0 = new(point.X - west.Value, point.Y - south.Value, z), p1 = new(point.X + east.Value, point.Y - south.Value, z);
        XYZ p2 = new(point.X + east.Value, point.Y + north.Value, z), p3 = new(point.X - west.Value, point.Y + north.Value, z);
        return CurveLoop.Create(new List<Curve> { Line.CreateBound(p0, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p0) });
    }

    internal override IEnumerable<XYZ> ExtentPoints()
    {
        if (Boundary() is not { } loop) yield break;
        double height = ParameterValue<double?>(BuiltInParameter.ROOM_UPPER_OFFSET) ?? 10.0;
        foreach (Curve c in loop)
        {
            yield return c.GetEndPoint(0);
            yield return c.GetEndPoint(0) + XYZ.BasisZ * height;
        }
    }
}

public partial class BoundarySegment
{
    private readonly Curve _curve;
    internal BoundarySegment(Curve curve, ElementId elementId)
    {
        _curve = curve;
        ElementId = elementId;
    }

    public ElementId ElementId { get; }
    /// <summary>
    /// Always invalid here. Revit gives the element in a linked model when the segment is bounded
    /// by one.
    /// </summary>
    public ElementId LinkElementId => ElementId.InvalidElementId;
    public Curve GetCurve() => _curve.Clone();
}

public partial class SpatialElementBoundaryOptions
{
    public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    public bool StoreFreeBoundaryFaces { get; set; }
}

public partial class LinkElementId
{
    public LinkElementId(ElementId hostElementId) => HostElementId = hostElementId;
    public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId)
    {
        LinkInstanceId = linkInstanceId;
        LinkedElementId = linkedElementId;
        HostElementId = ElementId.InvalidElementId;
    }

    public ElementId HostElementId { get; }
    public ElementId LinkInstanceId { get; } = ElementId.InvalidElementId;
    public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
}
