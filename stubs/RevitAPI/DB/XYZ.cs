// Stand-in for Revit's API (Autodesk.Revit.DB): a point or vector in model space (feet).
namespace Autodesk.Revit.DB;

public partial class XYZ
{
    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public XYZ() { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public double this[int index] => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public XYZ Normalize()
    {
        double length = GetLength();
        return length < 1e-12 ? Zero : new XYZ(X / length, Y / length, Z / length);
    }
    public double DistanceTo(XYZ other) => Subtract(other).GetLength();
    public XYZ Add(XYZ other) => new(X + other.X, Y + other.Y, Z + other.Z);
    public XYZ Subtract(XYZ other) => new(X - other.X, Y - other.Y, Z - other.Z);
    public XYZ Multiply(double value) => new(X * value, Y * value, Z * value);
    /// <summary>
    /// This stub divides by any value, so zero gives infinities or NaN, whereas Revit's Divide
    /// throws an ArgumentException for a value that is almost zero.
    /// </summary>
    public XYZ Divide(double value) => new(X / value, Y / value, Z / value);
    public XYZ Negate() => new(-X, -Y, -Z);
    public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
    public XYZ CrossProduct(XYZ other) => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
    public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
    public bool IsZeroLength() => GetLength() < 1e-9;
    public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
    public bool IsAlmostEqualTo(XYZ other) => IsAlmostEqualTo(other, 1e-9);
    public bool IsAlmostEqualTo(XYZ other, double tolerance) => DistanceTo(other) <= tolerance;
    public double AngleTo(XYZ other)
    {
        double lengths = GetLength() * other.GetLength();
        if (lengths < 1e-12) return 0;
        double cos = Math.Clamp(DotProduct(other) / lengths, -1, 1);
        return Math.Acos(cos);
    }
    public double AngleOnPlaneTo(XYZ right, XYZ normal)
    {
        XYZ n = normal.Normalize();
        XYZ a = Subtract(n.Multiply(DotProduct(n)));
        XYZ b = right.Subtract(n.Multiply(right.DotProduct(n)));
        double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }

    public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
    public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
    public static XYZ operator -(XYZ a) => a.Negate();
    public static XYZ operator *(XYZ a, double value) => a.Multiply(value);
    public static XYZ operator *(double value, XYZ a) => a.Multiply(value);
    public static XYZ operator /(XYZ a, double value) => a.Divide(value);

    public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
}
