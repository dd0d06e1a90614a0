// Stand-in for Revit's API (Autodesk.Revit.DB): a curve (bound or unbound) with real evaluation,
// projection, tessellation and transformation; the concrete curves give the parametric form.
namespace Autodesk.Revit.DB;

public abstract partial class Curve : GeometryObject, IStoredValue
{
    protected double _start;
    protected double _end;

    public bool IsBound { get; protected set; } = true;
    public virtual bool IsCyclic => false;
    public virtual double Period => 0;
    public Reference? Reference { get; internal set; }

    /// <summary>The point at a raw parameter.</summary>
    internal abstract XYZ PointAt(double parameter);
    /// <summary>The first derivative at a raw parameter.</summary>
    internal abstract XYZ DerivativeAt(double parameter);
    internal abstract Curve CopyCurve();
    internal abstract Curve TransformedBy(Transform transform);

    public XYZ GetEndPoint(int index)
    {
        if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("An unbound curve has no end points.");
        return index switch
        {
            0 => PointAt(_start),
            1 => PointAt(_end),
            _ => throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index)),
        };
    }

    public double GetEndParameter(int index)
    {
        if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("An unbound curve has no end parameters.");
        return index switch
        {
            0 => _start,
            1 => _end,
            _ => throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index)),
        };
    }

    /// <summary>
    /// Unless a subclass overrides it, the length comes from IntegrateLength, which applies
    /// Simpson's rule over 512 steps. It therefore carries a small integration error even for lines
    /// and arcs, whose lengths Revit gives exactly.
    /// </summary>
    public virtual double Length => IsBound ? IntegrateLength(_start, _end) : double.PositiveInfinity;
    /// <summary>
    /// Revit's ApproximateLength is a quick estimate that can differ from Length; here it is the
    /// same numerical value.
    /// </summary>
    public double ApproximateLength => Length;

    public XYZ Evaluate(double parameter, bool normalized) => PointAt(normalized ? ComputeRawParameter(parameter) : parameter);

    public double ComputeRawParameter(double normalizedParameter) => _start + normalizedParameter * (_end - _start);
    public double ComputeNormalizedParameter(double rawParameter) => (rawParameter - _start) / (_end - _start);

    public Transform ComputeDerivatives(double parameter, bool normalized)
    {
        double raw = normalized ? ComputeRawParameter(parameter) : parameter;
        var transform = Transform.Identity;
        transform.Origin = PointAt(raw);
        transform.BasisX = DerivativeAt(raw);
        double h = 1e-5 * Math.Max(1, Math.Abs(_end - _start));
        transform.BasisY = (DerivativeAt(raw + h) - DerivativeAt(raw - h)) / (2 * h);
        transform.BasisZ = XYZ.Zero;
        return transform;
    }

    public virtual IList<XYZ> Tessellate()
    {
        int segments = Math.Max(2, (int)Math.Ceiling(Math.Abs(_end - _start) / (Math.PI / 36)));
        var points = new List<XYZ>(segments + 1);
        for (int i = 0; i <= segments; i++) points.Add(PointAt(_start + (_end - _start) * i / segments));
        return points;
    }

    /// <summary>
    /// Unlike Revit, which projects onto the whole curve when it is unbound, this search only
    /// covers the stored parameter range. It takes 256 samples and then narrows the bracket 60
    /// times, so the result is approximate.
    /// </summary>
    public virtual IntersectionResult Project(XYZ point)
    {
        // Dense sampling then golden-section refinement on the distance.
        const int samples = 256;
        double best = _start, bestDistance = double.MaxValue;
        for (int i = 0; i <= samples; i++)
        {
            double t = _start + (_end - _start) * i / samples;
            double d = PointAt(t).DistanceTo(point);
            if (d < bestDistance) { bestDistance = d; best = t; }
        }
        double step = (_end - _start) / samples;
        double lo = Math.Max(_start, best - step), hi = Math.Min(_end, best + step);
        for (int i = 0; i < 60; i++)
        {
            double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
            if (PointAt(m1).DistanceTo(point) < PointAt(m2).DistanceTo(point)) hi = m2; else lo = m1;
        }
        double parameter = (lo + hi) / 2;
        XYZ at = PointAt(parameter);
        return new IntersectionResult(at, parameter, at.DistanceTo(point));
    }

    public double Distance(XYZ point) => Project(point).Distance;

    public bool IsInside(double parameter) => !IsBound || (parameter >= Math.Min(_start, _end) - 1e-9 && parameter <= Math.Max(_start, _end) + 1e-9);

    public Curve Clone() => CopyCurve();

    public Curve CreateTransformed(Transform transform) => TransformedBy(transform);

    public Curve CreateReversed()
    {
        if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("An unbound curve cannot be reversed.");
        return Reversed();
    }

    internal abstract Curve Reversed();

    public void MakeBound(double startParameter, double endParameter)
    {
        if (endParameter <= startParameter && !IsCyclic)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The end parameter must follow the start parameter.");
        _start = startParameter;
        _end = endParameter;
        IsBound = true;
    }

    public virtual void MakeUnbound() => IsBound = false;

    protected double IntegrateLength(double from, double to)
    {
        const int steps = 512;
        double total = 0, h = (to - from) / steps;
        for (int i = 0; i < steps; i++)
        {
            double a = from + h * i;
            total += (DerivativeAt(a).GetLength() + 4 * DerivativeAt(a + h / 2).GetLength() + DerivativeAt(a + h).GetLength()) * h / 6;
        }
        return Math.Abs(total);
    }

    public abstract void WriteStored(System.Text.Json.Utf8JsonWriter writer);

    protected static void WritePoint(System.Text.Json.Utf8JsonWriter writer, string name, XYZ point)
    {
        writer.WriteStartArray(name);
        writer.WriteNumberValue(point.X);
        writer.WriteNumberValue(point.Y);
        writer.WriteNumberValue(point.Z);
        writer.WriteEndArray();
    }

    protected static XYZ ReadPoint(System.Text.Json.JsonElement json, string name)
    {
        System.Text.Json.JsonElement p = json.GetProperty(name);
        return new XYZ(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble());
    }
}
