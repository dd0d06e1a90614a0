namespace RevitAddin.Core;

/// <summary>
/// Decides what part of a storey's rail path lies off the landing and where a flight's
/// walk-through zone sits. Pure, so the choices a unit test pins down stay reachable
/// without a live Revit session.
/// </summary>
/// <remarks>
/// Geometry lives in <see cref="PointXY" /> and Revit types stay out of the signatures.
/// </remarks>
public static class RailPathPlan
{
    public readonly record struct WalkThrough(
        IReadOnlyList<PointXY> Boundary,
        PointXY EndLineStart,
        PointXY TravelDirection,
        PointXY Across)
    {
        /// <summary>
        /// True when the probe lies within reach of the end line along the travel and
        /// strictly between the walk-through's two side lines.
        /// </summary>
        public bool Covers(PointXY probe)
        {
            var acrossLength = Hypot(Across.X, Across.Y);
            var travelLength = Hypot(TravelDirection.X, TravelDirection.Y);
            // A zero-length travel or across vector gives no frame to measure in, so nothing is
            // covered.
            if (acrossLength <= 1e-9 || travelLength <= 1e-9) return false;
            var dx = probe.X - EndLineStart.X;
            var dy = probe.Y - EndLineStart.Y;
            // Dividing by the lengths keeps along and across in meters even when the vectors are
            // not unit length.
            var along = (dx * TravelDirection.X + dy * TravelDirection.Y) / travelLength;
            var across = (dx * Across.X + dy * Across.Y) / acrossLength;
            // Along is a fixed 0.55 m either way, not tied to WalkThroughDepthMeters. Across
            // counts from the end line's start: with Across 1.2 m long, a probe must sit strictly
            // between 0.01 and 1.19 m.
            return Math.Abs(along) <= 0.55
                && across > SideLineToleranceMeters
                && across < acrossLength - SideLineToleranceMeters;
        }
    }

    /// <summary>
    /// Largest angle between a segment and the travel direction for
    /// <see cref="RunsAlongTravel" /> to count it as running with the flight.
    /// </summary>
    public const double AlongTravelToleranceDegrees = 5.0;

    /// <summary>
    /// How far inside its side lines a probe must sit for a walk-through to cover it.
    /// </summary>
    public const double SideLineToleranceMeters = 0.01;

    /// <summary>
    /// How close to the landing polygon a segment's midpoint may sit and still count as
    /// covering it.
    /// </summary>
    public const double LandingMarginMeters = 0.15;

    /// <summary>
    /// How far a walk-through's quad reaches either way along the travel direction
    /// from the flight's end line.
    /// </summary>
    public const double WalkThroughDepthMeters = 0.4;

    /// <summary>
    /// The segments whose midpoints lie off the landing, grouped into contiguous runs.
    /// </summary>
    /// <param name="segmentMidpoints">
    /// The path's segment midpoints, index-aligned with what the caller later bridges.
    /// </param>
    /// <param name="polygon">Plan-view storey polygon.</param>
    /// <returns>
    /// Runs as (first index, length) over <paramref name="segmentMidpoints" />, ordered;
    /// empty when every midpoint is over the landing.
    /// </returns>
    public static IReadOnlyList<(int First, int Count)> ContiguousRunsOutsidePolygon(
        IReadOnlyList<PointXY> segmentMidpoints, IReadOnlyList<PointXY> polygon)
    {
        ArgumentNullException.ThrowIfNull(polygon);
        return ContiguousRunsOutsidePolygons(segmentMidpoints, new[] { polygon });
    }

    /// <summary>
    /// The runs off the landing when the landing is the union of several polygons:
    /// a midpoint over any of them counts as covered. Polygons with fewer than three
    /// points are ignored.
    /// </summary>
    public static IReadOnlyList<(int First, int Count)> ContiguousRunsOutsidePolygons(
        IReadOnlyList<PointXY> segmentMidpoints, IReadOnlyList<IReadOnlyList<PointXY>> polygons)
    {
        ArgumentNullException.ThrowIfNull(segmentMidpoints);
        ArgumentNullException.ThrowIfNull(polygons);
        // Null and sub-triangle polygons are dropped; with none left nothing counts as covered, so
        // five midpoints give the single run (0, 5).
        var usable = polygons.Where(p => p is { Count: >= 3 }).ToList();
        return ContiguousRuns(segmentMidpoints.Count, i =>
            usable.Any(poly => IsOverPolygon(segmentMidpoints[i], poly)));
    }

