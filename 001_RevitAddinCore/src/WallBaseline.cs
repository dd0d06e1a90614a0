namespace RevitAddin.Core;

/// <summary>
/// A wall's plan axis and height, converted from the viewer's metres to Revit's feet exactly
/// once. Every later stage of wall creation works in this type, and nothing downstream may
/// convert it a second time.
/// </summary>
public readonly record struct WallBaseline(ElementAxis Axis, double HeightFeet)
{
    /// <summary>
    /// Used when the requested height is missing or not positive, so that a batch and its retry
    /// path always agree on what "missing" means.
    /// </summary>
    public const double DefaultStoryHeightMeters = 3.0;

    /// <summary>
    /// The start of the axis in feet.
    /// </summary>
    public PointXYZ StartFeet => Axis.StartFeet;

    /// <summary>
    /// The end of the axis in feet.
    /// </summary>
    public PointXYZ EndFeet => Axis.EndFeet;

    /// <summary>
    /// The point on its arc in feet, when the wall is one; otherwise <see langword="null"/>.
    /// </summary>
    public PointXYZ? PointOnArcFeet => Axis.PointOnArcFeet;

    /// <param name="startXMeters">First corner, wall-local metres.</param>
    /// <param name="startYMeters">First corner, wall-local metres.</param>
    /// <param name="endXMeters">Second corner, wall-local metres.</param>
    /// <param name="endYMeters">Second corner, wall-local metres.</param>
    /// <param name="baseElevationMeters">The base level's elevation.</param>
    /// <param name="heightMeters">The wall's height, or a missing/non-positive value for the default.</param>
    /// <returns>The baseline, or <see langword="null"/> when the axis is degenerate.</returns>
    public static WallBaseline? Build(
        double startXMeters, double startYMeters,
        double endXMeters, double endYMeters,
        double baseElevationMeters, double heightMeters) =>
        Build(startXMeters, startYMeters, endXMeters, endYMeters, baseElevationMeters, heightMeters, null);

    /// <param name="pointOnArcXMeters">
    /// The middle point of the wall's arc, wall-local metres at the base level's plane.
    /// </param>
    /// <param name="pointOnArcYMeters">The middle point of the wall's arc.</param>
    public static WallBaseline? Build(
        double startXMeters, double startYMeters,
        double endXMeters, double endYMeters,
        double baseElevationMeters, double heightMeters,
        double pointOnArcXMeters, double pointOnArcYMeters) =>
        Build(startXMeters, startYMeters, endXMeters, endYMeters, baseElevationMeters, heightMeters, new PointXYZ(pointOnArcXMeters, pointOnArcYMeters, 0));

    /// <returns>The baseline built from the ellipse, or <see langword="null"/> when it is degenerate.</returns>
    /// <summary>
    /// The baseline of an elliptical-arc wall. The ellipse's centre is put on the level's plane; the
    /// height is converted by the same single conversion a point-to-point wall's is.
    /// </summary>
    public static WallBaseline? Build(EllipseAxis ellipseMeters, double baseElevationMeters, double heightMeters) =>
        ElementAxis.BuildElliptical(ellipseMeters with { CenterMeters = new PointXYZ(ellipseMeters.CenterMeters.X, ellipseMeters.CenterMeters.Y, 0) }, baseElevationMeters) is { } axis
            ? new WallBaseline(axis, ResolveHeightFeet(heightMeters))
            : null;

    /// <returns>The baseline, or <see langword="null"/> when the axis is degenerate.</returns>
    private static WallBaseline? Build(
        double startXMeters, double startYMeters,
        double endXMeters, double endYMeters,
        double baseElevationMeters, double heightMeters,
        PointXYZ? pointOnArcMeters) =>
        ElementAxis.Build(
                new PointXYZ(startXMeters, startYMeters, 0),
                new PointXYZ(endXMeters, endYMeters, 0),
                pointOnArcMeters,
                baseElevationMeters) is { } axis
            ? new WallBaseline(axis, ResolveHeightFeet(heightMeters))
            : null;

    /// <summary>
    /// All three Build paths convert height here and only here. That keeps their defaults identical
    /// and keeps the conversion to one.
    /// </summary>
    private static double ResolveHeightFeet(double heightMeters)
    {
        // Converting first and testing after gives the same result as testing the metres, because
        // the conversion keeps the sign.
        var feet = RevitLengthUnits.ToFeet(heightMeters);
        // Zero, negative and NaN heights all fail this test, since NaN compares false, so they
        // take the default. Worked example: 3 m comes out at about 9.84 ft.
        return feet > 0 ? feet : RevitLengthUnits.ToFeet(DefaultStoryHeightMeters);
    }
}
