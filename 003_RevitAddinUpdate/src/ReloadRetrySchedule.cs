namespace RevitAddin.Update;

/// <summary>
/// The retry's state machine, pure so its rules are checkable without Revit: one attempt in flight at a time, the
/// consent compared on every call, thirty seconds from the request, and a single shutdown latch.
/// </summary>
public sealed class ReloadRetrySchedule
{
    private readonly Func<TimeSpan> _clock;
    private string? _requestedSha;
    private TimeSpan _deadline;
    private TimeSpan _nextAttempt;
    private bool _queued;
    private bool _executing;
    private bool _shutdown;

    public ReloadRetrySchedule()
        : this(static () => TimeSpan.FromMilliseconds(Environment.TickCount64))
    {
    }

    public ReloadRetrySchedule(Func<TimeSpan> clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    /// <summary>Start a window for <paramref name="payloadSha"/>; false when shutting down, already open, or one of its own attempts is mid-execution.</summary>
    public bool Request(string payloadSha)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadSha);

        if (_shutdown || _requestedSha is not null || _executing)
        {
            return false;
        }

        _requestedSha = payloadSha;
        // The first attempt is queued at once and due now, so OnExecute can run it without waiting
        // for an idle pass. Requested at 10 s, the window gives RestartRequired from 40 s.
        _nextAttempt = _clock();
        _deadline = _nextAttempt + TimeSpan.FromSeconds(30);
        _queued = true;
        return true;
    }

    public ReloadRetryStep AfterRaise(ReloadRaiseAnswer answer)
    {
        if (_requestedSha is null)
        {
            return ReloadRetryStep.Stop;
        }

        // Any other answer ends the window and asks for a restart.
        if (answer is ReloadRaiseAnswer.Accepted or ReloadRaiseAnswer.Pending)
        {
            return ReloadRetryStep.Wait;
        }

        Cancel();
        return ReloadRetryStep.RestartRequired;
    }

    public ReloadRetryStep OnIdle(string? consentedSha)
    {
        var step = CheckConsent(consentedSha);
        if (step != ReloadRetryStep.Ready || _queued || _clock() < _nextAttempt)
        {
            // A ready window reports Wait when an attempt is already queued or the one-second gap
            // has not passed. Stop and RestartRequired pass through unchanged.
            return step == ReloadRetryStep.Ready ? ReloadRetryStep.Wait : step;
        }

        _queued = true;
        return ReloadRetryStep.Ready;
    }

    public ReloadRetryStep OnExecute(string? consentedSha)
    {
        var step = CheckConsent(consentedSha);
        if (step != ReloadRetryStep.Ready || !_queued)
        {
            return step == ReloadRetryStep.Ready ? ReloadRetryStep.Wait : step;
        }

        _queued = false;
        _executing = true;

        // The next attempt is queued no sooner than one second from now.
        _nextAttempt = _clock() + TimeSpan.FromSeconds(1);
        return ReloadRetryStep.Ready;
    }

    public void CompleteAttempt(bool finished)
    {
        // This is cleared even when the attempt did not finish, so the window stays open and
        // another attempt can be queued once the one-second gap passes.
        _executing = false;
        if (finished)
        {
            Cancel();
        }
    }

    public void Cancel()
    {
        // _executing is left alone, so an attempt in flight still ends through CompleteAttempt,
        // and Request stays refused until it does.
        _requestedSha = null;
        _queued = false;
    }

    /// <summary>Latched, so a later OnIdle or OnExecute sees no live window.</summary>
    public void OnShutdown()
    {
        _shutdown = true;
        Cancel();
    }

    private ReloadRetryStep CheckConsent(string? consentedSha)
    {
        if (_shutdown)
        {
            return ReloadRetryStep.Stop;
        }

        // Checked before the request sha, so a check made while an attempt is executing does not cancel its window.
        if (_executing)
        {
            return ReloadRetryStep.Wait;
        }

        // A null consent, or consent for another payload, ends the window. This is checked before
        // the deadline, so a changed consent past the deadline gives Stop rather than
        // RestartRequired.
        if (_requestedSha is null || !string.Equals(_requestedSha, consentedSha, StringComparison.Ordinal))
        {
            Cancel();
            return ReloadRetryStep.Stop;
        }

        if (_clock() >= _deadline)
        {
            Cancel();
            return ReloadRetryStep.RestartRequired;
        }

        return ReloadRetryStep.Ready;
    }
}