    /// <summary>
    /// Maximal runs of indices where <paramref name="isWrap" /> is false, as
    /// (first, length), ordered; a run that reaches the last index ends at the list's end.
    /// </summary>
    private static List<(int First, int Count)> ContiguousRuns(int count, Func<int, bool> isWrap)
    {
        var runs = new List<(int First, int Count)>();
        int? start = null;
        for (var i = 0; i < count; i++)
        {
            if (!isWrap(i))
            {
                start ??= i;
                continue;
            }
            if (start is { } first)
            {
                // The run ends just before the covered index. Example: five midpoints with 0 and 3
                // covered give (1, 2), then the tail adds (4, 1).
                runs.Add((first, i - first));
                start = null;
            }
        }
        // A stretch still open at the end closes at count; it never joins a stretch starting at
        // index 0.
        if (start is { } tail) runs.Add((tail, count - tail));
        return runs;
    }

    /// <summary>Inside the polygon counts as covered, as does running out at its edge.</summary>
    private static bool IsOverPolygon(PointXY p, IReadOnlyList<PointXY> polygon) =>
        IsInsidePolygon(p, polygon) || DistanceToBoundary(p, polygon) <= LandingMarginMeters;

    /// <summary>
    /// Even-odd ray cast toward +X; a point on an edge may fall either way, which the landing
    /// margin absorbs.
    /// </summary>
    private static bool IsInsidePolygon(PointXY p, IReadOnlyList<PointXY> polygon)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            // Skipping edges that do not straddle the probe's Y also keeps horizontal edges out of
            // the division below.
            if ((a.Y > p.Y) == (b.Y > p.Y)) continue;
            if (p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    private static double DistanceToBoundary(PointXY p, IReadOnlyList<PointXY> polygon)
    {
        var closest = double.MaxValue;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            closest = Math.Min(closest, DistanceToSegment(p, polygon[j], polygon[i]));
        return closest;
    }

    private static double DistanceToSegment(PointXY p, PointXY a, PointXY b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        var t = lengthSquared <= double.Epsilon ? 0.0
            : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0.0, 1.0);
        var fx = a.X + t * dx - p.X;
        var fy = a.Y + t * dy - p.Y;
        return Math.Sqrt(fx * fx + fy * fy);
    }

