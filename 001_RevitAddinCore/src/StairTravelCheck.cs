namespace RevitAddin.Core;

public static class StairTravelCheck
{
    /// Distance within which a probe on a live rail counts as lying
    /// on an authored rail segment (20 cm).
    public const double MatchToleranceMeters = 0.2;

    /// Spacing of the probes walked along each live rail segment.
    public const double SegmentProbeSpacingMeters = 0.1;

    /// Whether a rail is at a height a standing passenger can bump:
    /// its slice, within one pedestrian band above the travel
    /// surface.
    public const double StandingBandMeters = 1.0668;

    /// Flags live rails standing on a travel landing. Candidates are
    /// filtered by height first: only landings whose standing band
    /// the rail's slice overlaps are considered, and of those only
    /// the ones the rail can fence. Each rail is then probed at
    /// SegmentProbeSpacingMeters; the first probe that lies on such
    /// a landing and is not within MatchToleranceMeters of an
    /// authored segment records one obstruction for that rail.
    public static IReadOnlyList<Obstruction> Obstructions(
        IReadOnlyList<(string Name, Seg Segment, HeightRange Height)> live,
        IReadOnlyList<Seg> authored,
        IReadOnlyList<TravelLanding> travelLandings)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(authored);
        ArgumentNullException.ThrowIfNull(travelLandings);

        var findings = new List<Obstruction>();
        if (travelLandings.Count == 0)
        {
            return findings;
        }

        // A boundary with fewer than three points encloses no area. Such landings are dropped
        // before any rail is probed, and when none remain nothing can be flagged.
        var landings = travelLandings.Where(l => l.Boundary is not null and { Count: >= 3 }).ToList();
        if (landings.Count == 0)
        {
            return findings;
        }

        // Keyed by the exact height range, so rails sharing a slice reuse one Carries filter.
        // Record-struct equality compares both bounds exactly, so nearly equal slices get separate
        // entries.
        var staircase = new Dictionary<HeightRange, List<TravelLanding>>();
        foreach (var (name, segment, height) in live)
        {
            if (!staircase.TryGetValue(height, out var aboveRail))
            {
                // Example: a landing at 3.0 m carries a rail spanning 3.9–4.2 m but not one
                // spanning 4.1–4.5 m. The comparisons are strict, so a rail whose top is exactly
                // 3.0 m is also excluded.
                aboveRail = landings.Where(l => l.Carries(height)).ToList();
                staircase[height] = aboveRail;
            }
            // CanFence depends on the segment's direction, so it is evaluated per rail and not
            // cached with the height filter.
            var beside = aboveRail.Where(l => l.CanFence(segment)).ToList();
            if (beside.Count == 0)
            {
                continue;
            }
            // The break stops at the first uncovered probe on a landing, so each rail yields at
            // most one obstruction, placed at that probe.
            foreach (var probe in Probes(segment))
            {
                var onLanding = beside.Any(l => l.Covers(probe));
                // Every probe scans every authored segment, so cost grows with probe count times
                // authored segment count.
                var covered = authored.Any(a => DistanceToSegment(probe, a) <= MatchToleranceMeters);
                if (onLanding && !covered)
                {
                    findings.Add(new Obstruction(name, probe, height));
                    break;
                }
            }
        }

        return findings;
    }

    /// Whether any live rail's height slice overlaps the standing
    /// band of any travel landing.
    public static bool AnyRailAtLandingHeight(
        IReadOnlyList<(string Name, Seg Segment, HeightRange Height)> live,
        IReadOnlyList<TravelLanding> travelLandings)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(travelLandings);

        // Height band only: there is no boundary, fencing or probe test here, so this can be true
        // when Obstructions finds nothing.
        return live.Any(rail => travelLandings.Any(landing => landing.Carries(rail.Height)));
    }

    private static IEnumerable<PointXY> Probes(Seg segment)
    {
        var length = Distance(segment.A, segment.B);
        // Example: a 0.25 m segment gives ceil(2.5) = 3 steps and probes at fractions 0, 1/3, 2/3
        // and 1. A zero-length segment still gets one step, which gives two probes at A.
        var steps = Math.Max((int)Math.Ceiling(length / SegmentProbeSpacingMeters), 1);
        // The bound is inclusive so that both endpoints are probed.
        for (var i = 0; i <= steps; i++)
        {
            var fraction = (double)i / steps;
            yield return new PointXY(
                segment.A.X + ((segment.B.X - segment.A.X) * fraction),
                segment.A.Y + ((segment.B.Y - segment.A.Y) * fraction));
        }
    }

    private static double DistanceToSegment(PointXY p, Seg segment)
    {
        var dx = segment.B.X - segment.A.X;
        var dy = segment.B.Y - segment.A.Y;
        var lengthSquared = (dx * dx) + (dy * dy);
        // Ends closer than 1e-6 m are treated as a point, which avoids dividing by a near-zero
        // length.
        if (lengthSquared <= 1e-12)
        {
            return Distance(p, segment.A);
        }
        // Projects p onto the segment's line. Clamping to [0, 1] measures to the nearer endpoint
        // when the projection falls beyond it.
        var t = Math.Clamp((((p.X - segment.A.X) * dx) + ((p.Y - segment.A.Y) * dy)) / lengthSquared, 0.0, 1.0);
        return Distance(p, new PointXY(segment.A.X + (dx * t), segment.A.Y + (dy * t)));
    }

    private static double Distance(PointXY a, PointXY b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// Vertical extent of a rail.
    public readonly record struct HeightRange(double BottomMeters, double TopMeters);

    /// A travel boundary at its floor height, optionally carrying
    /// the walk-through it was derived from. Without WalkThrough,
    /// probes are tested against the full boundary.
    public readonly record struct TravelLanding(
        IReadOnlyList<PointXY> Boundary,
        double ElevationMeters,
        RailPathPlan.WalkThrough? WalkThrough = null)
    {
        /// <summary>
        /// Boundary is dereferenced without a check here. Obstructions only reaches this with
        /// boundaries that are non-null and have at least three points.
        /// </summary>
        public bool Covers(PointXY probe) => WalkThrough is { } walk
            ? walk.Covers(probe)
            : RailPathPlan.ContiguousRunsOutsidePolygon([probe], Boundary!).Count == 0;

        /// Whether the travel surface runs beside this fence: a
        /// segment running along the walk-through's travel direction
        /// is not fenced by it.
        public bool CanFence(Seg segment) => WalkThrough is { } walk
            ? !RailPathPlan.RunsAlongTravel(segment.A, segment.B, walk.TravelDirection)
            : true;

        /// The band check: the rail's slice overlaps the standing
        /// band — its top above the travel surface and its bottom
        /// below the standing top.
        public bool Carries(HeightRange rail)
            => rail.TopMeters > ElevationMeters
               && rail.BottomMeters < ElevationMeters + StandingBandMeters;
    }

    /// A plan segment between two points.
    public readonly record struct Seg(PointXY A, PointXY B)
    {
        public PointXY Mid => new((A.X + B.X) / 2.0, (A.Y + B.Y) / 2.0);
    }

    /// <summary>
    /// Mid holds the first uncovered probe, not the segment midpoint.
    /// </summary>
    public readonly record struct Obstruction(string RailName, PointXY Mid, HeightRange Height);
}
