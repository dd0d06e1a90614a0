namespace RevitAddin.Core;

public static class StairPlanFootprint
{
    /// How far each footprint edge is pulled in before testing overlap, so flights that
    /// only touch side by side do not count as stacked.
    public const double SideBySideToleranceMeters = 0.05;

    /// <summary>
    /// Overlaps at or below this area are float noise from clipping and do not count as stacking.
    /// </summary>
    private const double OverlapAreaEpsilonSquareMeters = 1e-06;

    /// <summary>
    /// Whether either flight's inset footprint overlaps the other's footprint in plan by
    /// more than a sliver: one run standing above the other rather than beside it.
    /// </summary>
    public static bool Stack(StairFlightData a, StairFlightData b) =>
        (Footprint(b) is { } footprintB && StandsOver(a, footprintB)) ||
        (Footprint(a) is { } footprintA && StandsOver(b, footprintA));

    /// <summary>
    /// Whether <paramref name="other"/> overlaps <paramref name="flight"/>'s inset
    /// footprint by more than the area epsilon.
    /// </summary>
    public static bool StandsOver(StairFlightData flight, IReadOnlyList<PointXY> other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // A polygon with fewer than three points has no area to overlap.
        if (other.Count < 3 || InsetFootprint(flight) is not { } inset)
            return false;

        return Math.Abs(SignedArea(ClipByConvex(other, inset))) > OverlapAreaEpsilonSquareMeters;
    }

    /// <summary>
    /// The plan polygon of a flight's run, from its two run boundaries; null unless the
    /// run has exactly two boundaries.
    /// </summary>
    public static IReadOnlyList<PointXY>? Footprint(StairFlightData flight)
    {
        // Corners run start0, end0, end1, start1, so corner 1 lies along the run from corner 0 and
        // corner 3 lies across it.
        var boundaries = RailSidePlan.StairRunBoundaries(flight, 0);
        return boundaries.Count == 2
            ? [boundaries[0].Start, boundaries[0].End, boundaries[1].End, boundaries[1].Start]
            : null;
    }

    /// <summary>
    /// The plan length of <paramref name="path"/> that lies over
    /// <paramref name="flight"/>'s footprint, widened by a small slack: in the footprint's
    /// own along and across coordinates the region is an axis-aligned band, so the path is
    /// clipped segment by segment.
    /// </summary>
    public static double LengthOn(StairFlightData flight, IReadOnlyList<PointXYZ> path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (Footprint(flight) is not { } footprint)
            return 0;

        // The footprint is treated as a rectangle with its origin at corner 0, its along axis
        // toward corner 1 and its across axis toward corner 3.
        var origin = footprint[0];
        var (alongX, alongY, alongLength) = UnitAndLength(origin, footprint[1]);
        var (acrossX, acrossY, acrossLength) = UnitAndLength(origin, footprint[3]);
        // The slack of 1 cm lets a path lying on the footprint edge still count.
        const double slack = 1e-2;
        var total = 0.0;
        for (var i = 1; i < path.Count; i++)
        {
            var deltaX = path[i].X - path[i - 1].X;
            var deltaY = path[i].Y - path[i - 1].Y;
            var startX = path[i - 1].X - origin.X;
            var startY = path[i - 1].Y - origin.Y;
            // The segment's parameter range starts as [0, 1] and is narrowed by the along band,
            // then by the across band; a range with enter after leave is empty.
            var (enter, leave) = ClipToBand(
                startX * alongX + startY * alongY,
                deltaX * alongX + deltaY * alongY,
                -slack, alongLength + slack, 0, 1);
            (enter, leave) = ClipToBand(
                startX * acrossX + startY * acrossY,
                deltaX * acrossX + deltaY * acrossY,
                -slack, acrossLength + slack, enter, leave);
            // Only the kept fraction of the segment's plan length is added: a 2 m segment with
            // half its range inside adds 1 m.
            total += Math.Max(leave - enter, 0) * Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }
        return total;
    }

