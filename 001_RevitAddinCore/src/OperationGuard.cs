namespace RevitAddin.Core;

/// <summary>
/// The session's operation guard: every apply and read pass runs under it. Pause holds the passes,
/// Stop holds them and cancels every running operation, Resume releases both. Until a connection's
/// grants arrive, or while the service's wire schema does not match, the guard is halted as well.
/// Work asked for while halted is deferred per channel (the latest action of a channel wins) and
/// run when the guard is no longer halted.
/// </summary>
public sealed class OperationGuard
{
    private readonly object _sync = new();
    private readonly TimeProvider _clock;
    private readonly Dictionary<string, Action> _deferred = new(StringComparer.Ordinal);
    private CancellationTokenSource _stop = new();
    private AddinRunState _state = AddinRunState.Running;
    private bool _awaitingGrants;
    private bool _heldForWireSchema;
    private bool _connectionLost;
    private (string Label, DateTimeOffset StartedAt, CancellationToken Token)? _current;
    private OperationRecord? _last;

    public OperationGuard(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    /// <summary>Raised after every state edge, outside the guard's lock.</summary>
    public event Action<OperationGuardTransition>? StateChanged;

    public AddinRunState State { get { lock (_sync) return _state; } }

    public bool IsPaused => State == AddinRunState.Paused;

    /// <summary>True from AwaitGrants (or a lost connection) until the next grants frame.</summary>
    public bool IsAwaitingGrants { get { lock (_sync) return _awaitingGrants; } }

    /// <summary>True while the last grants frame did not admit synchronization.</summary>
    public bool IsHeldForWireSchema { get { lock (_sync) return _heldForWireSchema; } }

    /// <summary>Why synchronization is halted: a Pause or Stop, the wire schema, both, or neither.</summary>
    public SyncHalt Halt
    {
        get
        {
            lock (_sync)
            {
                bool parked = _state != AddinRunState.Running;
                return (parked, _heldForWireSchema) switch
                {
                    (true, true) => SyncHalt.PauseOrHardStopAndWireSchema,
                    (true, false) => SyncHalt.PauseOrHardStop,
                    (false, true) => SyncHalt.WireSchemaAlone,
                    _ => SyncHalt.None,
                };
            }
        }
    }

    public bool IsHalted { get { lock (_sync) return HaltedLocked(); } }

    /// <summary>The last operation begun under the guard (ended or still running); null before any.</summary>
    public OperationRecord? LastOperation
    {
        get
        {
            lock (_sync)
            {
                return _current is { } running
                    ? new OperationRecord(running.Label, running.StartedAt, null, running.Token.IsCancellationRequested)
                    : _last;
            }
        }
    }

    public void Pause() => Move(AddinRunState.Paused, resume: false);

    /// <summary>Holds every pass and cancels the operations running under the guard.</summary>
    public void Stop()
    {
        CancellationTokenSource stopped;
        lock (_sync)
        {
            stopped = _stop;
            _stop = new CancellationTokenSource();
        }
        Move(AddinRunState.Stopped, resume: false);
        stopped.Cancel();
    }

    public void Resume() => Move(AddinRunState.Running, resume: true);

    /// <summary>A fresh connection owner: halted until its grants frame arrives.</summary>
    public void AwaitGrants()
    {
        lock (_sync) _awaitingGrants = true;
    }

    /// <summary>The stream failed: halted until a new connection's grants arrive, then a reconnect.</summary>
    public void ReportConnectionLost()
    {
        AddinRunState state;
        lock (_sync)
        {
            _awaitingGrants = true;
            _connectionLost = true;
            state = _state;
        }
        StateChanged?.Invoke(new OperationGuardTransition(state, IsResume: false, IsReconnect: false));
    }

    /// <summary>A grants frame arrived; it admits synchronization or holds it for the wire schema.</summary>
    public void ReceiveGrants(bool admitSynchronization)
    {
        bool reconnect;
        AddinRunState state;
        lock (_sync)
        {
            _awaitingGrants = false;
            _heldForWireSchema = !admitSynchronization;
            reconnect = _connectionLost;
            _connectionLost = false;
            state = _state;
        }
        if (reconnect) StateChanged?.Invoke(new OperationGuardTransition(state, IsResume: false, IsReconnect: true));
        RunDeferred();
    }

    /// <summary>Runs the action now, or, while halted, keeps it as the channel's deferred action.</summary>
    public void RunOrDefer(string channel, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_sync)
        {
            if (HaltedLocked())
            {
                _deferred[channel] = action;
                return;
            }
        }
        action();
    }

    /// <summary>Starts an operation; its token is canceled by Stop.</summary>
    public CancellationToken BeginOperation(string channel)
    {
        lock (_sync)
        {
            CancellationToken token = _stop.Token;
            _current = (channel, _clock.GetUtcNow(), token);
            return token;
        }
    }

    public void EndOperation()
    {
        lock (_sync)
        {
            if (_current is not { } running) return;
            _last = new OperationRecord(running.Label, running.StartedAt, _clock.GetUtcNow(), running.Token.IsCancellationRequested);
            _current = null;
        }
    }

    /// <summary>A source canceled by Stop or after <paramref name="timeout"/>; the caller disposes it.</summary>
    public CancellationTokenSource LinkedTimeout(TimeSpan timeout)
    {
        CancellationTokenSource linked;
        lock (_sync) linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        if (timeout != Timeout.InfiniteTimeSpan) linked.CancelAfter(timeout);
        return linked;
    }

    private bool HaltedLocked() => _state != AddinRunState.Running || _heldForWireSchema || _awaitingGrants;

    private void Move(AddinRunState next, bool resume)
    {
        lock (_sync)
        {
            if (_state == next) return;
            _state = next;
        }
        StateChanged?.Invoke(new OperationGuardTransition(next, resume, IsReconnect: false));
        RunDeferred();
    }

    private void RunDeferred()
    {
        List<Action> ready;
        lock (_sync)
        {
            if (HaltedLocked() || _deferred.Count == 0) return;
            ready = [.. _deferred.Values];
            _deferred.Clear();
        }
        foreach (Action action in ready) action();
    }
}
