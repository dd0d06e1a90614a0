namespace RevitAddin.Core;

/// <summary>
/// The dead-air BUSY LATCH: the tool stays "busy" for a quiet period after its LAST observed
/// pending work, so short gaps between pieces of work do not flash the busy label back to idle.
/// </summary>
/// <remarks>
/// Observed pending work arms it (<see cref="Observe"/>); once it goes quiet the latch decays on the
/// clock — <see cref="IsBusy"/> is PURELY time-driven, so it releases by itself and is never pinned
/// to a busy label forever.
/// </remarks>
public sealed class BusyLatch
{
    private readonly IClock _clock;
    private readonly TimeSpan _quietPeriod;
    private TimeSpan? _lastWorkSeen;

    /// <param name="quietPeriod">How long the tool stays busy after its last observed pending work —
    /// must be positive: a zero period leaves NO dead air, which is the strobe this type exists
    /// to prevent.</param>
    public BusyLatch(IClock clock, TimeSpan quietPeriod)
    {
        // A null clock throws.
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        if (quietPeriod <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quietPeriod), quietPeriod, "The quiet period must be positive — a zero period is the strobe this type prevents.");
        }

        _quietPeriod = quietPeriod;
    }

    /// <summary>
    /// Feeds the latch one observation of the tool's state: pending work seen now arms it; an idle
    /// observation changes nothing — its business expires on the clock.
    /// </summary>
    public void Observe(bool hasPendingWork)
    {
        if (hasPendingWork)
        {
            // Each observation of work restarts the window from now, so only the latest one
            // counts.
            _lastWorkSeen = _clock.Now;
        }
    }

    /// <summary>
    /// Whether the latch is still inside its quiet window.
    /// </summary>
    public bool IsBusy => QuietRemaining > TimeSpan.Zero;

    /// <summary>How much of the quiet window remains since the last observed work (zero once decayed,
    /// or when no work was ever observed).</summary>
    public TimeSpan QuietRemaining
    {
        get
        {
            // Period 2s, work seen at 10s, now 11.5s leaves 0.5s; at 12s or later it is zero and
            // IsBusy is false.
            var remaining = _lastWorkSeen is { } seen ? _quietPeriod - (_clock.Now - seen) : TimeSpan.Zero;
            // Clamped so a decayed latch reports zero rather than a negative span.
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }
}