    /// <summary>
    /// Clips the range in which <paramref name="delta"/> varies the coordinate that starts
    /// at <paramref name="start"/> to the band between <paramref name="low"/> and
    /// <paramref name="high"/>, narrowing the inherited range
    /// [<paramref name="enter"/>, <paramref name="leave"/>].
    /// </summary>
    private static (double Enter, double Leave) ClipToBand(
        double start, double delta, double low, double high, double enter, double leave)
    {
        // A segment that keeps this coordinate constant lies either wholly inside the band or
        // wholly outside it; (1, 0) is an empty range.
        if (Math.Abs(delta) <= double.Epsilon)
            return start >= low && start <= high ? (enter, leave) : (1, 0);

        // For example, a start of -1, a delta of 4 and a band of 0 to 2 give 0.25 and 0.75.
        var atLow = (low - start) / delta;
        var atHigh = (high - start) / delta;
        return (Math.Max(enter, Math.Min(atLow, atHigh)), Math.Min(leave, Math.Max(atLow, atHigh)));
    }

    /// <summary>
    /// The footprint pulled in by the side-by-side tolerance on every edge; null when the
    /// footprint is missing or too small to inset.
    /// </summary>
    private static PointXY[]? InsetFootprint(StairFlightData flight)
    {
        if (Footprint(flight) is not { } footprint)
            return null;

        var origin = footprint[0];
        var (ux, uy, length) = UnitAndLength(origin, footprint[1]);
        var (vx, vy, width) = UnitAndLength(origin, footprint[3]);

        PointXY At(double along, double across) =>
            new(origin.X + ux * along + vx * across,
                origin.Y + uy * along + vy * across);

        const double inset = SideBySideToleranceMeters;
        // The inset is applied on both sides, so a flight 0.1 m wide or less has no inset
        // footprint and never stands over another flight.
        if (length <= 2 * inset || width <= 2 * inset)
            return null;

        return
        [
            At(inset, inset),
            At(length - inset, inset),
            At(length - inset, width - inset),
            At(inset, width - inset),
        ];
    }

    /// <summary>
    /// A unit direction from plan point <paramref name="from"/> to <paramref name="to"/>
    /// and its length: a degenerate segment yields a zero direction and length.
    /// </summary>
    private static (double UnitX, double UnitY, double Length) UnitAndLength(PointXY from, PointXY to)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // A zero direction makes every projection onto this axis zero.
        return length <= double.Epsilon ? (0, 0, 0) : (dx / length, dy / length, length);
    }

    /// <summary>
    /// Intersects <paramref name="subject"/> with the convex polygon
    /// <paramref name="clip"/> (Sutherland-Hodgman): subject corners on the interior side
    /// of each directed edge are inside, and edge crossings are interpolated by side values.
    /// </summary>
    private static List<PointXY> ClipByConvex(
        IReadOnlyList<PointXY> subject, IReadOnlyList<PointXY> clip)
    {
        // The clip polygon's winding decides which side of each edge is interior.
        var sign = (double)Math.Sign(SignedArea(clip));
        var result = new List<PointXY>(subject);
        // Clipping stops early once nothing is left.
        for (var i = 0; i < clip.Count && result.Count > 0; i++)
        {
            var edgeStart = clip[i];
            var edgeEnd = clip[(i + 1) % clip.Count];
            var input = result;
            result = [];
            for (var j = 0; j < input.Count; j++)
            {
                var point = input[j];
                // For the first point, the previous point wraps to the last one.
                var before = input[(j + input.Count - 1) % input.Count];
                var pointSide = sign * Cross(edgeStart, edgeEnd, point);
                var beforeSide = sign * Cross(edgeStart, edgeEnd, before);
                // Points lying on the edge count as inside.
                if (pointSide >= 0)
                {
                    if (beforeSide < 0)
                        result.Add(Intersection(before, point, beforeSide, pointSide));
                    result.Add(point);
                }
                else if (beforeSide >= 0)
                {
                    result.Add(Intersection(before, point, beforeSide, pointSide));
                }
            }
        }
        return result;
    }

    private static double Cross(PointXY a, PointXY b, PointXY p) =>
        (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    private static PointXY Intersection(PointXY p, PointXY q, double pSide, double qSide)
    {
        // The two sides have opposite signs here, so the denominator is never zero.
        var fraction = pSide / (pSide - qSide);
        return new PointXY(
            p.X + (q.X - p.X) * fraction,
            p.Y + (q.Y - p.Y) * fraction);
    }

    /// <summary>
    /// Shoelace formula: the result is positive for counterclockwise winding, and a unit square
    /// gives 1.
    /// </summary>
    private static double SignedArea(IReadOnlyList<PointXY> polygon)
    {
        var area = 0.0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }
}
