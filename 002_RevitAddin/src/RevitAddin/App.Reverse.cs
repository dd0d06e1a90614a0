using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Loader;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The reverse path of the running payload: the listener that reads a person's edits back from
/// DocumentChanged and posts them, the state it shares with the forward apply (the coordinator,
/// the read baseline and its inbox, the forward pass echoes, the tracked-field reader), and the
/// background sender its batches go through. Built at Start, let go at Stop.
/// </summary>
public sealed partial class App
{
    /// <summary>
    /// How many captured element ids one reverse drain pass reads at most (adds, modifies and
    /// deletes together, foreign ones included); the rest waits for the next pass.
    /// </summary>
    internal const int MaxReverseIdsPerPass = 500;

    /// <summary>How many edits the background sender keeps queued before it drops best-effort ones.</summary>
    private const int SenderCapacity = 1000;

    /// <summary>
    /// Tells the pane that a person's edit landed on elements Lanlafen AI made (document, session
    /// id, the source names, at most 12); the pane sets it, and until then nothing is shown.
    /// </summary>
    internal static Action<Document, string, string[]>? ReportAffectedNativeEdit { get; set; }

    /// <summary>The session's forward apply coordinator, which the reverse listener consults; null while stopped.</summary>
    internal static ForwardApplyCoordinator? Coordinator { get; private set; }

    /// <summary>The element creator behind <see cref="Coordinator"/>; null while stopped.</summary>
    internal static RevitElementCreator? ElementCreator { get; private set; }

    /// <summary>What was last read back or written per element, shared by both directions; null while stopped.</summary>
    internal static ReverseReadBaseline? ReadBaseline { get; private set; }

    /// <summary>The sweeps asked of the read baseline and the add claims not held; null while stopped.</summary>
    internal static ReverseReadBaselineInbox? ReadBaselineInbox { get; private set; }

    /// <summary>The forward pass's own writes, so they are not read back as a person's; null while stopped.</summary>
    internal static ForwardPassEchoes? ForwardEchoes { get; private set; }

    /// <summary>Reads the tracked fields of bound elements; null while stopped.</summary>
    internal static RevitTrackedFieldReader? TrackedFieldReader { get; private set; }

    /// <summary>What the coordinator, the field reader and the applier could not apply; the applier posts it to the service.</summary>
    internal static ListInapplicableIntentSink? InapplicableIntents { get; private set; }

    /// <summary>
    /// The gap the applier, the listener and the family library sweep wait before their next pass
    /// (and a refused raise's retry), the ribbon's Pace choice's; null while stopped.
    /// </summary>
    internal static PacedPumpWaker? ContinuationWaker { get; private set; }

    /// <summary>The native relations (constraints) the session owns per document, shared by both directions; null while stopped.</summary>
    internal static ConstraintLedger? Constraints { get; private set; }

    /// <summary>The design's level identities, recorded at the write path and consulted on the edit event; null while stopped.</summary>
    internal static LevelIdentityLedger? LevelIdentities { get; private set; }

    private static EventHandler<DocumentChangedEventArgs>? _reverseSubscription;
    private static ExternalEvent? _reverseEvent;

