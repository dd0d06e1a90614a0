namespace RevitAddin.Core;

/// <summary>Pure length-unit factors and tolerances; no Revit API or IO.</summary>
public static class RevitLengthUnits
{
    public const double MetersPerFoot = 0.3048;

    /// <summary>
    /// The exact reciprocal of MetersPerFoot, written out so no division is needed.
    /// </summary>
    public const double FeetPerMeter = 3.280839895013123;

    /// <summary>Distance in feet below which two points count as the
    /// same vertex.</summary>
    public const double VertexIdentityToleranceFeet = 1e-9;

    /// <summary>Differences up to a millimeter are treated as no change, so
    /// a no-op write stays a no-op.</summary>
    public const double NoOpToleranceMeters = 0.001;

    // Derived, so the two allowances cannot disagree.
    public const double NoOpToleranceFeet = NoOpToleranceMeters * FeetPerMeter;

    /// <summary>
    /// Inclusive, so a difference of exactly 1 mm still counts as no change.
    /// </summary>
    public static bool SameLengthMeters(double a, double b) =>
        Math.Abs(a - b) <= NoOpToleranceMeters;

    public static double ToFeet(double meters) => meters * FeetPerMeter;

    public static double ToMeters(double feet) => feet * MetersPerFoot;

    /// <summary>
    /// One cubic foot is 0.3048³, about 0.0283168 m³.
    /// </summary>
    public static double ToCubicMeters(double cubicFeet) =>
        cubicFeet * MetersPerFoot * MetersPerFoot * MetersPerFoot;

    /// <summary>Convert a foot length to meters, rounded to
    /// <paramref name="decimals"/> places.</summary>
    public static double QuantizeMeters(double feet, int decimals) =>
        Math.Round(feet * MetersPerFoot, decimals);

    /// <summary>Whether two points in feet occupy the same spot, within
    /// tolerance.</summary>
    public static bool CoincidentFeet(
        double ax, double ay, double az,
        double bx, double by, double bz,
        double toleranceFeet = VertexIdentityToleranceFeet)
    {
        var dx = ax - bx;
        var dy = ay - by;
        var dz = az - bz;
        // Strictly less than, so a distance equal to the tolerance is not coincident, and a zero
        // tolerance matches nothing.
        return Math.Sqrt(dx * dx + dy * dy + dz * dz) < toleranceFeet;
    }
}
