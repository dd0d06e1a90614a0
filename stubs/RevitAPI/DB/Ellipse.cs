// Stand-in for Revit's API (Autodesk.Revit.DB): an ellipse or elliptical arc; parameter = angle (radians).
namespace Autodesk.Revit.DB;

public partial class Ellipse : Curve
{
    private Ellipse(XYZ center, double radiusX, double radiusY, XYZ xAxis, XYZ yAxis, double start, double end, bool bound = true)
    {
        Center = center;
        RadiusX = radiusX;
        RadiusY = radiusY;
        // The axes are only normalized here and never checked for being at right angles; Revit's
        // Ellipse.CreateCurve rejects axes that are not unit length and orthogonal.
        XDirection = xAxis.Normalize();
        YDirection = yAxis.Normalize();
        _start = start;
        _end = end;
        IsBound = bound;
    }

    public XYZ Center { get; }
    public double RadiusX { get; }
    public double RadiusY { get; }
    public XYZ XDirection { get; }
    public XYZ YDirection { get; }
    public XYZ Normal => XDirection.CrossProduct(YDirection).Normalize();
    public override bool IsCyclic => true;
    public override double Period => 2 * Math.PI;

    public static Curve CreateCurve(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double startParameter, double endParameter)
    {
        if (xRadius <= 0 || yRadius <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The radii must be positive.");
        if (endParameter <= startParameter) throw new Autodesk.Revit.Exceptions.ArgumentException("The end parameter must follow the start.");
        if (Math.Abs(xRadius - yRadius) < 1e-9) return Arc.Create(center, xRadius, startParameter, endParameter, xAxis, yAxis);
        return new Ellipse(center, xRadius, yRadius, xAxis, yAxis, startParameter, endParameter);
    }

    internal override XYZ PointAt(double t) => Center + XDirection * (RadiusX * Math.Cos(t)) + YDirection * (RadiusY * Math.Sin(t));
    internal override XYZ DerivativeAt(double t) => XDirection * (-RadiusX * Math.Sin(t)) + YDirection * (RadiusY * Math.Cos(t));
    internal override Curve CopyCurve() => new Ellipse(Center, RadiusX, RadiusY, XDirection, YDirection, _start, _end, IsBound);
    internal override Curve Reversed() => new Ellipse(Center, RadiusX, RadiusY, XDirection, -YDirection, -_end, -_start);

    internal override Curve TransformedBy(Transform transform)
        => new Ellipse(transform.OfPoint(Center), RadiusX * transform.OfVector(XDirection).GetLength(),
            RadiusY * transform.OfVector(YDirection).GetLength(), transform.OfVector(XDirection), transform.OfVector(YDirection),
            _start, _end, IsBound);

    /// <summary>
    /// Writing and reading the ellipse as JSON exists only in this stub; Revit's Ellipse has no
    /// WriteStored or ReadStored.
    /// </summary>
    public override void WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        WritePoint(writer, "center", Center);
        writer.WriteNumber("radiusX", RadiusX);
        writer.WriteNumber("radiusY", RadiusY);
        WritePoint(writer, "x", XDirection);
        WritePoint(writer, "y", YDirection);
        writer.WriteNumber("start", _start);
        writer.WriteNumber("end", _end);
        writer.WriteBoolean("bound", IsBound);
        writer.WriteEndObject();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
        => new Ellipse(ReadPoint(json, "center"), json.GetProperty("radiusX").GetDouble(), json.GetProperty("radiusY").GetDouble(),
            ReadPoint(json, "x"), ReadPoint(json, "y"), json.GetProperty("start").GetDouble(), json.GetProperty("end").GetDouble(),
            json.GetProperty("bound").GetBoolean());
}
