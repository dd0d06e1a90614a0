// Stand-in for Revit's API (Autodesk.Revit.DB): a 2D point or vector (surface parameters).
namespace Autodesk.Revit.DB;

public partial class UV
{
    public static UV Zero { get; } = new(0, 0);
    public static UV BasisU { get; } = new(1, 0);
    public static UV BasisV { get; } = new(0, 1);

    public UV() { }
    public UV(double u, double v) { U = u; V = v; }

    public double U { get; }
    public double V { get; }
    public double this[int index] => index == 0 ? U : index == 1 ? V : throw new ArgumentOutOfRangeException(nameof(index));

    public double GetLength() => Math.Sqrt(U * U + V * V);
    public double DistanceTo(UV other) => (this - other).GetLength();
    public UV Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : new UV(U / l, V / l); }
    public double DotProduct(UV other) => U * other.U + V * other.V;
    public double CrossProduct(UV other) => U * other.V - V * other.U;
    public bool IsAlmostEqualTo(UV other) => IsAlmostEqualTo(other, 1e-9);
    public bool IsAlmostEqualTo(UV other, double tolerance) => DistanceTo(other) <= tolerance;
    public UV Add(UV other) => this + other;
    public UV Subtract(UV other) => this - other;
    public UV Multiply(double value) => this * value;

    public static UV operator +(UV a, UV b) => new(a.U + b.U, a.V + b.V);
    public static UV operator -(UV a, UV b) => new(a.U - b.U, a.V - b.V);
    public static UV operator -(UV a) => new(-a.U, -a.V);
    public static UV operator *(UV a, double value) => new(a.U * value, a.V * value);
    public static UV operator *(double value, UV a) => a * value;
    public static UV operator /(UV a, double value) => new(a.U / value, a.V / value);

    public override string ToString() => FormattableString.Invariant($"({U:0.000000000}, {V:0.000000000})");
}
