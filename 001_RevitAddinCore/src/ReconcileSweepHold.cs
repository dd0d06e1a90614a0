namespace RevitAddin.Core;

/// <summary>
/// Exact worker action for the current human-edit hold.
/// </summary>
public readonly record struct ReconcileSweepHoldStep(
    ReconcileSweepHoldState State,
    bool NewEpisode,
    bool HeldForRootPostOnly = false)
{
    public bool Holds => State is not ReconcileSweepHoldState.None;

    /// <summary>
    /// A root-post-only hold has no healthy change stream to wake it when the
    /// revised host remains open. Newly captured or post-capture-undrained edits
    /// remain above and drive continuation themselves.
    /// </summary>
    public bool NeedsDrainContinuation => Holds && HeldForRootPostOnly;
}

/// <summary>
/// Single-worker memory for why a deliberately held sweep is in its current
/// state. ON and waiting for a quiet drain are different product facts, but both
/// deliberately defer the reopen reconcile.
/// </summary>
public sealed class ReconcileSweepHold
{
    ReconcileSweepHoldState _state;
    bool _waiting;

    /// <summary>
    /// Computes one worker decision after a settle/drain attempt.
    /// </summary>
    public ReconcileSweepHoldStep Next(
        bool humanChangesUndrained,
        bool capturedHumanEdits,
        bool channelWillSettle,
        bool rootPostInFlight = false)
    {
        // Either source of undrained human edits counts; a root post in flight holds by itself
        // even with no edits.
        bool undrained = humanChangesUndrained || capturedHumanEdits;
        bool held = undrained || rootPostInFlight;
        // A root post forces On even when the channel will not settle; only edits without a
        // settling channel wait for a drain.
        var state = !held
            ? ReconcileSweepHoldState.None
            : channelWillSettle || rootPostInFlight
                ? ReconcileSweepHoldState.On
                : ReconcileSweepHoldState.OnWaitingForDrain;
        // This is true only on a change of state, including the drop back to None. A first call
        // that holds nothing returns None, which equals the default, so it is not a new episode.
        bool newEpisode = state != _state;
        _state = state;
        // Any hold arms a later resume, and an unheld step disarms it.
        _waiting = held;

        return new(
            state,
            newEpisode,
            HeldForRootPostOnly: held && !undrained);
    }

    /// <summary>
    /// Reports whether the held sweep may now resume without losing captured
    /// human history. Edits that arrived during the detached settle still travel
    /// through the dedicated continuation lane; paint/settings/root facts drain
    /// before the resumed reconcile, so the adopted state it reads is current.
    /// </summary>
    public bool Resume(bool capturedHumanEdits, bool humanChangesUndrained)
    {
        // Blocking here leaves _waiting set, so the same held episode can still resume once the
        // edits drain.
        if (capturedHumanEdits || humanChangesUndrained)
        {
            return false;
        }

        // This returns true at most once per held episode; a second call returns false until Next
        // holds again.
        bool resume = _waiting;
        _waiting = false;
        return resume;
    }
}