    static partial void StartReverse(IPayloadHost host)
    {
        var log = Log.Logger;
        var findings = new ListInapplicableIntentSink();
        // The creators report into the session's findings; the family and opening creators record the
        // library substitutes the coordinator reads and, with the footing creator, the type picks the applier posts.
        var substitutes = new LibrarySubstitutes();
        var picks = new HostTypePicks();
        var openings = new RevitOpeningCreator(log, findings, substitutes, picks);
        var grids = new RevitGridCreator(log);
        var creator = new RevitElementCreator(new RevitWallCreator(log, findings), new RevitFloorCreator(log, findings), openings,
            new RevitCeilingCreator(log, findings), new RevitWallHostedCoveringCreator(log, findings), new RevitStairCreator(log, findings),
            new RevitRampCreator(log, findings), new RevitColumnCreator(log, findings), new RevitBeamCreator(log, findings),
            new RevitMemberCreator(log, findings), new RevitRailingCreator(log, findings), new RevitFamilyCreator(log, findings, substitutes, picks),
            new RevitFootingCreator(log, findings, picks), new RevitWindowWellCreator(log), new RevitElevatorCreator(log, findings),
            new RevitSlabOpeningCreator(log, findings), grids, new RevitCurtainWallCreator(log, findings), new RevitRoomSeparatorCreator(log),
            new RevitRoofCreator(log, findings), new RevitRoomCreator(log), new RevitToposolidCreator(log, findings), log, findings);
        // A grid and an opening are judged against the forward apply's last write to them.
        grids.LastWriteEvidenceOf = id => ForwardApplier?.JudgeAgainstLastWrite(id);
        grids.WriteDidNotLand = write => ForwardApplier?.WriteDidNotLand(write);
        openings.LastWriteEvidenceOf = id => ForwardApplier?.JudgeAgainstLastWrite(id) ?? LastWriteEvidence.NoLastWrite;
        var coordinator = new ForwardApplyCoordinator(creator, findings, log: message => log.Information("{Message}", message),
            inputPending: new RevitInputPending());
        var baseline = new ReverseReadBaseline();
        var levels = new LevelIdentityLedger();
        var reader = new RevitTrackedFieldReader(
            () => CurrentDocument, Ledger, log,
            lastWritten: coordinator.LastWrittenCommand,
            boundKind: coordinator.BoundKind,
            readBaseline: baseline,
            phaseSync: coordinator,
            findings: findings,
            levelIdentities: levels);
        ElementCreator = creator;
        Coordinator = coordinator;
        ReadBaseline = baseline;
        Constraints = new ConstraintLedger();
        LevelIdentities = levels;
        ReadBaselineInbox = new ReverseReadBaselineInbox(baseline, Ledger, levels);
        ForwardEchoes = new ForwardPassEchoes(baseline);
        TrackedFieldReader = reader;
        InapplicableIntents = findings;
        ContinuationWaker = new PacedPumpWaker(new RevitPumpWaker(), CurrentUpdatePaceProfile.ContinuationGap,
            ex => log.Warning(ex, "[pace] a paced continuation failed"));
        if (CurrentSender is null)
        {
            var sender = new BackgroundSender(SenderCapacity,
                message => log.Debug("{Message}", message), warn: message => log.Warning("{Message}", message),
                humanEditDelivered: baseline.HumanEditDelivered, humanEditDidNotLand: ticket => baseline.HumanEditDidNotLand(ticket),
                retainedEditsWaiting: count => RetainedEditsWaiting?.Invoke(count), humanDeliveryHeld: () => StoredProjectDeliveryHeld,
                humanChannelHalt: () => CurrentGuard?.Halt ?? SyncHalt.None,
                wireSchemaMismatched: () => CurrentGuard?.IsHeldForWireSchema == true);
            sender.UnsentHumanChanged = ReportUnsentHumanEditsToService;
            sender.Start();
            CurrentSender = sender;
        }
        var listener = new RevitReverseListener(
            () => CurrentReverseSession, reader, log, Ledger, coordinator, baseline,
            ReadBaselineInbox, ForwardEchoes, forwardApplyActive: () => ForwardApplier?.IsExecuting == true,
            continuationWaker: ContinuationWaker,
            constraintLedger: Constraints,
            levelIdentities: levels);
        _reverseEvent = ExternalEvent.Create(listener);
        listener.Bind(_reverseEvent);
        _reverseSubscription = listener.Subscribe(host.Events);
        CurrentReverseListener = listener;
        StartApply(substitutes, picks);
    }

    static partial void StopReverse(IPayloadHost host)
    {
        StopApply();
        if (CurrentReverseListener is { } listener)
        {
            // What a person changed and the drain has not posted yet goes out before the payload does.
            listener.DrainBeforeQuit();
            // The drain only queues its batch and Dispose cancels a send, so it is sent here; a halted channel keeps it.
            if (CurrentSender is { HumanChannelHalt: SyncHalt.None } sender) sender.FlushHuman(TimeSpan.FromSeconds(1));
            if (_reverseSubscription is { } handler) host.Events.DocumentChanged -= handler;
        }
        _reverseSubscription = null;
        _reverseEvent?.Dispose();
        _reverseEvent = null;
        CurrentReverseListener = null;
        CurrentSender?.Dispose();
        CurrentSender = null;
        ReportAffectedNativeEdit = null;
        TrackedFieldReader = null;
        InapplicableIntents = null;
        ContinuationWaker?.Dispose();
        ContinuationWaker = null;
        Constraints = null;
        LevelIdentities = null;
        ForwardEchoes = null;
        ReadBaselineInbox = null;
        ReadBaseline = null;
        Coordinator = null;
        ElementCreator = null;
    }
}
