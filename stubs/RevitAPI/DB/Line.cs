// Stand-in for Revit's API (Autodesk.Revit.DB): a straight line (bound segment or unbound), parameter = distance from Origin.
namespace Autodesk.Revit.DB;

public partial class Line : Curve
{
    private Line(XYZ origin, XYZ direction, double start, double end, bool bound)
    {
        Origin = origin;
        Direction = direction;
        _start = start;
        _end = end;
        IsBound = bound;
    }

    public XYZ Origin { get; }
    public XYZ Direction { get; }

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        double length = endpoint1.DistanceTo(endpoint2);
        if (length < ShortCurveTolerance)
            throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
        return new Line(endpoint1, (endpoint2 - endpoint1) / length, 0, length, true);
    }

    public static Line CreateUnbound(XYZ origin, XYZ direction)
    {
        if (direction.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The direction is zero.");
        return new Line(origin, direction.Normalize(), 0, 1, false);
    }

    /// <summary>Revit's shortest allowed curve (1/256 ft); Application.ShortCurveTolerance reports it.</summary>
    internal const double ShortCurveTolerance = 0.00256;

    internal override XYZ PointAt(double parameter) => Origin + Direction * parameter;
    internal override XYZ DerivativeAt(double parameter) => Direction;
    public override double Length => IsBound ? Math.Abs(_end - _start) : double.PositiveInfinity;
    internal override Curve CopyCurve() => new Line(Origin, Direction, _start, _end, IsBound);
    internal override Curve Reversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));

    internal override Curve TransformedBy(Transform transform)
        => IsBound
            ? CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)))
            : CreateUnbound(transform.OfPoint(Origin), transform.OfVector(Direction));

    public override IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

    public override IntersectionResult Project(XYZ point)
    {
        double t = (point - Origin).DotProduct(Direction);
        if (IsBound) t = Math.Clamp(t, Math.Min(_start, _end), Math.Max(_start, _end));
        XYZ at = PointAt(t);
        return new IntersectionResult(at, t, at.DistanceTo(point));
    }

    public override void WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        WritePoint(writer, "origin", Origin);
        WritePoint(writer, "direction", Direction);
        writer.WriteNumber("start", _start);
        writer.WriteNumber("end", _end);
        writer.WriteBoolean("bound", IsBound);
        writer.WriteEndObject();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
        => new Line(ReadPoint(json, "origin"), ReadPoint(json, "direction"), json.GetProperty("start").GetDouble(),
            json.GetProperty("end").GetDouble(), json.GetProperty("bound").GetBoolean());
}
