namespace RevitAddin.Core;

/// <summary>
/// A 3D Revit arc in the canonical curve field's form: the center in LEVEL-RELATIVE metres, the radius in metres, the start and
/// sweep angles in radians, a unit normal, and the reference direction the start angle is measured from. A record struct, so the
/// log line reads the numbers and equality compares the values.
/// <para>
/// Built once in <see cref="FromRevitFrame"/>. A frame that is not orthonormal is refused rather than coerced. A frame whose normal
/// (xDirection × yDirection) points the negative way is stored with the negated normal and the negated start angle, and the
/// reference direction is always the normalized xDirection.
/// </para>
/// </summary>
public readonly record struct ReverseArcAxis(
    PointXYZ CenterMeters,
    double RadiusMeters,
    double StartAngleRadians,
    double SweepAngleRadians,
    PointXYZ Normal,
    PointXYZ RefDirection)
{
    /// <summary>The bound within which xDirection and yDirection must form an orthonormal pair.</summary>
    private const double FrameSkewTolerance = 1e-6;

    /// <summary>How far past a whole turn a sweep may read and still count as usable.</summary>
    private const double SweepCeilingTolerance = 1e-12;

    /// <summary>Values this close to zero are storage noise; snapping keeps the stored frame exact.</summary>
    private const double ZeroSnapTolerance = 1e-12;

    /// <summary>The bound for accepting radius·|sweep| as the arc's length in feet.</summary>
    private const double LengthConsistencyToleranceFeet = 1e-6;

    /// <summary>
    /// The single converter: feet in (center Z in world coordinates), normalised metres out, the center's Z made relative to
    /// <paramref name="levelElevationMeters"/>. The signed sweep comes from <see cref="SignedPlanSweep"/>. Null when the sweep or the
    /// frame is unusable, the radius is not positive, a value is not finite, or <paramref name="lengthFeet"/> contradicts radius·|sweep|.
    /// </summary>
    public static ReverseArcAxis? FromRevitFrame(
        PointXYZ centerFeet, double radiusFeet, PointXYZ xDirection, PointXYZ yDirection,
        double startParameterRadians, double endParameterRadians, double lengthFeet, double levelElevationMeters)
    {
        // Null here covers a zero, non-finite or over-a-turn sweep and a frame that is not
        // orthonormal, so the frame needs no separate check below.
        var sweepOrZero = SignedPlanSweep(xDirection, yDirection, startParameterRadians, endParameterRadians);
        // The negated comparison also rejects a NaN radius. For example, radius 10 ft and sweep
        // π/2 must come with a length of about 15.70796 ft, within 1e-6 ft, or the arc is refused.
        if (sweepOrZero is not { } sweep || !(radiusFeet > 0.0)
            || !Vec.IsFinite(centerFeet) || !double.IsFinite(levelElevationMeters) || !double.IsFinite(lengthFeet)
            || Math.Abs(lengthFeet - radiusFeet * Math.Abs(sweep)) > LengthConsistencyToleranceFeet) return null;
        // a normal pointing the negative way is flipped, and the start angle with it; the reference direction is xDirection itself
        var normal = SweptNormal(xDirection, yDirection);
        // Snapping before normalizing stops near-zero noise components from tilting the stored
        // reference direction.
        var xAxis = Vec.Normalize(Vec.Snap(xDirection, ZeroSnapTolerance));
        var startAngle = startParameterRadians;
        // The sweep was already negated in SignedPlanSweep. Negating the start angle together with
        // the normal keeps the arc the same one, now measured in the flipped frame.
        if (Vec.PointsNegative(normal, ZeroSnapTolerance)) { normal = Vec.Negate(normal); startAngle = -startAngle; }
        var radiusMeters = RevitLengthUnits.ToMeters(radiusFeet);
        // Checked again in metres, and the negated form again rejects NaN.
        if (!(radiusMeters > 0.0)) return null;
        // Only Z becomes level-relative, after its conversion to metres. X and Y stay as world
        // plan metres.
        var center = LevelZ.ToLevelRelative(new WorldZ(RevitLengthUnits.ToMeters(centerFeet.Z)), levelElevationMeters);
        return new ReverseArcAxis(
            new(RevitLengthUnits.ToMeters(centerFeet.X), RevitLengthUnits.ToMeters(centerFeet.Y), center.Meters),
            radiusMeters, NormalizeStartAngle(startAngle), sweep, normal, xAxis);
    }

    /// <summary>
    /// The signed plan sweep: the parameter interval's length, negated when the frame's normal xDirection × yDirection points the
    /// negative way. Null when the sweep is not finite, is zero or exceeds a whole turn, or when the frame is not orthonormal.
    /// </summary>
    public static double? SignedPlanSweep(PointXYZ xDirection, PointXYZ yDirection, double startParameterRadians, double endParameterRadians)
    {
        // For example, start 0 and end 1.5π give 1.5π. An end below the start gives a negative
        // value, which passes as long as its magnitude is usable.
        var parameterSweep = endParameterRadians - startParameterRadians;
        if (!IsUsableSweep(parameterSweep) || !IsUsableFrame(xDirection, yDirection)) return null;
        // The sign is the only place the frame's orientation is recorded in the sweep.
        return Vec.PointsNegative(SweptNormal(xDirection, yDirection), ZeroSnapTolerance) ? -parameterSweep : parameterSweep;
    }

    /// <summary>The frame's normal: the snapped, normalized cross product xDirection × yDirection.</summary>
    private static PointXYZ SweptNormal(PointXYZ xDirection, PointXYZ yDirection) =>
        Vec.Normalize(Vec.Snap(Vec.Cross(xDirection, yDirection), ZeroSnapTolerance));

    /// <summary>
    /// Revit's raw start angle can be negative; the stored one is snapped near zero and normalized into [0, 2π).
    /// </summary>
    private static double NormalizeStartAngle(double startAngle)
    {
        // C#'s % keeps the dividend's sign, so -π/2 stays -π/2 here and becomes 3π/2 on the next
        // line.
        var angle = Vec.SnapZero(startAngle, ZeroSnapTolerance) % (2 * Math.PI);
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }

    /// <summary>The six values the canonical curve field carries, the center in LEVEL-RELATIVE metres.</summary>
    public Dictionary<string, object?> ToCurveFieldValue() => new()
    {
        ["center"] = ReverseTranslator.LevelRelativeOriginValue(CenterMeters.X, CenterMeters.Y, new LevelRelativeZ(CenterMeters.Z)),
        ["radius"] = RadiusMeters,
        ["start_angle"] = StartAngleRadians,
        ["sweep_angle"] = SweepAngleRadians,
        ["normal"] = Vec.VectorValue(Normal),
        ["ref_direction"] = Vec.VectorValue(RefDirection),
    };

    /// <summary>
    /// Exactly one whole turn is accepted, and the tolerance lets a 2π computed with rounding
    /// through. Zero is refused.
    /// </summary>
    private static bool IsUsableSweep(double sweep) =>
        double.IsFinite(sweep) && Math.Abs(sweep) > 0.0
        && Math.Abs(sweep) <= Math.Tau + SweepCeilingTolerance;

    private static bool IsUsableFrame(PointXYZ x, PointXYZ y) =>
        Vec.IsOrthonormalPair(x, y, FrameSkewTolerance);
}
