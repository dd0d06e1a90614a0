namespace RevitAddin.Core;

/// <summary>
/// A pass is not "the operation that made the transaction"; it is the whole change-log
/// observer invocation. One transaction can contain multiple semantic operations and
/// multiple firings. The drain timing belongs to a span rooted at one drain entry and
/// may continue across observer re-entry.
/// </summary>
public sealed record ApplyDrainSummary(int Passes, int ElementsApplied, TimeSpan InsideExecute, TimeSpan Wall);

/// <summary>
/// Times one drain without mistaking a dispatcher callback for a transaction invocation.
/// </summary>
public sealed class ApplyDrainTiming(IClock clock)
{
    /// <summary>
    /// The clock is read at every pass start and end, so it must be present before the first pass.
    /// </summary>
    private readonly IClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    private TimeSpan? _drainStart;
    private TimeSpan _passStart;
    private int _passes;
    private int _applied;
    private TimeSpan _inside;

    /// <returns>true when this pass opened the drain span.</returns>
    public bool PassStarted()
    {
        // The pass start is reset even when a drain is already open. InsideExecute then counts
        // only in-pass time, while Wall also covers the gaps between re-entered passes.
        _passStart = _clock.Now;
        // A re-entered pass joins the open span instead of starting a new one.
        if (_drainStart is not null) return false;
        _drainStart = _passStart;
        return true;
    }

    /// <summary>Returns a summary only when this pass ends the drain.</summary>
    public ApplyDrainSummary? PassEnded(int elementsApplied, bool drainContinues)
    {
        if (_drainStart is not { } start)
            throw new InvalidOperationException("PassEnded without PassStarted.");

        TimeSpan now = _clock.Now;
        _passes++;
        _applied += elementsApplied;
        // Example: passes at 0–2 ms and 5–8 ms give InsideExecute 5 ms and Wall 8 ms.
        _inside += now - _passStart;

        // The totals carry over to the next pass of the same drain.
        if (drainContinues) return null;

        var summary = new ApplyDrainSummary(_passes, _applied, _inside, now - start);
        // Clearing the start lets the next PassStarted open a fresh span. A PassEnded without that
        // start then throws.
        _drainStart = null;
        _passes = 0;
        _applied = 0;
        _inside = TimeSpan.Zero;
        return summary;
    }
}
