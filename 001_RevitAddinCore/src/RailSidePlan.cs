namespace RevitAddin.Core;

/// <summary>
/// An outline edge in meters, under the same plan projection as
/// <see cref="RailPathPlan" />.
/// </summary>
public readonly record struct WallLineXY(PointXY Start, PointXY End);

/// <summary>
/// One lane segment along a straight run's side, with the inward offset that pushes a
/// rail lying on it into the run.
/// </summary>
public readonly record struct StairRunBoundary(
    PointXY Start, PointXY End, PointXY NudgeInward);

/// <summary>
/// The geometry decisions behind rail placement, kept pure for the same reason
/// <see cref="RailPathPlan" /> is: the service feeds in what Revit measured and this
/// module returns yes or no, so the choices a unit test pins down stay reachable
/// without a live Revit session.
/// </summary>
public static class RailSidePlan
{
    /// <summary>
    /// A perpendicular gap at or under this counts as a wall against the run.
    /// </summary>
    public const double WallFlushToleranceMeters = 0.2;

    /// <summary>
    /// The fraction of midpoints that must sit within the tolerance for the side to
    /// count as flush. Most, not all: a wall can run a little short of the run's own
    /// end, and the midpoints next to it stop reaching.
    /// </summary>
    public const double WallFlushMinFraction = 0.9;

    /// <summary>Lowest top-of-rail height accepted as already handling this edge.</summary>
    public const double HandrailMinHeightMeters = 0.86;

    /// <summary>Highest top-of-rail height accepted as already handling this edge.</summary>
    public const double HandrailMaxHeightMeters = 0.97;

    /// <summary>
    /// Height a manually drawn handrail is cut down to when it rides too high — the
    /// middle of the band.
    /// </summary>
    public const double HandrailTargetHeightMeters = 0.914;

    /// <summary>
    /// How close a rail's sampled path may run to an outline edge for it to count as
    /// the same edge.
    /// </summary>
    public const double EdgeCoverToleranceMeters = 0.3;

    /// <summary>
    /// The fraction of an edge a rail's path must span within the tolerance for the
    /// edge to count as already railed.
    /// </summary>
    public const double EdgeCoverMinFraction = 0.8;

    /// <summary>
    /// Below this a run length, direction magnitude or width counts as zero.
    /// </summary>
    private const double DegenerateLengthMeters = 1e-9;

    /// <summary>
    /// How far a rail lying on a run's lane segment is pushed inward;
    /// <see cref="IntoItsLane" /> applies it, and it is also the height tolerance for
    /// matching a rail to a run.
    /// </summary>
    public const double HostedRailLaneNudgeMeters = 0.05;

    /// <summary>
    /// Perpendicular distance within which a rail path counts as running along a
    /// run's lane segment.
    /// </summary>
    internal const double AlongSideToleranceMeters = 0.01;

    /// <summary>
    /// Whether a candidate rail line has a wall against it: at least
    /// <see cref="WallFlushMinFraction" /> of the midpoints must sit within the
    /// tolerance of some wall line.
    /// </summary>
    public static RailSideKind Classify(
        IReadOnlyList<PointXY> segmentMidpoints, IReadOnlyList<WallLineXY> wallLines)
    {
        ArgumentNullException.ThrowIfNull(segmentMidpoints);
        ArgumentNullException.ThrowIfNull(wallLines);
        // No midpoints or no walls gives Open, and keeps the fraction below from dividing by zero.
        if (segmentMidpoints.Count == 0 || wallLines.Count == 0)
            return RailSideKind.Open;
        // A midpoint near several walls still counts once.
        var flushCount = segmentMidpoints.Count(p =>
            wallLines.Any(w => DistanceToSegment(p, w.Start, w.End) <= WallFlushToleranceMeters));
        // Inclusive: 9 of 10 midpoints flush gives 0.9 and WallFlush; 8 of 10 stays Open.
        return (double)flushCount / segmentMidpoints.Count >= WallFlushMinFraction
            ? RailSideKind.WallFlush
            : RailSideKind.Open;
    }

    /// <summary>Whether a top-of-rail height counts as a handrail already, not someone else's.</summary>
    public static bool IsHandrailHeight(double heightMeters) =>
        heightMeters >= HandrailMinHeightMeters && heightMeters <= HandrailMaxHeightMeters;

    /// <summary>
    /// Whether an existing rail already runs along this outline edge, so a second one
    /// laid over it would double it.
    /// </summary>
    /// <remarks>
    /// Edge coverage rather than any-sample proximity: a rail carrying its own edge runs
    /// along most of it, while one that only touches the edge near a corner does not.
    /// </remarks>
    public static bool EdgeIsAlreadyRailed(
        PointXY a, PointXY b, IReadOnlyList<IReadOnlyList<PointXY>> railSamples)
    {
        ArgumentNullException.ThrowIfNull(railSamples);
        foreach (var path in railSamples)
        {
            // Null or empty paths are skipped rather than thrown on.
            if (path is null || path.Count == 0) continue;
            var first = double.MaxValue;
            // With no sample near the edge the span stays negative, so the path fails the test.
            var last = double.MinValue;
            foreach (var sample in path)
            {
                if (DistanceToSegment(sample, a, b) > EdgeCoverToleranceMeters) continue;
                // Parameters are clamped to [0, 1], so the span is a fraction of the edge, not
                // meters. Only the extreme near samples count: near samples at 0.1 and 0.95 span
                // 0.85 and pass, whatever gap lies between.
                var at = ParameterAlong(sample, a, b);
                first = Math.Min(first, at);
                last = Math.Max(last, at);
            }
            // A rail that only touches the edge spans next to none of it, so the
            // coverage bound is the real test.
            if (last - first >= EdgeCoverMinFraction) return true;
        }
        return false;
    }

