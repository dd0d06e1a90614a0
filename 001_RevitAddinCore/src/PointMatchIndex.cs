namespace RevitAddin.Core;

/// <summary>
/// The shared point-duplicate index. <see cref="DuplicatePointCleaner"/>'s
/// census and its survivor/victim search read this: one index rather than
/// each caller's own grid or delta-walk. The search reads a
/// <see cref="PlanCircuitSpatialIndex"/> over the points' plan positions;
/// the query box is the probe widened by the tolerance and then by one
/// least float step outward both ways, so the box never drops a point the
/// per-axis test below would admit. Both faces answer the one rule: every
/// axis within the tolerance. Ties keep the earliest index.
/// <see cref="TryTake"/> claims one match — the lowest-index unclaimed
/// one.
/// </summary>
/// <remarks>
/// The optional callback is handed to
/// <see cref="PlanCircuitSpatialIndex.InBox"/> on every query, so the
/// caller can count the visits a search costs.
/// </remarks>
public sealed class PointMatchIndex
{
    private readonly PointXYZ[] _vertices;
    private readonly bool[] _claimed;
    private readonly PlanCircuitSpatialIndex _plan;
    private readonly double _tolerance;
    private readonly Action? _onTargetVisited;

    /// <summary>
    /// Indexes <paramref name="vertices"/> in input order, dropping
    /// non-finite points.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="vertices"/> is null.
    /// </exception>
    public PointMatchIndex(IReadOnlyList<PointXYZ> vertices, double tolerance, Action? onTargetVisited = null)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        // Dropping non-finite points shifts positions. Every index below refers to this filtered
        // array, not to the caller's list.
        _vertices = [.. vertices.Where(Finite)];
        _claimed = new bool[_vertices.Length];
        // The plan index is built from the same filtered array, so its indices line up with
        // _vertices and _claimed.
        _plan = new PlanCircuitSpatialIndex([.. _vertices.Select(point => new PointXY(point.X, point.Y))]);
        _tolerance = tolerance;
        _onTargetVisited = onTargetVisited;
    }

    /// <summary>
    /// Whether any indexed point lies within <see cref="_tolerance"/> of
    /// <paramref name="point"/> on all three axes — the census's door test.
    /// A non-finite query or a negative tolerance matches nothing.
    /// </summary>
    public bool Contains(PointXYZ point) => Find(point, unclaimedOnly: false) >= 0;

    /// <summary>
    /// Claims the lowest-index unclaimed indexed point within
    /// <see cref="_tolerance"/> of <paramref name="point"/>, and whether one
    /// was there.
    /// </summary>
    public bool TryTake(PointXYZ point)
    {
        var match = Find(point, unclaimedOnly: true);
        if (match < 0)
        {
            return false;
        }

        // A claim is never released, so a repeated probe at the same spot takes the next-lowest
        // match.
        _claimed[match] = true;
        return true;
    }

    /// <summary>
    /// Lowest index among the matches the per-axis box names — the
    /// whole indexed set when <paramref name="unclaimedOnly"/> is false,
    /// the unclaimed ones otherwise — or negative when none.
    /// </summary>
    private int Find(PointXYZ point, bool unclaimedOnly)
    {
        // The negated comparison also rejects a NaN tolerance.
        if (!Finite(point) || !(_tolerance >= 0d))
        {
            return -1;
        }

        // The subtraction and addition can round inward. One extra float step each way keeps a
        // point that sits exactly at the tolerance inside the box. The box covers X and Y only.
        var minimum = new PointXY(Math.BitDecrement(point.X - _tolerance), Math.BitDecrement(point.Y - _tolerance));
        var maximum = new PointXY(Math.BitIncrement(point.X + _tolerance), Math.BitIncrement(point.Y + _tolerance));
        var match = -1;
        // Visit order is not relied on, so the lowest index is tracked explicitly.
        foreach (var index in _plan.InBox(minimum, maximum, _onTargetVisited))
        {
            // Only TryTake skips claimed points, so Contains still finds points that have already
            // been claimed.
            if (unclaimedOnly && _claimed[index])
            {
                continue;
            }

            var candidate = _vertices[index];
            // Z has no box, so this per-axis test is the only place it is filtered.
            if (Math.Abs(candidate.X - point.X) <= _tolerance
                && Math.Abs(candidate.Y - point.Y) <= _tolerance
                && Math.Abs(candidate.Z - point.Z) <= _tolerance
                && (match < 0 || index < match))
            {
                match = index;
            }
        }

        return match;
    }

    private static bool Finite(PointXYZ point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);
}
