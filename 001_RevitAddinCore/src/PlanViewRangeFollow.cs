namespace RevitAddin.Core;

/// <summary>
/// One plan view-range plane's identity: which of the four planes it is,
/// the level it reads off, and where it sits off that level in meters.
/// Exact match means nothing about the plane moved.
/// </summary>
public sealed record PlanRangePlane(string Plane, long Level, double Offset, PlanRangeAwaits Awaits, double? Height = null);

/// <summary>
/// The plan range carries elevation READS: an element on the plan's level
/// cuts at the view's depth horizon whatever that plane measures from.
/// <see cref="PlanRangePlane.Awaits"/> names the level that binding is
/// expected to move with.
/// </summary>
public static class PlanViewRangeFollow
{
    /// <summary>
    /// True when <paramref name="now"/> means what <paramref name="before"/>
    /// meant: plane for plane, each against its own criterion. A plane on
    /// the same level is kept when its offset is unchanged. An awaiting
    /// plane that now names another level is kept when its offset is
    /// unchanged and that level lies above the plan's level
    /// (<see cref="PlanRangeAwaits.LevelAbove"/>) or below it otherwise.
    /// A non-awaiting plane whose level lost its elevation is kept when it
    /// now reads off the plan's level at the same height. Anything else,
    /// or a differing count or kind of plane, is <b>false</b>.
    /// </summary>
    public static bool Kept(
        IReadOnlyList<PlanRangePlane> before,
        IReadOnlyList<PlanRangePlane> now,
        long planLevel,
        Func<long, double?> elevationOf) =>
        before.Count == now.Count
        && before.Zip(now).All(pair => pair.First.Plane == pair.Second.Plane && KeptPlane(pair.First, pair.Second, planLevel, elevationOf));

    /// <summary>
    /// A travelling plane is kept when it keeps its offset and the level it
    /// now names lies on the expected side of the plan's level; a plane
    /// that does not travel is kept only whole, or — when its level has
    /// lost its elevation and it now reads off the plan's level — when its
    /// height is unchanged.
    /// </summary>
    private static bool KeptPlane(PlanRangePlane was, PlanRangePlane now, long planLevel, Func<long, double?> elevationOf)
    {
        // On an unchanged level only the offset decides, whatever the plane awaits.
        if (now.Level == was.Level)
        {
            return Same(was.Offset, now.Offset);
        }

        if (was.Awaits != PlanRangeAwaits.None)
        {
            if (elevationOf(now.Level) is { } nowElevation && elevationOf(planLevel) is { } plan)
            {
                var sign = was.Awaits is PlanRangeAwaits.LevelAbove ? 1d : -1d;
                // The side test is strict, so a level at the plan's own elevation counts as
                // neither above nor below. For example, with LevelAbove, plan at 0 and the new
                // level at 3, 1 × (3 − 0) > 1e-9 and the plane is kept.
                return Same(was.Offset, now.Offset) && sign * (nowElevation - plan) > 1e-9;
            }

            // If either elevation is unknown, the side cannot be confirmed, so the plane is not
            // kept.
            return false;
        }

        // A non-awaiting plane may change level only when its old level has no elevation, and then
        // both heights must be present and equal.
        return elevationOf(was.Level) is null
            && now.Level == planLevel
            && was.Height is { } height
            && now.Height is { } nowHeight
            && Same(height, nowHeight);
    }

    private static bool Same(double was, double now) => Math.Abs(was - now) <= 1e-9;
}