    private static double ParameterAlong(PointXY p, PointXY a, PointXY b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A zero-length edge puts every sample at 0, so it is never counted as railed.
        return lengthSquared <= double.Epsilon
            ? 0.0
            : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0.0, 1.0);
    }

    /// <summary>
    /// The lane segments along a straight run's two sides, each carrying the inward
    /// offset that pushes a rail on it into the run. One segment for a zero-width
    /// flight; empty for a degenerate or non-straight flight.
    /// </summary>
    public static IReadOnlyList<StairRunBoundary> StairRunBoundaries(
        StairFlightData flight, double nudgeMeters)
    {
        if (!flight.IsStraight) return Array.Empty<StairRunBoundary>();
        // No floor at one tread here: one riser or fewer gives a run of zero or less, and no
        // boundaries.
        var runLength = flight.TreadDepthMeters * (flight.RiserCount - 1);
        var magnitude = Math.Sqrt(
            flight.DirectionX * flight.DirectionX + flight.DirectionY * flight.DirectionY);
        if (runLength <= DegenerateLengthMeters || magnitude <= DegenerateLengthMeters)
            return Array.Empty<StairRunBoundary>();
        // Normalized here, so lane segments are exactly runLength long and the nudge exactly
        // nudgeMeters, whatever the direction's magnitude.
        var ux = flight.DirectionX / magnitude;
        var uy = flight.DirectionY / magnitude;
        // (uy, -ux) is -90° about +Z: the second side lies the flight's width that way
        // from the origin, and each side's nudge points toward the other.
        var px = uy;
        var py = -ux;
        var inward = new PointXY(px * nudgeMeters, py * nudgeMeters);
        var first = BoundaryFrom(new(flight.OriginXMeters, flight.OriginYMeters),
            ux, uy, runLength, inward);
        // A zero-width flight keeps only the origin side, still nudged toward where the second
        // side would be.
        if (flight.WidthMeters <= DegenerateLengthMeters) return new[] { first };
        return new[]
        {
            first,
            BoundaryFrom(
                new(flight.OriginXMeters + px * flight.WidthMeters,
                    flight.OriginYMeters + py * flight.WidthMeters),
                ux, uy, runLength, new(-inward.X, -inward.Y)),
        };
    }

    /// <summary>
    /// Moves a rail path that lies wholly on one of the matching runs' lane segments
    /// inward by that segment's nudge. A path on no lane is returned untouched.
    /// </summary>
    /// <param name="rail">The rail command whose path is checked.</param>
    /// <param name="flights">The stair's runs, with their base and top heights.</param>
    public static IReadOnlyList<PointXYZ> IntoItsLane(
        CreateRailingCommand rail, IReadOnlyList<FlightSpan> flights)
    {
        ArgumentNullException.ThrowIfNull(rail);
        ArgumentNullException.ThrowIfNull(flights);
        // Only runs whose base and top heights match the rail's are considered.
        var your = HostedRailDrape.Of(rail);
        foreach (var flight in flights)
        {
            // The height match reuses the 0.05 m nudge as its tolerance: bases 0.00 and 0.04
            // match, 0.00 and 0.06 do not.
            if (Math.Abs(flight.BaseZ - your.BaseMeters) > HostedRailLaneNudgeMeters
                || Math.Abs(flight.TopZ - your.TopMeters) > HostedRailLaneNudgeMeters)
                continue;
            // Flights are tried in order and the origin side before the far one; the first lane
            // the path lies on wins.
            foreach (var boundary in StairRunBoundaries(flight.Flight, HostedRailLaneNudgeMeters))
            {
                // Only a path lying wholly on the lane segment is moved.
                if (rail.PathMeters.Count > 0 && rail.PathMeters.All(p =>
                        DistanceToSegment(new(p.X, p.Y), boundary.Start, boundary.End)
                        <= AlongSideToleranceMeters))
                {
                    // Only plan X and Y are compared and shifted; each point keeps its Z, and a
                    // new list is returned.
                    return rail.PathMeters.Select(p =>
                        new PointXYZ(
                            p.X + boundary.NudgeInward.X, p.Y + boundary.NudgeInward.Y, p.Z))
                        .ToList();
                }
            }
        }
        // An unmatched path comes back as the same list instance, not a copy.
        return rail.PathMeters;
    }

    private static StairRunBoundary BoundaryFrom(
        PointXY start, double ux, double uy, double runLength, PointXY nudge) =>
        new(start, new(start.X + ux * runLength, start.Y + uy * runLength), nudge);

    private static double DistanceToSegment(PointXY p, PointXY a, PointXY b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        var t = lengthSquared <= double.Epsilon
            ? 0.0
            : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0.0, 1.0);
        var fx = a.X + t * dx - p.X;
        var fy = a.Y + t * dy - p.Y;
        return Math.Sqrt(fx * fx + fy * fy);
    }
}
