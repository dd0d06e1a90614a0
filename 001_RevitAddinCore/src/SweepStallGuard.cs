namespace RevitAddin.Core;

/// <summary>
/// The verdict that <see cref="SweepStallGuard.RecordPass"/> returns after each observed pass of a
/// resumable sweep.
/// </summary>
public readonly record struct SweepStallOutcome(bool StillInProgress, bool JustReachedLimit);

/// <summary>
/// Counts consecutive passes of a resumable sweep that were incomplete and made no progress.
/// Progress, or a completed pass, resets the count.
///
/// <para>
/// This is a pure record/count helper with one counter, one limit and one reset rule. The caller
/// decides what a <see cref="SweepStallOutcome"/> means for the actual work.
/// </para>
/// </summary>
public sealed class SweepStallGuard
{
    private readonly int _stallLimit;
    private int _stalledPasses;

    public SweepStallGuard(int stallLimit)
    {
        if (stallLimit <= 0)
            throw new ArgumentOutOfRangeException(nameof(stallLimit), stallLimit,
                "must be positive — a non-positive limit would make StillInProgress false immediately, defeating the point of a backoff.");
        _stallLimit = stallLimit;
    }

    /// <summary>
    /// Records the outcome of one pass and returns the verdict for the caller.
    /// <para>
    /// When a pass is complete (<c>!<paramref name="incomplete"/></c>) or has
    /// <paramref name="advanced"/>, the stall count is reset.
    /// </para>
    /// <para>
    /// Otherwise the count grows until it reaches the limit. <c>StillInProgress</c> turns false once
    /// the limit is reached. <c>JustReachedLimit</c> is true only on the pass that reaches it.
    /// </para>
    /// </summary>
    public SweepStallOutcome RecordPass(bool incomplete, bool advanced)
    {
        // A completed pass reports StillInProgress false without counting as a stall.
        if (!incomplete || advanced)
        {
            // After a reset, a sweep that stalled past the limit can report in progress again.
            _stalledPasses = 0;
            return new SweepStallOutcome(StillInProgress: incomplete, JustReachedLimit: false);
        }

        // Once capped, the count stops growing, so JustReachedLimit fires only once and repeated
        // stalled passes can't overflow.
        bool cappedBefore = _stalledPasses >= _stallLimit;
        if (!cappedBefore)
            _stalledPasses++;

        bool stillInProgress = _stalledPasses < _stallLimit;
        // Example with limit 3: stalled passes give (true,false), (true,false), (false,true), then
        // (false,false) until progress resets the count.
        bool justReachedLimit = !cappedBefore && _stalledPasses == _stallLimit;

        return new SweepStallOutcome(stillInProgress, justReachedLimit);
    }
}
