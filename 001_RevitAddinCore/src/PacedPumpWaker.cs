namespace RevitAddin.Core;

/// <summary>
/// Gives the pump a continuation window before asking it to wake: a wake is
/// delayed by <see cref="Gap"/>, and the registered continuations run on the
/// timer's callback just before the inner waker is woken.
/// </summary>
public sealed class PacedPumpWaker : IPumpWaker, IDisposable
{
    /// <summary>The most continuation channels that may share one paced wake.</summary>
    private const int MaxContinuationChannels = 3;

    private readonly IPumpWaker _inner;
    private TimeSpan _gap;
    private readonly Action<Exception>? _onWakeFailed;
    private readonly Timer _timer;
    private readonly object _gate = new();
    /// <summary>
    /// Channels are keyed by delegate equality. Passing the same delegate again counts as one
    /// channel, not a new one.
    /// </summary>
    private readonly HashSet<Action> _continuations = [];
    private long _armedAt;
    private TimeSpan _armedGap;
    private bool _armed;
    private bool _disposed;

    /// <param name="inner">The waker the pump owns.</param>
    /// <param name="gap"><see cref="Gap"/> after construction.</param>
    /// <param name="onWakeFailed">
    /// Receives the failures of the continuations and of the inner waker out
    /// of the timer's thread-pool callback, where a throw would go unhandled.
    /// Null drops them.
    /// </param>
    public PacedPumpWaker(IPumpWaker inner, TimeSpan gap, Action<Exception>? onWakeFailed = null)
    {
        if (inner is null) throw new ArgumentNullException(nameof(inner));
        _inner = inner;
        if (gap <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(gap), gap, "The continuation gap must be positive — a zero gap is the freeze this type prevents.");
        _gap = gap;
        _onWakeFailed = onWakeFailed;
        // The timer starts disarmed with infinite due time and period. Only Arm starts it.
        _timer = new Timer(_ =>
        {
            Fire();
        }, state: null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
    }

    public TimeSpan Gap
    {
        get { lock (_gate) return _gap; }
        set
        {
            if (value <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(value), value, "The continuation gap must be positive — a zero gap is the freeze this type prevents.");
            // A new gap applies from the next Arm. A wait that is already armed keeps its
            // _armedGap.
            lock (_gate) _gap = value;
        }
    }

    public void Wake() => Schedule(null);

    public void Wake(Action continuation)
    {
        if (continuation is null) throw new ArgumentNullException(nameof(continuation));
        Schedule(continuation);
    }

    private void Schedule(Action? continuation)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Contains is checked before the capacity check. Re-registering a known channel while
            // three are held therefore never throws.
            if (continuation is not null && !_continuations.Contains(continuation))
            {
                // A new channel re-arms an already-armed wait so it gets the
                // full gap; a continuation already registered is treated like
                // a bare wake.
                if (_continuations.Count == MaxContinuationChannels)
                    throw new InvalidOperationException("At most three continuation channels may share the paced wake.");
                _continuations.Add(continuation);
                if (_armed)
                {
                    // Re-arming restarts both the timestamp and the gap, so the new channel gets
                    // the full window.
                    Arm();
                    return;
                }
            }
            // Bare wakes during an armed wait coalesce into the one pending fire.
            if (_armed) return;
            Arm();
        }
    }

    private void Arm()
    {
        _armed = true;
        _armedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        // The gap is snapshotted so that the remainder computed in Fire uses the gap this wait was
        // armed with.
        _armedGap = _gap;
        _timer.Change(_gap, System.Threading.Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // _disposed is set under the gate. A callback that enters later returns without
            // running continuations or the pump.
            _disposed = true;
            _continuations.Clear();
        }
        _timer.Dispose();
    }

    private void Fire()
    {
        lock (_gate)
        {
            // !_armed drops a callback that arrives after this wait has already fired.
            if (_disposed || !_armed) return;
            // A timer callback can arrive before the armed gap has fully
            // elapsed. Re-arm for the remainder of the period measured from
            // the arm timestamp instead of firing.
            var remaining = _armedGap - System.Diagnostics.Stopwatch.GetElapsedTime(_armedAt);
            if (remaining > TimeSpan.Zero)
            {
                // Rounded up: managed timers wake in whole tick quanta, so an
                // exact fractional period would fire again early by that
                // quantum.
                _timer.Change(TimeSpan.FromMilliseconds(Math.Ceiling(remaining.TotalMilliseconds)), System.Threading.Timeout.InfiniteTimeSpan);
                return;
            }
            // The armed flag and the set are cleared before any continuation runs. A continuation
            // that calls Wake re-enters the gate, which is reentrant on this thread, and arms a
            // fresh wait for the next round.
            _armed = false;
            // Every registered continuation runs on this callback, then the
            // pump is woken. A throwing continuation neither faults the timer
            // nor keeps the other channels or the pump from running.
            var continuations = _continuations.ToArray();
            _continuations.Clear();
            var failures = new List<Exception>();
            foreach (var continuation in continuations)
            {
                try { continuation(); }
                catch (Exception ex) { failures.Add(ex); }
            }
            // The pump is woken even when every continuation threw.
            try { _inner.Wake(); }
            catch (Exception ex) { failures.Add(ex); }
            // The failures are reported through the callback only, after
            // every channel and the pump have run.
            if (failures.Count > 0)
                _onWakeFailed?.Invoke(failures.Count == 1 ? failures[0] : new AggregateException(failures));
        }
    }
}
