/*
 * Converts metre point or segment paths into flat paths at a level elevation in feet, records plan
 * segments as prefixed JSON and compares recorded plans with live ones, and derives a rail path's
 * lateral, vertical and direction offset from its host path. Plan comparisons ignore Z and share
 * one fixed coincidence tolerance through SamePoint. StraightPlanOf reduces arc-free paths to one
 * start–end line. CircularPlanOf chains arc segments, each given by start, midpoint and end, into
 * one circle with a signed sweep. HostRelativeOffsetOf first requires both paths to be level, then
 * tries the circular case before the straight one.
 */
using System.Globalization;
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// 扶手路径 PlanPath = Encode(X,Y;...)。
/// </summary>
public static class RailingPath
{
    /// <summary>
    /// Fixed distance tolerance in feet for point coincidence, radius, arc length and elevation
    /// checks; it is independent of the caller's shortToleranceFeet.
    /// </summary>
    private const double CoincidenceToleranceFeet = 0.003280839895013123;

    /// <summary>
    /// 按 Point 顺序构造平铺模型空间路径：
    /// 把 (X, Y) 换算为英尺并与 LevelElevation 构成 XYZ(X, Y, LevelElevation)，
    /// 相邻重复顶点按容差去除。
    /// </summary>
    /// <param name="pathMeters">米制 Point 路径。</param>
    /// <param name="levelElevationFeet">楼层标高（internal:feet）。</param>
    /// <param name="shortToleranceFeet">相邻 Point 距离容差（internal:feet）。</param>
    /// <returns>去重后不少于 2 个顶点的 XYZ 列表（Z ≡ levelElevationFeet）；无可用路径返回 null。</returns>
    public static IReadOnlyList<PointXYZ>? BuildFlatPolyline(
        IReadOnlyList<PointXYZ> pathMeters,
        double levelElevationFeet,
        double shortToleranceFeet)
    {
        ArgumentNullException.ThrowIfNull(pathMeters);

        var flat = new List<PointXYZ>();

        foreach (var point in pathMeters)
        {
            // 先 ToFeet 再使用英尺容差
            var flatPoint = new PointXYZ(
                RevitLengthUnits.ToFeet(point.X),
                RevitLengthUnits.ToFeet(point.Y),
                levelElevationFeet);

            // 相邻 Point 距离 < 容差视为重复顶点，顺序保留
            if (flat.Count == 0)
            {
                // The first point is always kept, so an empty result can only come from empty
                // input.
                flat.Add(flatPoint);
                continue;
            }

            // Only the last kept vertex is compared, so a path A, B, A keeps all three points;
            // only consecutive near-duplicates are dropped.
            var previous = flat[^1];
            // Both points carry levelElevationFeet as Z, so this check is in effect planar.
            if (RevitLengthUnits.CoincidentFeet(
                    previous.X, previous.Y, previous.Z,
                    flatPoint.X, flatPoint.Y, flatPoint.Z,
                    shortToleranceFeet))
            {
                continue;
            }

            flat.Add(flatPoint);
        }

        // 不少于 2 个顶点才构成路径
        return flat.Count >= 2 ? flat : null;
    }

    /// <summary>解码 PlanPath = "X,Y;X,Y"（完整平面路径，含拐角顶点）。</summary>
    private static List<PointXYZ>? DecodePlanPath(string text)
    {
        // A malformed token rejects the whole text rather than being skipped; e.g. "1,2;3,4;" ends
        // in an empty token, which has one part, so the result is null.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var vertices = new List<PointXYZ>();
        foreach (var token in text.Split(';'))
        {
            var parts = token.Split(',');
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                return null;
            }

            // Values are taken as written, with no unit conversion and Z set to 0; only XY matters
            // because SamePoint ignores Z.
            vertices.Add(new PointXYZ(x, y, 0));
        }

