namespace RevitAddin.Core;

/// <summary>
/// Reconnect is the action shown as "Apply Changes".
/// </summary>
public enum OperationControlAction
{
    Pause,
    Resume,
    Stop,
    Reconnect,
}

/// <summary>
/// The two operation controls' state at the moment a state is shown. Carries both the
/// action each control offers and whether it is enabled.
/// </summary>
public readonly record struct OperationControlView(
    OperationControlAction Pause,
    bool PauseEnabled,
    OperationControlAction Stop,
    bool StopEnabled);

/// <summary>
/// Which control is live in which controller condition.
/// </summary>
public static class OperationControlAvailability
{
    public const string PauseText = "Pause";
    public const string ResumeText = "Resume";

    /// <remarks>
    /// Not "Cancel" and not "Disconnect": this control stops Revit updates only, and
    /// the chat continues.
    /// </remarks>
    public const string StopText = "Stop";
    public const string ReconnectText = "Apply Changes";

    /// <summary>
    /// Which control is live in which condition. Pause and Resume are one control, as
    /// are Stop and Apply Changes: each shows the entry that applies to the current state.
    /// </summary>
    /// <param name="needsAttention">
    /// The consumer raised an alarm. The update is busy, but the controls are not kept
    /// live by it.
    /// </param>
    public static OperationControlView For(AddinRunState state, bool busy, SyncHalt halt = SyncHalt.None, bool needsAttention = false)
    {
        var stopped = state == AddinRunState.Stopped;
        var stoppedOrPaused = stopped || state == AddinRunState.Paused;
        // A paused or stopped state keeps the controls live even when idle. A running state is
        // live only while busy with no alarm, so when idle or alarmed both controls disable.
        var live = (busy && !needsAttention) || stoppedOrPaused;
        // Stopped disables Pause, since only Apply Changes can restart. WireSchemaAlone disables
        // it too, while Stop or Apply Changes stays enabled.
        var pauseEnabled = live
            && !stopped
            && halt != SyncHalt.WireSchemaAlone;

        // The first control offers Resume only when Paused. The second offers Apply Changes only
        // when Stopped.
        return new OperationControlView(
            state == AddinRunState.Paused ? OperationControlAction.Resume : OperationControlAction.Pause,
            pauseEnabled,
            stopped ? OperationControlAction.Reconnect : OperationControlAction.Stop,
            live);
    }
}

/// <summary>The copy a confirmation sheet shows. Control presentation, never a queue event.</summary>
public readonly record struct OperationConfirmation(string Title, string Message);

/// <summary>
/// The copy for the operation controls: their labels, tooltips and confirmations.
/// </summary>
public static class OperationControlPrompts
{
    /// <summary>
    /// The label for an action. Pause and Resume share one control, and together with
    /// <see cref="OperationControlAvailability.ReconnectText"/> and
    /// <see cref="OperationControlAvailability.StopText"/> they make the four-word set.
    /// </summary>
    public static string Label(OperationControlAction action) => action switch
    {
        OperationControlAction.Pause => OperationControlAvailability.PauseText,
        OperationControlAction.Resume => OperationControlAvailability.ResumeText,
        OperationControlAction.Stop => OperationControlAvailability.StopText,
        OperationControlAction.Reconnect => OperationControlAvailability.ReconnectText,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "No label for this action."),
    };

    public static string Tooltip(OperationControlAction action) => action switch
    {
        OperationControlAction.Pause => "Pause Revit updates after the current change finishes.",
        OperationControlAction.Resume => "Resume Revit updates with the latest design.",
        OperationControlAction.Stop => "Stop Revit updates until you choose " + OperationControlAvailability.ReconnectText + "; the chat continues.",
        OperationControlAction.Reconnect => "Recheck Revit edits and apply the latest design.",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "No tooltip for this action."),
    };

    /// <summary>
    /// The confirmation Pause and Stop ask for before they act; Resume and Apply Changes
    /// need none.
    /// </summary>
    public static OperationConfirmation? Confirmation(OperationControlAction action) => action switch
    {
        OperationControlAction.Pause => new OperationConfirmation(
            "Pause Revit updates?",
            "Lanlafen AI finishes the change in progress, then pauses. Your model keeps everything applied so far." +
            "\n\nLater, you can resume model updates. The chat is not affected."),
        OperationControlAction.Stop => new OperationConfirmation(
            "Stop Revit updates?",
            "Lanlafen AI stops now and undoes the change in progress. Your model keeps everything applied so far, including your own unsaved edits." +
            "\n\nLater, you can apply the latest design. The chat is not affected."),
        // Resuming needs no reassurance-and-warning pair.
        OperationControlAction.Resume => null,
        // Nothing to undo: this restarts updates for the latest design.
        OperationControlAction.Reconnect => null,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "No confirmation rule for this action."),
    };
}

