namespace RevitAddin.Core;

/// An exclusive stopwatch for code and external collaborators that may nest.
/// Excluded spans are subtracted from the outer measurement without reading
/// a second clock, so costs partition the single measured interval.
public sealed class NestedCostClock
{
    private readonly IClock _clock;
    private int _depth;
    private TimeSpan _started;
    private TimeSpan _excludedInSpan;

    public NestedCostClock(IClock clock) => _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    public TimeSpan Elapsed { get; private set; }

    /// The outer call measures the measured code's complete elapsed time
    /// exactly once; an inner call attributes its elapsed time outward.
    public IDisposable Begin()
    {
        // Only the outermost Begin reads the clock and clears exclusions; inner spans only deepen.
        if (_depth++ == 0)
        {
            _started = _clock.Now;
            _excludedInSpan = TimeSpan.Zero;
        }
        return new Span(this);
    }

    public void Exclude(TimeSpan elapsed)
    {
        // Ignored outside any span. Nested exclusions accumulate into the one outer span.
        if (_depth > 0) _excludedInSpan += elapsed;
    }

    private void End()
    {
        // Only the outermost End records. A 10 ms outer span with 4 ms excluded adds 6 ms.
        if (--_depth > 0) return;
        var delta = _clock.Now - _started - _excludedInSpan;
        // A non-positive result, such as 5 ms excluded from 3 ms measured, adds nothing.
        if (delta > TimeSpan.Zero) Elapsed += delta;
    }

    private sealed class Span(NestedCostClock clock) : IDisposable
    {
        private bool _ended;
        public void Dispose()
        {
            // Disposing twice ends once, so depth is never decremented twice.
            if (_ended) return;
            _ended = true;
            clock.End();
        }
    }
}
