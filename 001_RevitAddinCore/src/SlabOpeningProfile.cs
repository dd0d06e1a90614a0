namespace RevitAddin.Core;

/// <summary>
/// Resolves the persisted opening profile to one ring in Revit internal feet.
/// An empty ring means the legacy rectangle, so every manifest, history row
/// and receipt stored before polygon openings decodes and replays unchanged;
/// it becomes a polygon only when the caller supplied one.
/// </summary>
public static class SlabOpeningProfile
{
    /// <summary>
    /// The cleaned profile ring in feet, using
    /// <paramref name="shortCurveToleranceFeet"/> as the short-edge tolerance.
    /// </summary>
    public static CleanedRing RingFeet(
        CreateSlabOpeningCommand command,
        double shortCurveToleranceFeet)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Any non-empty profile is used as given, whatever its point count, and only an empty one
        // falls back to the rectangle. Conversion happens before Clean so the tolerance is applied
        // in feet.
        IReadOnlyList<PointXY> raw = command.ProfileMeters.Count > 0
            ? command.ProfileMeters.Select(ToFeet).ToList()
            : RectangleFeet(command);
        return BoundaryRing.Clean(raw, shortCurveToleranceFeet);
    }

    static PointXY ToFeet(PointXY meters) =>
        new(RevitLengthUnits.ToFeet(meters.X), RevitLengthUnits.ToFeet(meters.Y));

    /// <summary>
    /// The legacy width x depth rectangle centred at its origin, in feet and
    /// counter-clockwise — the polygon encoding of the original payload.
    /// </summary>
    static IReadOnlyList<PointXY> RectangleFeet(CreateSlabOpeningCommand command)
    {
        double halfWidth = RevitLengthUnits.ToFeet(command.WidthMeters) / 2.0;
        double halfDepth = RevitLengthUnits.ToFeet(command.DepthMeters) / 2.0;
        double x = RevitLengthUnits.ToFeet(command.OriginXMeters);
        double y = RevitLengthUnits.ToFeet(command.OriginYMeters);
        // Corners run lower-left, lower-right, upper-right, upper-left around the origin as
        // centre. That order is counter-clockwise with y up.
        return
        [
            new PointXY(x - halfWidth, y - halfDepth),
            new PointXY(x + halfWidth, y - halfDepth),
            new PointXY(x + halfWidth, y + halfDepth),
            new PointXY(x - halfWidth, y + halfDepth)
        ];
    }
}
