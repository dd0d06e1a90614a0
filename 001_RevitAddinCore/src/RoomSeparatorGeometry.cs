namespace RevitAddin.Core;

/// <summary>
/// A straight room separator's world-space terminals, in feet.
/// </summary>
public readonly record struct RoomSeparatorSegment(PointXYZ StartFeet, PointXYZ EndFeet);

/// <summary>
/// The seams the room separator backends share: a straight or arced separator's axis and the
/// shortness judgments built on it. Each backend supplies the reference datum of its own
/// authoring plane; everything else must not drift between them.
/// </summary>
public static class RoomSeparatorGeometry
{
    /// <summary>
    /// The length of a deliberately tiny separator; a requested axis shorter than this needs
    /// its join overridden.
    /// </summary>
    public const double MicroSeparatorLengthMeters = 0.15;

    /// <summary>
    /// Converts the two meter terminals onto the level's datum, rejecting coincident
    /// terminals before any element is created.
    /// </summary>
    public static RoomSeparatorSegment? BuildSegment(
        double startXMeters,
        double startYMeters,
        double endXMeters,
        double endYMeters,
        double levelElevationFeet)
    {
        // Both terminals take the level elevation as Z, so a straight separator always lies flat
        // on its datum.
        var start = new PointXYZ(
            RevitLengthUnits.ToFeet(startXMeters), RevitLengthUnits.ToFeet(startYMeters),
            levelElevationFeet);
        var end = new PointXYZ(
            RevitLengthUnits.ToFeet(endXMeters), RevitLengthUnits.ToFeet(endYMeters),
            levelElevationFeet);
        // Coincidence is judged after conversion, in feet, with a 1e-9 tolerance.
        if (RevitLengthUnits.CoincidentFeet(
                start.X, start.Y, start.Z, end.X, end.Y, end.Z,
                1e-9))
            return null;
        // The segment is returned unchanged. Any shortness judgment is left to the caller.
        return new RoomSeparatorSegment(start, end);
    }

    /// <summary>
    /// The one axis judgment both authoring planes share, its elevation the only term that
    /// differs between them.
    /// </summary>
    /// <remarks>
    /// A straight separator's axis is its bare terminals; an arc's axis also carries the point
    /// on the arc. An axis that cannot be built — coincident terminals, for instance — yields
    /// <see langword="null"/>.
    /// </remarks>
    public static ElementAxis? Axis(CreateRoomSeparatorCommand command, double planeFeet) =>
        command.PointOnArcMeters is { } point
            ? ElementAxis.Build(
                new PointXYZ(command.StartXMeters, command.StartYMeters, 0.0),
                new PointXYZ(command.EndXMeters, command.EndYMeters, 0.0),
                new PointXYZ(point.X, point.Y, 0.0),
                RevitLengthUnits.ToMeters(planeFeet))
            : BuildSegment(
                command.StartXMeters, command.StartYMeters,
                command.EndXMeters, command.EndYMeters, planeFeet) is { } segment
                ? new ElementAxis(segment.StartFeet, segment.EndFeet, null)
                : null;

    /// <summary>
    /// A zero datum puts the axis at elevation zero. For a straight separator both terminals share
    /// Z, so its length matches the axis on any datum.
    /// </summary>
    public static ElementAxis? PlanAxis(CreateRoomSeparatorCommand command) =>
        Axis(command, 0.0);

    /// <summary>
    /// Whether a final axis length falls below the short-curve tolerance.
    /// </summary>
    public static bool IsBelowShortCurveTolerance(double lengthFeet, double shortCurveToleranceFeet) =>
        lengthFeet < shortCurveToleranceFeet;

    /// <summary>
    /// Whether a committed separator's join must be overridden: its live curve is below the
    /// short-curve tolerance, its requested axis is shorter than
    /// <see cref="MicroSeparatorLengthMeters"/>, or its live curve is less than half the
    /// requested length.
    /// </summary>
    public static bool NeedsJoinOverride(
        double requestedLengthFeet, double liveLengthFeet, double shortCurveToleranceFeet) =>
        liveLengthFeet < shortCurveToleranceFeet
        || requestedLengthFeet < RevitLengthUnits.ToFeet(MicroSeparatorLengthMeters)
        || liveLengthFeet < requestedLengthFeet * 0.5;
}
