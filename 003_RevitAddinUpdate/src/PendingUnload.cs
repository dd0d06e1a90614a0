namespace RevitAddin.Update;

/// <summary>
/// The unload of a context a swap replaced while its assemblies might still be referenced. The unload only takes once
/// nothing references the context's assemblies, so this is re-measured across passes until it gives a verdict.
/// </summary>
public sealed class PendingUnload
{
    /// <summary>How long measurements may stay pending before the unload is given a verdict anyway.</summary>
    public static TimeSpan Deadline { get; } = TimeSpan.FromSeconds(5);

    /// <summary>The least time between two measurements in <see cref="TryDecide"/>.</summary>
    public static TimeSpan RemeasureInterval { get; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// This counts milliseconds since system start, so wall-clock changes do not move the deadline
    /// or the interval.
    /// </summary>
    private static Func<TimeSpan> MonotonicClock { get; } = () => TimeSpan.FromMilliseconds(Environment.TickCount64);

    private readonly Func<int, PayloadUnload> _measure;
    private readonly Action _clearSharedCaches;
    private readonly Func<TimeSpan> _clock;

    /// <summary>When the swap began, so a pinned context gives up rather than being remeasured forever.</summary>
    private readonly TimeSpan _began;

    /// <summary>When we last measured, <c>null</c> until the first measurement - so the first call always measures.</summary>
    private TimeSpan? _lastMeasuredAt;

    /// <summary>
    /// True once the deadline has passed while still pending. Escalates later measurements from three to ten
    /// collections; never resets.
    /// </summary>
    private bool _heldPastDeadline;

    public string ContextName { get; }

    /// <summary>The measurement that proved it; <c>null</c> while it is still pending.</summary>
    public PayloadUnload? Verdict { get; private set; }

    /// <summary>Collections asked of a measurement before the deadline has passed.</summary>
    public const int QuickCollections = 3;

    /// <summary>Collections asked of a measurement once past the deadline.</summary>
    public const int FullCollections = 10;

    /// <param name="clock">Monotonic clock; a test seam.</param>
    public PendingUnload(
        string contextName,
        Func<int, PayloadUnload> measure,
        Action clearSharedCaches,
        Func<TimeSpan> clock)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contextName);

        ContextName = contextName;
        _measure = measure ?? throw new ArgumentNullException(nameof(measure));
        _clearSharedCaches = clearSharedCaches ?? throw new ArgumentNullException(nameof(clearSharedCaches));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _began = _clock();
    }

    /// <summary>Uses the system's monotonic tick count as the clock.</summary>
    public PendingUnload(string contextName, Func<int, PayloadUnload> measure, Action clearSharedCaches)
        : this(contextName, measure, clearSharedCaches, MonotonicClock)
    {
    }

    /// <summary>A pending unload whose verdict is already known up front.</summary>
    public static PendingUnload Decided(string contextName, PayloadUnload verdict)
    {
        return new PendingUnload(contextName, verdict);
    }

    /// <summary>
    /// The measure and cache callbacks are left unset; TryDecide returns this verdict before it
    /// would reach them.
    /// </summary>
    private PendingUnload(string contextName, PayloadUnload verdict)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contextName);

        ContextName = contextName;
        Verdict = verdict ?? throw new ArgumentNullException(nameof(verdict));
        _clock = MonotonicClock;
    }

    /// <summary>
    /// Clears the shared caches and measures, at most once per <see cref="RemeasureInterval"/>, and returns the verdict
    /// once there is one - <c>null</c> means still pending. A decided verdict is returned even inside the interval.
    /// <para>
    /// Past <see cref="Deadline"/>, the first pending measurement escalates later ones to
    /// <see cref="FullCollections"/>; the next measurement after that becomes the verdict, unloaded or not.
    /// </para>
    /// </summary>
    public PayloadUnload? TryDecide()
    {
        if (Verdict is not null)
        {
            return Verdict;
        }

        var now = _clock();
        // For example, last measured at 1000 ms and now 1200 ms gives 200 < 250, so no measurement
        // is taken.
        if (_lastMeasuredAt is { } last && now - last < RemeasureInterval)
        {
            return null;
        }

        // It is stamped before clearing and measuring, so a measurement that throws still holds
        // off the next one for the interval.
        _lastMeasuredAt = now;
        _clearSharedCaches();

        var measured = _measure(_heldPastDeadline ? FullCollections : QuickCollections);
        if (measured.Unloaded)
        {
            return Verdict = measured;
        }

        // Starting at 0 and measuring every 250 ms, quick measurements run until the first one at
        // or after 5000 ms. That one sets the escalation, and the next, at 5250 ms or later, uses
        // full collections and becomes the verdict.
        if (now - _began < Deadline)
        {
            return null;
        }

        if (_heldPastDeadline)
        {
            return Verdict = measured;
        }

        // First pass past the deadline: escalate the collections for one more measurement before giving a verdict.
        _heldPastDeadline = true;
        return null;
    }
}
