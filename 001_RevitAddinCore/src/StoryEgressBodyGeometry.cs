/*
 * Rounds each measured body edge, stores it with its endpoints in a fixed order, and splits the
 * edges into plain boundaries and separation lines, which are the edges that carry a middle point.
 * Boundary edges meeting at a point shared by exactly two of them, and running straight through
 * it, are merged one pair at a time until no pair qualifies. The merged boundaries and the
 * untouched separation lines are then sorted with one comparer, so hash-set order never reaches
 * the caller.
 */
namespace RevitAddin.Core;

/// <summary>
/// Converts one story body's measured edges into canonical, deduplicated
/// boundary edges. The order of the input never decides the result.
/// </summary>
public static class StoryEgressBodyGeometry {
    public readonly record struct Edge(
        PointXYZ Start,
        PointXYZ End,
        PointXYZ? Middle = null);

    /// <summary>
    /// True when the entity is exactly "CoveringInstance" or the export class starts with
    /// "IfcCovering", ignoring case; a null export class counts as empty and so does not match.
    /// </summary>
    public static bool IsSeparateFinish(
        string semanticEntity,
        string? exportClass) =>
        semanticEntity == "CoveringInstance"
        || (exportClass ?? "")
            .StartsWith("IfcCovering", StringComparison.OrdinalIgnoreCase);

    /// <summary>Two faces share a plane orientation when their unit normals
    /// are parallel or antiparallel within a tight tolerance. Taking the
    /// absolute dot product makes the test independent of orientation.</summary>
    public static bool CoplanarNormals(PointXYZ first, PointXYZ second) =>
        Math.Abs(first.X * second.X + first.Y * second.Y + first.Z * second.Z)
        >= 0.9999999999;

    public static IReadOnlyList<Edge> Canonicalize(
        IEnumerable<Edge> edges,
        Func<double, double> round) {
        var boundaries = new HashSet<Edge>();
        var separationLines = new HashSet<Edge>();
        foreach (var edge in edges) {
            var start = Rounded(edge.Start, round);
            var end = Rounded(edge.End, round);
            // Putting the lexicographically smaller endpoint first makes an edge and its reverse
            // equal records, so the hash set keeps only one of them.
            var (orderedStart, orderedEnd) = Compare(start, end) <= 0
                ? (start, end)
                : (end, start);
            var ordered = new Edge(
                orderedStart,
                orderedEnd,
                edge.Middle is { } middle
                    ? Rounded(middle, round)
                    : null);
            (ordered.Middle is null
                ? boundaries
                : separationLines).Add(ordered);
        }
        // Only boundaries are merged; separation lines keep their measured extent.
        MergeLines(boundaries);
        return boundaries.Concat(separationLines)
            .OrderBy(edge => edge, EdgeComparer.Instance)
            .ToArray();
    }

    private static PointXYZ Rounded(
        PointXYZ point,
        Func<double, double> round) {
        // Non-finite coordinates are rejected before any rounding.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)
            || !double.IsFinite(point.Z)) {
            throw new ArgumentException(
                "A measured body edge must have finite coordinates.",
                nameof(point));
        }
        // Adding +0.0 turns a rounded -0.0 into +0.0, so a coordinate near zero is stored with one
        // sign whichever side of zero it was measured on.
        static double PositiveZero(double value) => value + 0d;
        return new(
            PositiveZero(round(point.X)),
            PositiveZero(round(point.Y)),
            PositiveZero(round(point.Z)));
    }

    private static void MergeLines(HashSet<Edge> lines) {
        // Each pass merges at most one pair and rebuilds the incidence map, because the set has
        // changed.
        while (TryMergeLine(lines))
            ;
    }

    private static bool TryMergeLine(HashSet<Edge> lines) {
        var at = new Dictionary<PointXYZ, List<Edge>>();
        foreach (var line in lines) {
            AddIncident(at, line.Start, line);
            AddIncident(at, line.End, line);
        }
        foreach (var (point, incident) in at) {
            // Only a point with exactly two incident lines can be a straight joint; ends and
            // junctions of three or more lines are left alone.
            if (incident.Count != 2) continue;
            var first = incident[0];
            var second = incident[1];
            var firstOther = first.Start == point ? first.End : first.Start;
            var secondOther = second.Start == point ? second.End
                : second.Start;
            if (!Collinear(firstOther, point, secondOther)) continue;
            lines.Remove(first);
            lines.Remove(second);
            lines.Add(Compare(firstOther, secondOther) <= 0
                ? new(firstOther, secondOther)
                : new(secondOther, firstOther));
            // Returns at once, since the map now describes lines that were removed.
            return true;
        }
        return false;
    }

    private static void AddIncident(
        Dictionary<PointXYZ, List<Edge>> at,
        PointXYZ point,
        Edge edge) {
        if (!at.TryGetValue(point, out var incident)) {
            incident = [];
            at.Add(point, incident);
        }
        incident.Add(edge);
    }

    private static bool Collinear(
        PointXYZ a,
        PointXYZ shared,
        PointXYZ b) {
        var ax = a.X - shared.X;
        var ay = a.Y - shared.Y;
        var az = a.Z - shared.Z;
        var bx = b.X - shared.X;
        var by = b.Y - shared.Y;
        var bz = b.Z - shared.Z;
        var length = Math.Sqrt(
            (ax * ax + ay * ay + az * az)
            * (bx * bx + by * by + bz * bz));
        // The cosine between the two outgoing vectors must be about -1, so the far ends lie on
        // opposite sides. Example: (0,0,0)-(1,0,0) and (1,0,0)-(3,0,0) give vectors (-1,0,0) and
        // (2,0,0), dot -2 over length 2 is -1, and they merge into (0,0,0)-(3,0,0). A zero-length
        // vector yields false.
        return length > 0 && (ax * bx + ay * by + az * bz) / length
            <= -0.9999999999;
    }

    /// <summary>
    /// Orders by X, then Y, then Z.
    /// </summary>
    private static int Compare(PointXYZ first, PointXYZ second) {
        var order = first.X.CompareTo(second.X);
        if (order == 0) order = first.Y.CompareTo(second.Y);
        return order != 0 ? order : first.Z.CompareTo(second.Z);
    }

    private sealed class EdgeComparer : IComparer<Edge> {
        public static readonly EdgeComparer Instance = new();

        public int Compare(Edge first, Edge second) {
            // Edges with a middle point sort before plain boundaries, then by start, end and
            // middle.
            var order = (first.Middle is null ? 1 : 0)
                .CompareTo(second.Middle is null ? 1 : 0);
            if (order == 0) order = StoryEgressBodyGeometry.Compare(
                first.Start,
                second.Start);
            if (order == 0) order = StoryEgressBodyGeometry.Compare(
                first.End,
                second.End);
            return order != 0 ? order
                : first.Middle is PointXYZ firstMiddle
                    && second.Middle is PointXYZ secondMiddle
                ? StoryEgressBodyGeometry.Compare(firstMiddle, secondMiddle)
                : 0;
        }
    }
}
