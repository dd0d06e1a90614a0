using System.Diagnostics.CodeAnalysis;

namespace RevitAddin.Core;

/// <summary>
///     Decides when the linked-context snapshot is re-sent. The decision itself depends on
///     no project document. It runs at most one export pass at a time and queues one more
///     pass if changes arrived while a pass ran.
/// </summary>
public sealed class LinkedContextRefreshQueue
{
    public LinkedContextRefreshQueue(TimeProvider clock) => _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    /// <param name="isAPersonsChangeToTheHost">Whether the host model holds a change made by a person.</param>
    /// <param name="addsOrChangesALink">Any link instance was added or changed.</param>
    /// <param name="deletedIds">
    ///     The deleted ids. They are read only when the other checks leave it open and a link
    ///     instance is known.
    /// </param>
    public bool RequestIfLinksChanged(
        Func<bool> isAPersonsChangeToTheHost,
        Func<bool> addsOrChangesALink,
        Func<IEnumerable<long>> deletedIds)
    {
        ArgumentNullException.ThrowIfNull(isAPersonsChangeToTheHost);
        ArgumentNullException.ThrowIfNull(addsOrChangesALink);
        ArgumentNullException.ThrowIfNull(deletedIds);

        // The set is read under the lock, but the callbacks run outside it, so a slow callback
        // never holds up the other members.
        IReadOnlySet<long> ids;
        lock (_gate)
        {
            if (!Watching) return false;
            ids = _linkElementIds;
        }

        if (!isAPersonsChangeToTheHost()) return false;
        // The checks run cheapest first. The deleted ids are enumerated only when no link was
        // added or changed and at least one link element id is known.
        if (!addsOrChangesALink() && (ids.Count == 0 || !deletedIds().Any(ids.Contains))) return false;
        return Request() == LinkedContextRefreshRequest.Raise;
    }

