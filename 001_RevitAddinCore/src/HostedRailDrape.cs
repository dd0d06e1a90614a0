namespace RevitAddin.Core;

/// <summary>
/// The walking lines of railings and stair flights, and the tests that relate
/// railings and boxes to them.
/// </summary>
public static class HostedRailDrape
{
    public const double ToleranceMeters = 0.3;

    /// <summary>
    /// The span a flight runs along, from its base to its top.
    /// </summary>
    public static WalkingLine Of(FlightSpan flight) =>
        new(flight.BaseZ, flight.TopZ);

    /// <summary>
    /// One railing's span, BaseMeters at the lowest path Z and TopMeters at
    /// the highest, both above the railing's base elevation plus offset.
    /// </summary>
    public static WalkingLine Of(CreateRailingCommand rail)
    {
        ArgumentNullException.ThrowIfNull(rail);
        // Sentinels so the first path point sets both; with no points they stay at these extremes,
        // which the count check below handles.
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (PointXYZ p in rail.PathMeters)
        {
            lo = Math.Min(lo, p.Z);
            hi = Math.Max(hi, p.Z);
        }
        double reference = rail.BaseElevationMeters + rail.BaseOffsetMeters;
        // An empty path gives a flat line at the reference. Example: base 3.0, offset 0.2, path Z
        // 0 and 1.2 gives 3.2 to 4.4.
        return rail.PathMeters.Count == 0
            ? new WalkingLine(reference, reference)
            : new WalkingLine(reference + lo, reference + hi);
    }

    /// <summary>
    /// Whether a level railing runs along a flight whose base lies below the
    /// railing's own base. A railing whose span is not level is never counted.
    /// </summary>
    public static bool LandsBelowItsLine(
        CreateRailingCommand rail,
        IReadOnlyList<FlightSpan> flights)
    {
        ArgumentNullException.ThrowIfNull(flights);
        WalkingLine span = Of(rail);
        // Up to 0.01 m of rise still counts as level; an empty path is level.
        if (span.TopMeters - span.BaseMeters > 0.01) return false;
        foreach (FlightSpan flight in flights)
        {
            // Only flights starting more than 0.05 m below the railing base count, and more than
            // 0.05 m of path must lie over one.
            if (flight.BaseZ >= span.BaseMeters - 0.05) continue;
            if (StairPlanFootprint.LengthOn(flight.Flight, rail.PathMeters) > 0.05)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Whether a box stands on a walking line: its base is not below the
    /// line's base by more than the tolerance, and its top meets the line's
    /// top plus <paramref name="typeHeightMeters"/> when one is given, or
    /// reaches the line's top otherwise.
    /// </summary>
    public static bool StandsOn(
        WalkingLine line,
        double? typeHeightMeters,
        double boxMinZMeters,
        double boxMaxZMeters)
    {
        if (boxMinZMeters < line.BaseMeters - ToleranceMeters) return false;
        return typeHeightMeters is { } height
            ? Math.Abs(boxMaxZMeters - (line.TopMeters + height)) <= ToleranceMeters
            : boxMaxZMeters >= line.TopMeters - ToleranceMeters;
    }

    /// <summary>
    /// Base and top Z of a walking line.
    /// </summary>
    public readonly record struct WalkingLine(double BaseMeters, double TopMeters);
}
