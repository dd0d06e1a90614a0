// Stand-in for Revit's API (Autodesk.Revit.DB): a circular arc or circle; parameter = angle (radians) from XDirection.
namespace Autodesk.Revit.DB;

public partial class Arc : Curve
{
    private Arc(XYZ center, double radius, XYZ xAxis, XYZ yAxis, double start, double end, bool bound = true)
    {
        Center = center;
        Radius = radius;
        XDirection = xAxis.Normalize();
        YDirection = yAxis.Normalize();
        _start = start;
        _end = end;
        IsBound = bound;
    }

    public XYZ Center { get; }
    public double Radius { get; }
    public XYZ XDirection { get; }
    public XYZ YDirection { get; }
    public XYZ Normal => XDirection.CrossProduct(YDirection).Normalize();
    public override bool IsCyclic => true;
    public override double Period => 2 * Math.PI;

    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
        // Axes that are not of unit length are normalized in this stub, whereas Revit throws for
        // them.
        if (radius <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The radius must be positive.");
        if (endAngle <= startAngle) throw new Autodesk.Revit.Exceptions.ArgumentException("The end angle must follow the start angle.");
        if (Math.Abs(xAxis.Normalize().DotProduct(yAxis.Normalize())) > 1e-9)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The axes must be perpendicular.");
        return new Arc(center, radius, xAxis, yAxis, startAngle, endAngle);
    }

    public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
        => Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

    /// <summary>The arc from end0 to end1 through pointOnArc.</summary>
    public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
    {
        XYZ a = end0, b = pointOnArc, c = end1;
        XYZ ab = b - a, ac = c - a;
        XYZ normal = ab.CrossProduct(ac);
        double n2 = normal.DotProduct(normal);
        if (n2 < 1e-18) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The three points lie on a line.");
        XYZ center = a + (normal.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(normal) * ab.DotProduct(ab)) / (2 * n2);
        double radius = center.DistanceTo(a);
        XYZ z = normal.Normalize();
        XYZ x = (a - center).Normalize();
        XYZ y = z.CrossProduct(x);
        double Angle(XYZ p)
        {
            XYZ d = p - center;
            double angle = Math.Atan2(d.DotProduct(y), d.DotProduct(x));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
        double end = Angle(c);
        if (end < 1e-12) end = 2 * Math.PI;
        return new Arc(center, radius, x, y, 0, end);
    }

    internal override XYZ PointAt(double t) => Center + XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t));
    internal override XYZ DerivativeAt(double t) => XDirection * (-Radius * Math.Sin(t)) + YDirection * (Radius * Math.Cos(t));
    public override double Length => IsBound ? Radius * Math.Abs(_end - _start) : 2 * Math.PI * Radius;
    internal override Curve CopyCurve() => new Arc(Center, Radius, XDirection, YDirection, _start, _end, IsBound);
    internal override Curve Reversed() => new Arc(Center, Radius, XDirection, -YDirection, -_end, -_start);

    internal override Curve TransformedBy(Transform transform)
        => new Arc(transform.OfPoint(Center), Radius * transform.OfVector(XDirection).GetLength(),
            transform.OfVector(XDirection), transform.OfVector(YDirection), _start, _end, IsBound);

    public override IntersectionResult Project(XYZ point)
    {
        XYZ d = point - Center;
        double angle = Math.Atan2(d.DotProduct(YDirection), d.DotProduct(XDirection));
        while (angle < _start) angle += 2 * Math.PI;
        while (angle > _start + 2 * Math.PI) angle -= 2 * Math.PI;
        if (IsBound && angle > _end)
            angle = PointAt(_start).DistanceTo(point) <= PointAt(_end).DistanceTo(point) ? _start : _end;
        XYZ at = PointAt(angle);
        return new IntersectionResult(at, angle, at.DistanceTo(point));
    }

    public override void WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        WritePoint(writer, "center", Center);
        writer.WriteNumber("radius", Radius);
        WritePoint(writer, "x", XDirection);
        WritePoint(writer, "y", YDirection);
        writer.WriteNumber("start", _start);
        writer.WriteNumber("end", _end);
        writer.WriteBoolean("bound", IsBound);
        writer.WriteEndObject();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
        => new Arc(ReadPoint(json, "center"), json.GetProperty("radius").GetDouble(), ReadPoint(json, "x"), ReadPoint(json, "y"),
            json.GetProperty("start").GetDouble(), json.GetProperty("end").GetDouble(), json.GetProperty("bound").GetBoolean());
}