    public static IReadOnlyList<TimeSpan> RetryDelays { get; } =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
    ];

    public static TimeSpan OnRequestCooldown { get; } = TimeSpan.FromMinutes(5);

    public void StartSession()
    {
        LinkedContextRefreshRun? cancelling;
        lock (_gate)
        {
            // Bumping the session makes a pass still running from before settle nothing and leave
            // the link ids alone.
            _session++;
            _live = true;
            _featureOff = false;
            _lastSettled = null;
            _linkElementIds = new HashSet<long>();
            // A new session always owes one pass, which the first TryBegin picks up.
            _requested = true;
            _requestedOnRequest = false;
            ForgetRetries();
            cancelling = _running;
        }

        // Cancelling happens outside the lock, so callbacks on the token can't run while the lock
        // is held.
        cancelling?.Cancel();
    }

    public void EndSession()
    {
        LinkedContextRefreshRun? cancelling;
        lock (_gate)
        {
            _live = false;
            _requested = false;
            _requestedOnRequest = false;
            ForgetRetries();
            cancelling = _running;
        }

        cancelling?.Cancel();
    }

    /// <summary>
    ///     Asks for a pass; <see cref="LinkedContextRefreshRequest.Raise"/> means the caller must
    ///     post the Revit external event, which re-asks (see <see cref="TryBegin"/>).
    /// </summary>
    public LinkedContextRefreshRequest Request(bool onRequest = false)
    {
        lock (_gate)
        {
            if (!Watching) return LinkedContextRefreshRequest.Dropped;

            // A second on-request ask while an on-request pass is already queued merges into it
            // and skips the cooldown.
            if (onRequest && _requested && _requestedOnRequest) return Enqueue(onRequest: true);
            // While a retry for an on-request pass is owed, the retry itself is the answer: it
            // starts if due and nothing runs, else the request is refused.
            if (onRequest && RequestDuringOwedRetry() is { } duringRetry) return duringRetry;
            if (onRequest && OnRequestCoolingDown()) return LinkedContextRefreshRequest.RecentlyRefreshed;

            // An accepted request replaces any retry schedule, so the retry count starts again
            // from zero.
            ForgetRetries();
            return Enqueue(onRequest);
        }
    }

    public bool TryBegin([NotNullWhen(true)] out LinkedContextRefreshRun? run)
    {
        lock (_gate)
        {
            // At most one pass runs. A request made meanwhile stays queued until Complete reports
            // it.
            if (!Watching || !_requested || _running is not null)
            {
                run = null;
                return false;
            }

            run = new LinkedContextRefreshRun(_session, _requestedOnRequest);
            // The flags clear at start, so requests made during this pass queue the next one.
            _requested = false;
            _requestedOnRequest = false;
            _running = run;
            return true;
        }
    }

    /// <summary>
    ///     Records what the running pass read from the model. The link element ids are kept
    ///     only when the pass belongs to the current session.
    /// </summary>
    public void FactsRead(
        LinkedContextRefreshRun run,
        IReadOnlyList<LinkInstanceFacts> facts,
        IEnumerable<long> linkElementIds)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(linkElementIds);

        lock (_gate)
        {
            RequireRunning(run);
            run.Facts = facts;
            // A pass left over from an earlier session still records its facts, but must not
            // overwrite the current session's link ids.
            if (run.Session == _session) _linkElementIds = linkElementIds.ToHashSet();
        }
    }

    /// <summary>
    ///     Records the end of <paramref name="run"/> and reports whether another pass is
    ///     queued that the caller must raise.
    /// </summary>
    public bool Complete(LinkedContextRefreshRun run, Task<LinkedContextPassResult>? pass)
    {
        ArgumentNullException.ThrowIfNull(run);
        var end = pass is null ? (LinkedContextPassEnd?)null : LinkedContextPassEnds.Of(pass, run.Token);

        lock (_gate)
        {
            RequireRunning(run);
            _running = null;
            // The cooldown starts only if the on-request pass got as far as exporting or settled.
            if (run.OnRequest && (run.Exported || end == LinkedContextPassEnd.Settled))
                _onRequestEnded = _clock.GetUtcNow();

            if (run.Session == _session && end is not null) Settle(end.Value, run);

            // A stopped pass that ended while closing is queued again. It stays on-request only if
            // it had not exported yet.
            if (run.Session == _session && run.Stopped && end == LinkedContextPassEnd.Closing && Watching)
                Enqueue(onRequest: run.OnRequest && !run.Exported);

            // True means the caller must raise the external event for the queued pass.
            return Watching && _requested;
        }
    }

    public bool RetriesLeft(LinkedContextRefreshRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        lock (_gate) return run.Session == _session && _retriesStarted < RetryDelays.Count;
    }

    /// <summary>
    ///     Queues a pass when <paramref name="facts"/> differ from the last known reading, or
    ///     when none is known yet; otherwise starts a retry that has come due.
    /// </summary>
    public bool RequestIfChanged(IReadOnlyList<LinkInstanceFacts> facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        lock (_gate)
        {
            if (!Watching) return false;

            // A running pass's own reading is newer than the last settled one, so it is compared
            // first when it has one.
            var known = _running is { } current && current.Session == _session
                ? current.Facts ?? _lastSettled
                : _lastSettled;
            if (known is null || !LinkInstanceFactsComparison.Same(known, facts))
            {
                ForgetRetries();
                return Enqueue(onRequest: false) == LinkedContextRefreshRequest.Raise;
            }

            // A due retry starts only when no pass runs. Otherwise it waits for a later call.
            if (_running is null &&
                _retryDue is { } due &&
                _clock.GetUtcNow() >= due)
            {
                return StartDueRetry() == LinkedContextRefreshRequest.Raise;
            }

            return _requested && _running is null;
        }
    }

    private LinkedContextRefreshRequest Enqueue(bool onRequest)
    {
        _requested = true;
        _requestedOnRequest |= onRequest;
        // While a pass runs, this only queues. Complete returns true afterwards so the caller
        // raises it.
        return _running is null ? LinkedContextRefreshRequest.Raise : LinkedContextRefreshRequest.Queued;
    }

    private void RequireRunning(LinkedContextRefreshRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        if (!ReferenceEquals(run, _running))
            throw new InvalidOperationException("This linked-context pass is not the running one.");
    }

    private bool Watching => _live && !_featureOff;

    /// <summary>Whether link status is compared at all: a session is live and the feature is on.</summary>
    public bool ComparesStatus { get { lock (_gate) return Watching; } }

    private void Settle(LinkedContextPassEnd end, LinkedContextRefreshRun run)
    {
        var facts = run.Facts;
        switch (end)
        {
            case LinkedContextPassEnd.FeatureOff:
                // The send was refused for good; the next session may try again.
                _featureOff = true;
                return;

            case LinkedContextPassEnd.Settled:
            case LinkedContextPassEnd.Persistent:
                // A pass that read no facts records nothing and leaves the retry schedule as it
                // was.
                if (facts is null) return;
                _lastSettled = facts;
                _retryDue = null;
                return;

            case LinkedContextPassEnd.Transient:
                if (facts is null) return;
                _lastSettled = facts;
                _retryOnRequest = run.OnRequest && !run.Exported;
                // The count rises only when a retry starts. The first transient end is due 1 min
                // later, then 5 and 15 min. After three retries have started, no further one is
                // scheduled.
                _retryDue = _retriesStarted < RetryDelays.Count
                    ? _clock.GetUtcNow() + RetryDelays[_retriesStarted]
                    : null;
                return;
        }
    }

    private bool OnRequestCoolingDown()
    {
        // A running on-request pass counts as cooling down.
        if (_running?.OnRequest == true) return true;
        // If the last on-request pass ended at t, on-request asks before t + 5 min are refused.
        return _onRequestEnded is { } ended && _clock.GetUtcNow() < ended + OnRequestCooldown;
    }

    private LinkedContextRefreshRequest? RequestDuringOwedRetry()
    {
        if (!_retryOnRequest || _retryDue is not { } due) return null;
        return _running is null && _clock.GetUtcNow() >= due
            ? StartDueRetry()
            : LinkedContextRefreshRequest.RecentlyRefreshed;
    }

    private LinkedContextRefreshRequest StartDueRetry()
    {
        _retryDue = null;
        // The retry is counted when it starts, so RetriesLeft already reflects it during that
        // pass.
        _retriesStarted++;
        return Enqueue(_retryOnRequest);
    }

    private void ForgetRetries()
    {
        _retriesStarted = 0;
        _retryDue = null;
        _retryOnRequest = false;
    }

    private readonly TimeProvider _clock;
    private readonly object _gate = new();

    private long _session;
    private bool _live;
    private bool _featureOff;
    private bool _requested;
    private bool _requestedOnRequest;
    private LinkedContextRefreshRun? _running;
    private IReadOnlyList<LinkInstanceFacts>? _lastSettled;
    private IReadOnlySet<long> _linkElementIds = new HashSet<long>();
    private int _retriesStarted;
    private DateTimeOffset? _retryDue;
    private bool _retryOnRequest;
    private DateTimeOffset? _onRequestEnded;
}

