namespace RevitAddin.Core;

/// <summary>Vector arithmetic over <see cref="PointXYZ"/> for the curve frames (ellipses, arcs, axes).</summary>
public static class Vec
{
    public static double Dot(PointXYZ a, PointXYZ b) => (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);

    public static PointXYZ Cross(PointXYZ a, PointXYZ b) => new(
        (a.Y * b.Z) - (a.Z * b.Y),
        (a.Z * b.X) - (a.X * b.Z),
        (a.X * b.Y) - (a.Y * b.X));

    public static double Length(PointXYZ v) => Math.Sqrt(Dot(v, v));

    public static PointXYZ Negate(PointXYZ v) => new(-v.X, -v.Y, -v.Z);

    /// <summary>The unit vector along <paramref name="v"/>; the zero vector stays zero.</summary>
    public static PointXYZ Normalize(PointXYZ v)
    {
        double length = Length(v);
        return length == 0d ? v : new PointXYZ(v.X / length, v.Y / length, v.Z / length);
    }

    public static bool IsFinite(PointXYZ v) => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);

    /// <summary>A value within <paramref name="tolerance"/> of zero becomes exactly zero.</summary>
    public static double SnapZero(double value, double tolerance) => Math.Abs(value) <= tolerance ? 0d : value;

    /// <summary>Each component within <paramref name="tolerance"/> of zero becomes exactly zero.</summary>
    public static PointXYZ Snap(PointXYZ v, double tolerance) =>
        new(SnapZero(v.X, tolerance), SnapZero(v.Y, tolerance), SnapZero(v.Z, tolerance));

    /// <summary>
    /// Whether the vector points to the negative side by the canonical order: its Z decides, then
    /// its Y, then its X, each only when beyond <paramref name="tolerance"/> of zero.
    /// </summary>
    public static bool PointsNegative(PointXYZ v, double tolerance)
    {
        if (Math.Abs(v.Z) > tolerance) return v.Z < 0d;
        if (Math.Abs(v.Y) > tolerance) return v.Y < 0d;
        return Math.Abs(v.X) > tolerance && v.X < 0d;
    }

    /// <summary>Whether both vectors are finite, of unit length and perpendicular, each within <paramref name="tolerance"/>.</summary>
    public static bool IsOrthonormalPair(PointXYZ a, PointXYZ b, double tolerance) =>
        IsFinite(a) && IsFinite(b)
        && Math.Abs(Length(a) - 1d) <= tolerance
        && Math.Abs(Length(b) - 1d) <= tolerance
        && Math.Abs(Dot(a, b)) <= tolerance;

    /// <summary>The wire form of a direction: its x, y and z.</summary>
    public static Dictionary<string, object> VectorValue(PointXYZ v) =>
        new() { ["x"] = v.X, ["y"] = v.Y, ["z"] = v.Z };
}
