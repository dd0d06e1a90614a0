namespace RevitAddin.Core;

/// <summary>
/// Worked example with the 500 ms default: a write with work pending and 300 ms since the last
/// refresh gives false, and at 500 ms it gives true. A write with nothing pending gives true at any
/// gap, and no write always gives false.
/// </summary>
public static class ViewRefreshPolicy
{
    /// <summary>
    /// The smallest useful gap between automatic refreshes. Long enough that a burst of ten or
    /// twenty writes during batch coordination costs at most this many redraws; short enough
    /// that a person still reads the model advancing in near real time.
    /// </summary>
    public static readonly TimeSpan DefaultMinInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The time elapsed since the given refresh, or <see cref="TimeSpan.MaxValue"/> when nothing
    /// has been refreshed yet, so that the first write always qualifies. A monotonic point in
    /// time is accepted rather than a duration so that the caller stays the single owner of
    /// its own clock and the threshold below stays pure arithmetic.
    /// </summary>
    public static TimeSpan SinceLastRefresh(TimeSpan? lastRefresh, TimeSpan now) =>
        lastRefresh is { } last ? now - last : TimeSpan.MaxValue;

    /// <remarks>
    /// A refresh is owed only after a write to Revit. Work queued behind the current batch
    /// postpones rather than suppresses the refresh, so while work is pending refreshes are spaced
    /// by the minimum interval; when nothing is pending the write is the last one until more work
    /// arrives, which is the one case that must refresh.
    /// </remarks>
    public static bool ShouldRefresh(bool wroteToRevit, bool hasPendingWork, TimeSpan sinceLastRefresh, TimeSpan minInterval) =>
        wroteToRevit && (!hasPendingWork || sinceLastRefresh >= minInterval);
}