/// <summary>
/// One self-contained reading of the pane's operation state: the headline and phrase
/// the pane shows together, whether anything is moving, whether the update notice is
/// requested, and the controls.
/// </summary>
public readonly record struct OperationControlStatusView(
    string Headline,
    string Phrase,
    bool Working,
    bool Requested,
    OperationControlView Controls);

public static class OperationControlStatus
{
    /// <summary>
    /// The headline shown when the consumer has raised an alarm during an update.
    /// </summary>
    public const string NeedsAttentionHeadline = "Needs attention";

    /// <summary>
    /// What the pane says about the update in one place. Paused and Stopped keep
    /// their own headlines; a busy update with an attention shows
    /// <see cref="NeedsAttentionHeadline"/> and the attention as its phrase.
    /// </summary>
    public static OperationControlStatusView For(
        AddinRunState state,
        SyncHalt halt,
        bool updateInProgress,
        string attention,
        int pending,
        int drainTotal)
    {
        // Paused and Stopped suppress both the attention and the working indicator.
        var parked = state == AddinRunState.Paused || state == AddinRunState.Stopped;
        // A blank attention, or one raised outside an update, is ignored. That keeps the phrase
        // passed to Sentence non-empty, which it needs because it indexes the first character.
        var attended = updateInProgress && !parked && !string.IsNullOrWhiteSpace(attention);

        // Headline precedence is Stopped, then the attention, then WireSchemaAlone, then the
        // state's own busy headline. Passing the attended flag disables the controls while the
        // alarm shows.
        return new OperationControlStatusView(
            state == AddinRunState.Stopped ? "Stopped"
                : attended ? NeedsAttentionHeadline
                : halt == SyncHalt.WireSchemaAlone ? "Waiting for connection"
                : BusyHeadline.Bare(state),
            Sentence(attended
                ? attention
                : Phrase(state, halt, pending, drainTotal)),
            updateInProgress && !parked && !attended,
            UpdateNoticeVisibility.IsRequested(updateInProgress, state),
            OperationControlAvailability.For(state, updateInProgress, halt, attended));
    }

    /// <summary>
    /// Whether the pane shows its working indicator: an update is in progress and no
    /// alarm has been raised for it.
    /// </summary>
    public static bool ShowsWorking(bool updateInProgress, bool needsAttention) =>
        updateInProgress && !needsAttention;

    /// <summary>
    /// WireSchemaAlone replaces any state phrase. PauseOrHardStopAndWireSchema appends to it, so
    /// Paused gives "Waiting for Resume and connection compatibility". Other halts leave the phrase
    /// as is.
    /// </summary>
    private static string Phrase(AddinRunState state, SyncHalt halt, int pending, int drainTotal)
    {
        if (halt == SyncHalt.WireSchemaAlone)
        {
            return "Waiting for connection compatibility";
        }

        var doing = state switch
        {
            AddinRunState.Paused => "Waiting for Resume",
            AddinRunState.Stopped => "Waiting for Apply Changes",
            _ => BusyPhrase.For(pending, drainTotal),
        };

        if (halt != SyncHalt.PauseOrHardStopAndWireSchema)
        {
            return doing;
        }

        return doing + " and connection compatibility";
    }

    // The status line capitalises the first letter of the phrase.
    private static string Sentence(string phrase) =>
        $"{char.ToUpperInvariant(phrase[0])}{phrase[1..]}";
}