public enum LinkedContextRefreshRequest
{
    /// <summary>Post the export to the Revit thread.</summary>
    Raise,

    /// <summary>An export is running; it re-arms itself afterwards.</summary>
    Queued,

    /// <summary>Off, or the session is gone.</summary>
    Dropped,

    /// <summary>An on-request pass ran recently or a retry is still owed; nothing new is posted.</summary>
    RecentlyRefreshed,
}

/// <summary>One export pass: re-reads every link instance and writes tables.</summary>
public sealed class LinkedContextRefreshRun
{
    private bool _exported;
    private bool _stopped;

    internal LinkedContextRefreshRun(long session, bool onRequest)
    {
        Session = session;
        OnRequest = onRequest;
    }

    public bool OnRequest { get; }
    public CancellationToken Token => _cancellation.Token;

    internal IReadOnlyList<LinkInstanceFacts>? Facts { get; set; }
    internal long Session { get; }
    /// <summary>
    /// Written from the pass's own thread and read under the queue's lock.
    /// </summary>
    internal bool Exported => Volatile.Read(ref _exported);

    /// <summary>Marks that this pass got as far as exporting.</summary>
    internal void ExportRan() => Volatile.Write(ref _exported, true);

    internal bool Stopped => Volatile.Read(ref _stopped);

    private readonly CancellationTokenSource _cancellation = new();

    internal void Cancel() => _cancellation.Cancel();

    /// <summary>Marks the pass as stopped and cancels its token.</summary>
    internal void Stop()
    {
        Volatile.Write(ref _stopped, true);
        _cancellation.Cancel();
    }
}
