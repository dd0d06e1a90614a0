/*
 * Works out the bottom and top elevations, in meters, a grid should end at, and whether they may
 * replace the live values. Each end is resolved by RequestedEnd, the pair is checked for order and
 * closeness, and each end is then cleared by MayWrite.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public readonly record struct GridHeightEdit(
    GridAxisUpdateDecision Decision,
    double BottomMeters,
    double TopMeters);

public static class GridHeightUpdate
{
    public static GridHeightEdit Decide(
        CreateGridCommand target,
        UpdateContext context,
        (double Bottom, double Top) live,
        (double Bottom, double Top)? defaults,
        bool showsLastWrite)
    {
        var written = context.LastWritten as CreateGridCommand;
        var bottom = RequestedEnd(
            target.BottomElevationMeters,
            written?.BottomElevationMeters,
            defaults?.Bottom,
            live.Bottom);
        var top = RequestedEnd(
            target.TopElevationMeters,
            written?.TopElevationMeters,
            defaults?.Top,
            live.Top);
        if (!double.IsFinite(bottom) || !double.IsFinite(top) || bottom >= top)
        {
            return new GridHeightEdit(GridAxisUpdateDecision.NotComparable, bottom, top);
        }
        if (Close(bottom, live.Bottom) && Close(top, live.Top))
        {
            return new GridHeightEdit(GridAxisUpdateDecision.Unchanged, bottom, top);
        }
        var proven = showsLastWrite || context.RevitShowsLastWrite
            || context.Intent == WriteIntent.HumanOriginated;
        var writable = MayWrite(bottom, live.Bottom, written?.BottomElevationMeters, proven)
            && MayWrite(top, live.Top, written?.TopElevationMeters, proven);
        return new GridHeightEdit(
            writable ? GridAxisUpdateDecision.Write : GridAxisUpdateDecision.NotComparable,
            bottom,
            top);
    }

    /// <summary>
    /// Uses the derived default only when the last written command set this end, and the live value
    /// when that default is null or nothing was written; e.g. target null, written 0, derived -1.5
    /// gives -1.5.
    /// </summary>
    private static double RequestedEnd(
        double? target,
        double? written,
        double? derived,
        double live)
        => target ?? (written.HasValue ? derived : null) ?? live;

    /// <summary>
    /// An end may change when it already matches live, when the write is proven, or when live still
    /// equals the last written value, so an end moved in the host is not overwritten.
    /// </summary>
    private static bool MayWrite(
        double target,
        double live,
        double? written,
        bool proven)
        => Close(target, live)
            || proven
            || (written is { } previous && Close(previous, live));

    private static bool Close(double left, double right)
        => Math.Abs(left - right) <= RevitLengthUnits.ToMeters(0.01);
}
