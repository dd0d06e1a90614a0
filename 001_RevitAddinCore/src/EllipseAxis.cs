/*
 * Converts an elliptical arc between Revit's feet-based world frame and a metre-based,
 * level-relative record, and back. FromRevitFrame checks the input, derives the normal as
 * Cross(xDirection, yDirection), flips a negative-pointing normal together with the start and
 * sweep, then converts units and makes Z level-relative. ToHostFrame reverses the units and Z
 * shift and turns a negative sweep into a positive one. PointAt places points as centre + rx·cos
 * t·RefDirection + ry·sin t·InPlaneY, and ToCurveFieldValue writes the stored values into a keyed
 * dictionary.
 */
using System.Text.Json;

namespace RevitAddin.Core;

/// Canonical ellipse frame. Coordinates are metres, sweeps radians, Normal and
/// RefDirection are unit vectors from Revit's own normalised ellipse frame, and
/// centre.Z is level-relative. The derived in-plane y basis is
/// Cross(Normal, RefDirection). A frame whose normal points negative is flipped,
/// with its start and sweep negated, so the same arc keeps one orientation.
public readonly record struct EllipseAxis(
    PointXYZ CenterMeters,
    double RadiusXMeters,
    double RadiusYMeters,
    double StartAngleRadians,
    double SweepAngleRadians,
    PointXYZ Normal,
    PointXYZ RefDirection
)
{
    /// <summary>
    /// Lets a full turn computed as slightly more than 2π through rounding still count as a usable
    /// sweep.
    /// </summary>
    const double SweepCeilingTolerance = 1e-12;
    /// <summary>
    /// Tolerance passed to Vec.IsOrthonormalPair when checking that the two frame vectors form an
    /// orthonormal pair.
    /// </summary>
    const double FrameSkewTolerance = 1e-6;
    /// <summary>
    /// Components or angles within this distance of zero are snapped to exactly zero.
    /// </summary>
    const double ZeroSnapTolerance = 1e-12;

    public PointXYZ InPlaneY => Vec.Cross(Normal, RefDirection);

    /// <summary>
    /// Evaluates the ellipse at parameter t in radians: t = 0 gives centre + RadiusX·RefDirection,
    /// and t = π/2 gives centre + RadiusY·InPlaneY.
    /// </summary>
    public PointXYZ PointAt(double parameter)
    {
        var x = RefDirection;
        var y = InPlaneY;
        var c = Math.Cos(parameter);
        var s = Math.Sin(parameter);
        return new PointXYZ(
            CenterMeters.X + RadiusXMeters * c * x.X + RadiusYMeters * s * y.X,
            CenterMeters.Y + RadiusXMeters * c * x.Y + RadiusYMeters * s * y.Y,
            CenterMeters.Z + RadiusXMeters * c * x.Z + RadiusYMeters * s * y.Z);
    }

    public PointXYZ StartPoint => PointAt(StartAngleRadians);

    public PointXYZ EndPoint => PointAt(StartAngleRadians + SweepAngleRadians);

    /// <summary>
    /// Radii must be strictly positive and finite, the sweep must pass IsUsableSweep, and Normal
    /// and RefDirection must form an orthonormal pair; ToHostFrame returns null for any record that
    /// fails this.
    /// </summary>
    public bool IsWellFormed => Vec.IsFinite(CenterMeters)
        && RadiusXMeters > 0d
        && RadiusYMeters > 0d
        && double.IsFinite(RadiusXMeters)
        && double.IsFinite(RadiusYMeters)
        && double.IsFinite(StartAngleRadians)
        && IsUsableSweep(SweepAngleRadians)
        && Vec.IsOrthonormalPair(Normal, RefDirection, FrameSkewTolerance);

    public HostEllipse? ToHostFrame(double levelElevationMeters)
    {
        if (!IsWellFormed || !double.IsFinite(levelElevationMeters))
            return null;

        var centerFeet = new PointXYZ(
            RevitLengthUnits.ToFeet(CenterMeters.X),
            RevitLengthUnits.ToFeet(CenterMeters.Y),
            RevitLengthUnits.ToFeet(LevelZ.ToWorld(new LevelRelativeZ(CenterMeters.Z), levelElevationMeters).Meters));
        // A negative sweep is handed to the host as a positive one: start −0.5 and sweep −1.5 give
        // a host start of 0.5 and an end of 2.0, and the fifth argument becomes −InPlaneY.
        var reverse = SweepAngleRadians < 0d;
        var normal = reverse ? Vec.Negate(InPlaneY) : InPlaneY;
        var start = reverse ? -StartAngleRadians : StartAngleRadians;
        return new HostEllipse(
            centerFeet,
            RevitLengthUnits.ToFeet(RadiusXMeters),
            RevitLengthUnits.ToFeet(RadiusYMeters),
            RefDirection,
            normal,
            start,
            start + Math.Abs(SweepAngleRadians));
    }

    public static EllipseAxis? FromRevitFrame(
        PointXYZ centerFeet, double radiusXFeet, double radiusYFeet,
        PointXYZ xDirection, PointXYZ yDirection,
        double startParameter, double endParameter,
        double levelElevationMeters)
    {
        var sweep = endParameter - startParameter;
        // The `!(r > 0d)` form also rejects NaN radii, and a zero sweep fails because
        // IsUsableSweep requires |sweep| > 0.
        if (!IsUsableSweep(sweep)
            || !(radiusXFeet > 0d) || !(radiusYFeet > 0d)
            || !Vec.IsFinite(centerFeet)
            || !double.IsFinite(levelElevationMeters)
            || !Vec.IsOrthonormalPair(xDirection, yDirection, FrameSkewTolerance))
        {
            return null;
        }

        // Snapping before normalising zeroes components below 1e-12, so a vector that is nearly on
        // an axis keeps an exact sign for the PointsNegative test.
        var normal = Vec.Normalize(Vec.Snap(Vec.Cross(xDirection, yDirection), ZeroSnapTolerance));
        var refDirection = Vec.Normalize(Vec.Snap(xDirection, ZeroSnapTolerance));
        var start = startParameter;
        // Flipping the normal also flips InPlaneY, so negating the angles keeps each point in
        // place: cos(−t)·x + sin(−t)·(−y) = cos t·x + sin t·y. For example, parameters 0.5→2.0
        // become start −0.5 with sweep −1.5.
        if (Vec.PointsNegative(normal, ZeroSnapTolerance))
        {
            normal = Vec.Negate(normal);
            start = -start;
            sweep = -sweep;
        }

        var centerMeters = new PointXYZ(
            RevitLengthUnits.ToMeters(centerFeet.X),
            RevitLengthUnits.ToMeters(centerFeet.Y),
            LevelZ.ToLevelRelative(new WorldZ(RevitLengthUnits.ToMeters(centerFeet.Z)), levelElevationMeters).Meters);
        var radiusXMeters = RevitLengthUnits.ToMeters(radiusXFeet);
        var radiusYMeters = RevitLengthUnits.ToMeters(radiusYFeet);
        // After conversion, the radii are checked again so that only positive metre values reach
        // the record.
        if (!(radiusXMeters > 0d) || !(radiusYMeters > 0d))
            return null;

        return new EllipseAxis(
            centerMeters,
            radiusXMeters,
            radiusYMeters,
            Vec.SnapZero(start, ZeroSnapTolerance),
            sweep,
            normal,
            refDirection);
    }

    /// <summary>
    /// The centre Z stays level-relative here, and the sweep keeps its sign.
    /// </summary>
    public Dictionary<string, object?> ToCurveFieldValue() => new()
    {
        ["center"] = ReverseTranslator.LevelRelativeOriginValue(
            CenterMeters.X, CenterMeters.Y, new LevelRelativeZ(CenterMeters.Z)),
        ["radius_x"] = RadiusXMeters,
        ["radius_y"] = RadiusYMeters,
        ["start_angle"] = StartAngleRadians,
        ["sweep_angle"] = SweepAngleRadians,
        ["normal"] = Vec.VectorValue(Normal),
        ["ref_direction"] = Vec.VectorValue(RefDirection),
    };

    /// <summary>
    /// Accepts a finite, nonzero sweep of either sign whose magnitude is at most 2π plus the
    /// ceiling tolerance.
    /// </summary>
    static bool IsUsableSweep(double sweep) => double.IsFinite(sweep)
        && Math.Abs(sweep) > 0d
        && Math.Abs(sweep) <= Math.PI * 2d + SweepCeilingTolerance;
}
