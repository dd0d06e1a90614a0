// Stand-in for Revit's API (Autodesk.Revit.DB): a chain of contiguous curves, open or closed.
namespace Autodesk.Revit.DB;

public partial class CurveLoop : IEnumerable<Curve>, IDisposable
{
    internal const double JoinTolerance = 1e-6;
    private readonly List<Curve> _curves = new();

    public CurveLoop() { }

    public static CurveLoop Create(IList<Curve> curves)
    {
        var loop = new CurveLoop();
        foreach (Curve curve in curves) loop.Append(curve);
        return loop;
    }

    public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original._curves.Select(c => c.Clone()).ToList());

    public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
        => Create(loop._curves.Select(c => c.CreateTransformed(transform)).ToList());

    public void Append(Curve curve)
    {
        if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("Only bound curves make a curve loop.");
        if (_curves.Count > 0 && !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), JoinTolerance))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not start where the loop ends.");
        _curves.Add(curve.Clone());
    }

    public int NumberOfCurves() => _curves.Count;

    public bool IsOpen()
        => _curves.Count == 0 || !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), JoinTolerance);

    /// <summary>
    /// This sums each curve's Length. That Length is numerical, so the total is not exact as it is
    /// in Revit.
    /// </summary>
    public double GetExactLength() => _curves.Sum(c => c.Length);

    public void Flip()
    {
        List<Curve> reversed = _curves.AsEnumerable().Reverse().Select(c => c.CreateReversed()).ToList();
        _curves.Clear();
        _curves.AddRange(reversed);
    }

    public void Transform(Transform transform)
    {
        List<Curve> moved = _curves.Select(c => c.CreateTransformed(transform)).ToList();
        _curves.Clear();
        _curves.AddRange(moved);
    }

    internal List<XYZ> SamplePoints() => _curves.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();

    public bool HasPlane()
    {
        List<XYZ> points = SamplePoints();
        XYZ normal = NewellNormal(points);
        if (normal.IsZeroLength()) return points.Count >= 2 && _curves.All(c => c is Line) && false;
        XYZ n = normal.Normalize();
        return points.All(p => Math.Abs((p - points[0]).DotProduct(n)) < 1e-6);
    }

    public Plane GetPlane()
    {
        List<XYZ> points = SamplePoints();
        XYZ normal = NewellNormal(points);
        if (normal.IsZeroLength() || !HasPlane()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve loop is not planar.");
        XYZ x = (points.FirstOrDefault(p => !p.IsAlmostEqualTo(points[0])) ?? points[0] + XYZ.BasisX) - points[0];
        XYZ n = normal.Normalize();
        x = (x - n * x.DotProduct(n)).Normalize();
        return Plane.CreateByOriginAndBasis(points[0], x, n.CrossProduct(x));
    }

    /// <summary>True when the loop turns counterclockwise seen from the tip of the normal.</summary>
    public bool IsCounterclockwise(XYZ normal) => NewellNormal(SamplePoints()).DotProduct(normal) > 0;

    /// <summary>
    /// The plane argument is ignored here. A loop counts as rectangular when it has four closed,
    /// mutually perpendicular lines in any plane, whereas Revit judges it in the given plane.
    /// </summary>
    public bool IsRectangular(Plane plane)
    {
        if (_curves.Count != 4 || !_curves.All(c => c is Line) || IsOpen()) return false;
        for (int i = 0; i < 4; i++)
        {
            XYZ a = ((Line)_curves[i]).Direction, b = ((Line)_curves[(i + 1) % 4]).Direction;
            if (Math.Abs(a.DotProduct(b)) > 1e-9) return false;
        }
        return true;
    }

    public double GetRectangularWidth(Plane plane) => IsRectangular(plane) ? _curves[0].Length : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The loop is not rectangular.");
    public double GetRectangularHeight(Plane plane) => IsRectangular(plane) ? _curves[1].Length : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The loop is not rectangular.");

    /// <summary>The area vector of a polygon (twice the area, along the normal).</summary>
    internal static XYZ NewellNormal(IReadOnlyList<XYZ> points)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < points.Count; i++)
        {
            XYZ a = points[i], b = points[(i + 1) % points.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new XYZ(x, y, z);
    }

    internal double Area() => NewellNormal(SamplePoints()).GetLength() / 2;

    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public CurveLoopIterator GetCurveLoopIterator() => new(_curves);
    /// <summary>
    /// This is always true here, even after Dispose, which does nothing; in Revit a disposed loop
    /// reports false.
    /// </summary>
    public bool IsValidObject => true;
    public void Dispose() { }
}

public partial class CurveLoopIterator : IEnumerator<Curve>
{
    private readonly List<Curve> _curves;
    private int _index = -1;
    internal CurveLoopIterator(List<Curve> curves) => _curves = curves;
    public Curve Current => _curves[_index];
    object System.Collections.IEnumerator.Current => Current;
    public bool MoveNext() => ++_index < _curves.Count;
    public void Reset() => _index = -1;
    public void Dispose() { }
}