    /// <summary>
    /// True when the segment goes with the travel rather than across it; direction is
    /// not distinguished, only the line.
    /// </summary>
    public static bool RunsAlongTravel(PointXY a, PointXY b, PointXY travelDirection)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var product = Hypot(dx, dy) * Hypot(travelDirection.X, travelDirection.Y);
        if (product <= 1e-12) return false; // zero-length segment or zero direction
        // |cross| / (|a|·|b|) is the sine of the angle; the absolute value makes reversed segments
        // count alike. At 5° the bound is about 0.087.
        var alongTravel = Math.Abs(dx * travelDirection.Y - dy * travelDirection.X) / product;
        return alongTravel <= Math.Sin(AlongTravelToleranceDegrees * Math.PI / 180);
    }

    /// <summary>
    /// One walk-through per straight flight: a quad as wide as the flight, reaching
    /// <see cref="WalkThroughDepthMeters" /> either way along the travel from whichever
    /// end of the flight lies nearer the landing's centroid, on the side that lies on
    /// the landing.
    /// </summary>
    /// <param name="landing">
    /// The landing polygon; fewer than three points yield no walk-throughs.
    /// </param>
    public static IReadOnlyList<WalkThrough> FlightWalkThroughs(
        IReadOnlyList<PointXY> landing, IReadOnlyList<StairFlightData> flights)
    {
        ArgumentNullException.ThrowIfNull(landing);
        ArgumentNullException.ThrowIfNull(flights);
        var walk = new List<WalkThrough>();
        if (landing.Count < 3) return walk;

        // The centroid is the plain vertex average, so clustered vertices pull it toward them.
        double lx = 0, ly = 0;
        foreach (var v in landing)
        {
            lx += v.X;
            ly += v.Y;
        }
        lx /= landing.Count;
        ly /= landing.Count;

        foreach (var flight in flights)
        {
            var width = flight.WidthMeters;
            if (!flight.IsStraight) continue;
            // The flight's run from its origin, at least one tread long.
            var span = flight.TreadDepthMeters * Math.Max(flight.RiserCount - 1, 1);
            // perpendicular: 90° about +Z
            var px = -flight.DirectionY * width;
            var py = flight.DirectionX * width;
            // Turn the width toward the side that lies on the landing.
            var ex = flight.OriginXMeters + flight.DirectionX * span;
            var ey = flight.OriginYMeters + flight.DirectionY * span;
            var sign = WalkThroughWidthSign(landing, flight.OriginXMeters, flight.OriginYMeters,
                ex, ey, px, py);
            // Flipping both components keeps Across and the quad's far corners on the landing
            // side.
            px *= sign;
            py *= sign;
            // Anchor at whichever end of the run lies nearer the landing's centroid.
            var baseDistance = Hypot(
                flight.OriginXMeters + px / 2 - lx, flight.OriginYMeters + py / 2 - ly);
            // Each end is measured at the middle of its end line; a tie picks the base end.
            var topDistance = Hypot(ex + px / 2 - lx, ey + py / 2 - ly);
            var (x0, y0) = baseDistance <= topDistance
                ? (flight.OriginXMeters, flight.OriginYMeters)
                : (ex, ey);
            // The quad reaches the walk-through depth either way along the travel.
            var dx = flight.DirectionX * WalkThroughDepthMeters;
            var dy = flight.DirectionY * WalkThroughDepthMeters;
            // Corners run back, forward, forward plus width, back plus width, so consecutive
            // corners share an edge; Covers measures from EndLineStart and Across.
            walk.Add(new WalkThrough(
                new[]
                {
                    new PointXY(x0 - dx, y0 - dy),
                    new PointXY(x0 + dx, y0 + dy),
                    new PointXY(x0 + dx + px, y0 + dy + py),
                    new PointXY(x0 - dx + px, y0 - dy + py),
                },
                new PointXY(x0, y0),
                new PointXY(flight.DirectionX, flight.DirectionY),
                new PointXY(px, py)));
        }
        // Curved flights add nothing, so the list need not line up with flights by index.
        return walk;
    }

    /// <summary>
    /// Which way the quad's width must point: -1 when the -<paramref name="px" />,
    /// <paramref name="py" /> side lies strictly nearer the landing at either end of the
    /// route, +1 otherwise.
    /// </summary>
    private static double WalkThroughWidthSign(
        IReadOnlyList<PointXY> landing, double baseX, double baseY,
        double topX, double topY, double px, double py)
    {
        // Score each side at both ends of the route.
        var plus = double.MaxValue;
        var minus = double.MaxValue;
        // Each side scores its nearer end, so a side on the landing at only one end still scores
        // zero.
        foreach (var (x0, y0) in new[] { (baseX, baseY), (topX, topY) })
        {
            plus = Math.Min(plus, DistanceToLanding(new PointXY(x0 + px / 2, y0 + py / 2), landing));
            minus = Math.Min(minus, DistanceToLanding(new PointXY(x0 - px / 2, y0 - py / 2), landing));
        }
        // On a tie, including both sides on the landing, the width keeps its +90° direction.
        return minus < plus ? -1 : 1;
    }

    /// <summary>Zero inside the landing, otherwise the distance to its boundary.</summary>
    private static double DistanceToLanding(PointXY p, IReadOnlyList<PointXY> landing) =>
        IsInsidePolygon(p, landing) ? 0.0 : DistanceToBoundary(p, landing);

    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
}