        return vertices;
    }

    /// <summary>
    /// Fallback equality for arc paths split into different segments: both must chain into one
    /// circle with matching start, end, center and radius, and their sweeps must agree as an arc
    /// length.
    /// </summary>
    private static bool SameCircularPath(IReadOnlyList<RailingSegment> a, IReadOnlyList<RailingSegment> b)
    {
        var circleA = CircularPlanOf(a);
        var circleB = CircularPlanOf(b);
        if (circleA is not { } first
            || circleB is not { } second
            || !SamePoint(first.Start, second.Start)
            || !SamePoint(first.End, second.End)
            || !SamePoint(first.Center, second.Center)
            || Math.Abs(first.Radius - second.Radius) >= CoincidenceToleranceFeet)
        {
            return false;
        }

        // Sweep difference times radius gives the arc-length gap; e.g. radius 10 ft and sweeps
        // differing by 0.0001 rad give 0.001 ft, which is accepted.
        return first.Radius * Math.Abs(first.Sweep - second.Sweep) < CoincidenceToleranceFeet;
    }

    /// <summary>
    /// Returns null for an empty list, any straight segment, a collinear or circle-less arc, or
    /// arcs that do not continue each other on one circle in one turning direction.
    /// </summary>
    private static CircularPlan? CircularPlanOf(IReadOnlyList<RailingSegment> segments)
    {
        CircularPlan? path = null;
        foreach (var segment in segments)
        {
            if (segment?.Midpoint is not { } middleMeters)
            {
                return null;
            }

            var start = segment.Start with { Z = 0 };
            var end = segment.End with { Z = 0 };
            var middle = middleMeters with { Z = 0 };
            var ax = middle.X - start.X;
            var ay = middle.Y - start.Y;
            var bx = end.X - start.X;
            var by = end.Y - start.Y;
            // The cross product of start→middle and start→end is compared against a threshold
            // scaled by the squared lengths, so collinear three-point arcs are rejected at any
            // size.
            var scale = ax * ax + ay * ay + bx * bx + by * by;
            if (Math.Abs(ax * by - ay * bx) <= 1e-12 * scale
                || ElementAxis.ThroughPoint(start, end, middle).TryGetCircle(out var center, out var radius) is false)
            {
                return null;
            }

            // Sign of the cross product of center→start and center→middle: +1 when the arc turns
            // counterclockwise in an X-right, Y-up plane, and -1 when it turns clockwise.
            var turning = Math.Sign((start.X - center.X) * (middle.Y - center.Y)
                - (start.Y - center.Y) * (middle.X - center.X));
            if (turning == 0)
            {
                return null;
            }

            // Summing two halves through the midpoint measures arcs beyond π correctly; e.g. a
            // counterclockwise half circle gives π/2 + π/2 = π.
            var sweep = DirectedAngle(start, middle, center, turning)
                + DirectedAngle(middle, end, center, turning);
            if (path is { } current)
            {
                // Each later arc must start where the chain ends, share center and radius, and
                // turn the same way; its sweep is then added and the chain's end moves forward.
                if (!SamePoint(current.End, start)
                    || !SamePoint(current.Center, center)
                    || Math.Abs(current.Radius - radius) >= CoincidenceToleranceFeet
                    || Math.Sign(current.Sweep) != Math.Sign(sweep))
                {
                    return null;
                }

                path = current with { End = end, Sweep = current.Sweep + sweep };
                continue;
            }

            // Equivalent down-chain encodings may split a full circle differently,
            // so reconstruct by chaining instead of requiring adjacent chords.
            path = new CircularPlan(center, radius, sweep, start, end);
        }

        // The chained sweep may not exceed one full turn, plus a small rounding allowance; e.g.
        // three arcs of 2π/3 give 2π and are kept, while a fourth such arc would be rejected.
        return path is { } complete && Math.Abs(complete.Sweep) <= Math.PI * 2 + 1e-9 ? complete : null;
    }

    /// <summary>
    /// Takes the signed angle from a to b about center as atan2 of cross and dot; when its sign
    /// opposes direction, a full turn is added; e.g. direction +1 and -π/2 gives 3π/2.
    /// </summary>
    private static double DirectedAngle(PointXYZ a, PointXYZ b, PointXYZ center, double direction)
    {
        var x1 = a.X - center.X;
        var y1 = a.Y - center.Y;
        var x2 = b.X - center.X;
        var y2 = b.Y - center.Y;
        var signedAngle = Math.Atan2(x1 * y2 - y1 * x2, x1 * x2 + y1 * y2);
        return direction * signedAngle < 0 ? signedAngle + direction * Math.PI * 2 : signedAngle;
    }

    /// <summary>
    /// 推导栏杆路径相对宿主路径的侧偏移与高度。
    /// 两者不同标高水平、或不构成同心圆弧/平行直线时返回 null。
    /// </summary>
    public static RailingPathOffset? HostRelativeOffsetOf(
        IReadOnlyList<RailingSegment> host,
        IReadOnlyList<RailingSegment> rail,
        double hostBaseOffsetFeet)
    {
        if (FlatElevationOf(host) is not { } hostElevation
            || FlatElevationOf(rail) is not { } railElevation)
        {
            return null;
        }

        // E.g. a rail at 13.5 ft over a host at 10 ft with a 0.5 ft base offset gives a height of
        // 3 ft.
        var height = railElevation - hostElevation - hostBaseOffsetFeet;
        // A path mixing one circle and one straight line ends up null, because StraightPlanOf
        // rejects any path that has arc segments.
        if (CircularPlanOf(host) is { } hostCircle && CircularPlanOf(rail) is { } railCircle)
        {
            return CircularOffsetOf(hostCircle, railCircle, height);
        }
        if (StraightPlanOf(host) is not { } hostLine || StraightPlanOf(rail) is not { } railLine)
        {
            return null;
        }

        return StraightOffsetOf(hostLine, railLine, height);
    }

    /// <summary>
    /// Needs a shared center and equal absolute sweeps, compared as arc length on the larger
    /// radius.
    /// </summary>
    private static RailingPathOffset? CircularOffsetOf(CircularPlan host, CircularPlan rail, double height)
    {
        var tolerance = CoincidenceToleranceFeet;
        var arcLength = Math.Max(host.Radius, rail.Radius);
        if (!SamePoint(host.Center, rail.Center)
            || arcLength * Math.Abs(Math.Abs(host.Sweep) - Math.Abs(rail.Sweep)) >= tolerance)
        {
            return null;
        }

        // A full-turn ring has no start to align, so the direction check and the reversal flag are
        // skipped for it.
        var closedRing = arcLength * Math.Abs(Math.Abs(host.Sweep) - Math.PI * 2) < tolerance;
        var reversed = Math.Sign(host.Sweep) != Math.Sign(rail.Sweep);
        if (!closedRing)
        {
            // Unit radial directions are scaled to the larger radius so the tolerance acts as a
            // length; the host start is matched to the rail start, or to the rail end when the
            // rail turns the other way.
            var railEnd = reversed ? rail.End : rail.Start;
            var hostStartDirection = new PointXYZ(
                (host.Start.X - host.Center.X) / host.Radius * arcLength,
                (host.Start.Y - host.Center.Y) / host.Radius * arcLength,
                0);
            var railEndDirection = new PointXYZ(
                (railEnd.X - rail.Center.X) / rail.Radius * arcLength,
                (railEnd.Y - rail.Center.Y) / rail.Radius * arcLength,
                0);
            if (!SamePoint(hostStartDirection, railEndDirection))
            {
                return null;
            }
        }

        // Positive lateral means left of host travel, as in the straight case; e.g. a
        // counterclockwise host of radius 10 with a rail of radius 10.5 gives -0.5, and a
        // clockwise host gives +0.5.
        return new RailingPathOffset(
            -Math.Sign(host.Sweep) * (rail.Radius - host.Radius),
            height,
            !closedRing && reversed);
    }

    private static RailingPathOffset? StraightOffsetOf(
        (PointXYZ Start, PointXYZ End) host,
        (PointXYZ Start, PointXYZ End) rail,
        double height)
    {
        // The host length is nonzero here because StraightPlanOf rejects lines shorter than the
        // tolerance.
        var hostX = host.End.X - host.Start.X;
        var hostY = host.End.Y - host.Start.Y;
        var hostLength = Math.Sqrt(hostX * hostX + hostY * hostY);
        var directionX = hostX / hostLength;
        var directionY = hostY / hostLength;
        // A rail drawn against the host direction is swapped end for end before the checks and
        // reported as reversed.
        var reversed = (rail.End.X - rail.Start.X) * directionX
            + (rail.End.Y - rail.Start.Y) * directionY < 0;
        var (railStart, railEnd) = reversed ? (rail.End, rail.Start) : (rail.Start, rail.End);
        var startAlongHost = (railStart.X - host.Start.X) * directionX
            + (railStart.Y - host.Start.Y) * directionY;
        var endAlongHost = (railEnd.X - host.End.X) * directionX
            + (railEnd.Y - host.End.Y) * directionY;
        // Lateral values are left-positive perpendicular distances; e.g. host (0,0)→(10,0) and
        // rail (0,0.5)→(10,0.5) give 0 along-host at both ends and 0.5 lateral at both ends.
        var lateralStart = -(railStart.X - host.Start.X) * directionY
            + (railStart.Y - host.Start.Y) * directionX;
        var lateralEnd = -(railEnd.X - host.End.X) * directionY
            + (railEnd.Y - host.End.Y) * directionX;
        var tolerance = CoincidenceToleranceFeet;
        // The rail must start and end level with the host's ends along its direction and keep a
        // constant lateral distance.
        if (Math.Abs(startAlongHost) >= tolerance
            || Math.Abs(endAlongHost) >= tolerance
            || Math.Abs(lateralStart - lateralEnd) >= tolerance)
        {
            return null;
        }

        return new RailingPathOffset(lateralStart, height, reversed);
    }

    /// <summary>
    /// Sweep is in radians with its sign carrying the turning direction; Start and End are the
    /// chain's outer points.
    /// </summary>
    private readonly record struct CircularPlan(
        PointXYZ Center,
        double Radius,
        double Sweep,
        PointXYZ Start,
        PointXYZ End);

    /// <summary>
    /// Accepts only arc-free, connected chains whose segment ends all lie near the start-to-end
    /// line and whose every step moves forward along it, so backtracking returns null.
    /// </summary>
    private static (PointXYZ Start, PointXYZ End)? StraightPlanOf(IReadOnlyList<RailingSegment> path)
    {
        if (path.Count == 0 || path.Any(segment => segment?.Midpoint is not null))
        {
            return null;
        }

        var start = path[0].Start with { Z = 0 };
        var end = path[^1].End with { Z = 0 };
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length < CoincidenceToleranceFeet)
        {
            return null;
        }

        var previous = start;
        foreach (var segment in path)
        {
            var segmentStart = segment.Start with { Z = 0 };
            var segmentEnd = segment.End with { Z = 0 };
            var advanceX = segmentEnd.X - segmentStart.X;
            var advanceY = segmentEnd.Y - segmentStart.Y;
            // Perpendicular distance of the segment end from the overall line: the cross product's
            // magnitude divided by the line length.
            var lateral = Math.Abs((segmentEnd.X - start.X) * dy - (segmentEnd.Y - start.Y) * dx) / length;
            if (!SamePoint(previous, segmentStart)
                || lateral >= CoincidenceToleranceFeet
                || advanceX * dx + advanceY * dy <= 0)
            {
                return null;
            }

            previous = segmentEnd;
        }

        return (start, end);
    }

    /// <summary>
    /// The first start Z is the reference; each start, end and midpoint must lie within tolerance
    /// of it, so a ramp rising 0.01 ft yields null.
    /// </summary>
    private static double? FlatElevationOf(IReadOnlyList<RailingSegment> path)
    {
        if (path.Count == 0)
        {
            return null;
        }

        var height = path[0].Start.Z;
        return double.IsFinite(height)
            && path.All(segment => Math.Abs(segment.Start.Z - height) < CoincidenceToleranceFeet
                && Math.Abs(segment.End.Z - height) < CoincidenceToleranceFeet
                && (segment.Midpoint is not { } middle
                    || Math.Abs(middle.Z - height) < CoincidenceToleranceFeet))
            ? height
            : null;
    }

    /// <summary>
    /// n vertices give n-1 straight segments, and fewer than two vertices give none.
    /// </summary>
    public static IReadOnlyList<RailingSegment> SegmentsOf(IReadOnlyList<PointXYZ> vertices) =>
        vertices.Zip(vertices.Skip(1), (start, end)
                => new RailingSegment(start, end, null))
            .ToArray();

    /// <summary>
    /// Each segment gives its start and any midpoint, and the last end is appended; e.g. straight
    /// A→B, B→C gives A, B, C.
    /// </summary>
    public static IReadOnlyList<PointXYZ> PointsOf(IReadOnlyList<RailingSegment> segments) =>
        segments.Count == 0
            ? Array.Empty<PointXYZ>()
            : segments.SelectMany(segment => segment.Midpoint is { } middle
                    ? new[] { segment.Start, middle }
                    : new[] { segment.Start })
                .Append(segments[^1].End)
                .ToArray();

    public static IReadOnlyList<RailingSegment>? BuildFlatSegments(
        IReadOnlyList<RailingSegment> segmentsMeters,
        double levelElevationFeet,
        double shortToleranceFeet)
    {
        // Arcs whose ends or midpoint differ in Z are refused, since flattening them would change
        // their shape.
        if (HasTiltedArcs(segmentsMeters))
        {
            return null;
        }

        // 纯直线可继续合并重复点；曲线中点是必要信息，不能沿用 PointXYZ 规整。
        if (segmentsMeters.All(segment => segment.Midpoint is null))
        {
            var vertices = BuildFlatPolyline(
                PointsOf(segmentsMeters),
                levelElevationFeet,
                shortToleranceFeet);
            return vertices is null ? null : SegmentsOf(vertices);
        }

        // Arc paths are converted point by point without dropping near-duplicates; an empty input
        // still returns null.
        var segments = segmentsMeters.Select(segment => segment.Map(point => new PointXYZ(
            RevitLengthUnits.ToFeet(point.X),
            RevitLengthUnits.ToFeet(point.Y),
            levelElevationFeet))).ToArray();
        return segments.Length == 0 ? null : segments;
    }

    public static bool SamePlanSegments(
        IReadOnlyList<RailingSegment>? a,
        IReadOnlyList<RailingSegment>? b)
    {
        // Null lists never match; otherwise equal counts with pairwise matching starts, ends and
        // midpoints suffice, and failing that, both may still be the same circle chain split
        // differently.
        return a is not null && b is not null
            && ((a.Count == b.Count
                && a.Zip(b).All(pair => pair.First is not null
                    && pair.Second is not null
                    && SamePoint(pair.First.Start, pair.Second.Start)
                    && SamePoint(pair.First.End, pair.Second.End)
                    && SameMiddle(pair.First.Midpoint, pair.Second.Midpoint)))
                || SameCircularPath(a, b));
    }

    /// <summary>
    /// Only arc segments are checked, so sloped straight segments pass; the 1e-9 threshold is far
    /// finer than the coincidence tolerance.
    /// </summary>
    public static bool HasTiltedArcs(IReadOnlyList<RailingSegment> segments) =>
        segments.Any(segment => segment.Midpoint is { } middle
            && (Math.Abs(segment.Start.Z - segment.End.Z) > 1e-9
                || Math.Abs(segment.Start.Z - middle.Z) > 1e-9));

    /// <summary>
    /// Z is cleared before serialising so only plan geometry is kept; the prefix separates this
    /// format from the older X,Y text.
    /// </summary>
    public static string RecordPlanSegments(IReadOnlyList<RailingSegment> path) =>
        "segments:" + JsonSerializer.Serialize(path.Select(segment =>
            segment.Map(point => point with { Z = 0 })));

    public static bool MatchesRecordedPlanSegments(string? recorded, IReadOnlyList<RailingSegment> live)
    {
        if (recorded is null)
        {
            return false;
        }

        // A null record, undecodable legacy text and invalid JSON all give false rather than
        // throwing.
        if (!recorded.StartsWith("segments:", StringComparison.Ordinal))
        {
            // 旧版平面顶点不含 Z，只按 XY 比较。
            var legacy = DecodePlanPath(recorded);
            return legacy is not null && SamePlanSegments(SegmentsOf(legacy), live);
        }

        try
        {
            // A null array or null elements from the JSON make SamePlanSegments return false.
            var saved = JsonSerializer.Deserialize<RailingSegment[]>(recorded["segments:".Length..]);
            return SamePlanSegments(saved, live);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool SameMiddle(PointXYZ? a, PointXYZ? b) =>
        a is { } first && b is { } second ? SamePoint(first, second) : a is null && b is null;

    /// <summary>
    /// Z is passed as 0 for both points, so only XY is compared.
    /// </summary>
    private static bool SamePoint(PointXYZ a, PointXYZ b) =>
        RevitLengthUnits.CoincidentFeet(
            a.X, a.Y, 0, b.X, b.Y, 0, CoincidenceToleranceFeet);
}
