/*
 * Runs the forward apply of a design model into the active Revit document, one bounded pass per
 * raise of the bound external event on the API thread. Execute binds the pass document and
 * reconciles existing elements to design entities through a sliced GUID-index sweep and
 * saved-checkpoint recovery. It then clears dependency, sweep and deferred-read holds and writes
 * inside one transaction group: project information, levels, grids, views, the element batch and
 * the tail phases, followed by acceptance records and a checkpoint before the commit. Sweep
 * cursors, carried snapshots and budgets persist across passes, and each pass that leaves work
 * re-raises the next.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Serilog;
using Serilog.Events;

namespace RevitAddin;

/// <summary>
/// ExternalEvent.Execute entry. Runs on Revit UI thread.
/// </summary>
public sealed class RevitForwardApplier : IExternalEventHandler
{
    /// <summary>Whether an Execute pass is currently running.</summary>
    public bool IsExecuting { get; private set; }

    /// <summary>
    /// Times a whole drain of passes. PassStarted reports whether this pass opens a new drain.
    /// PassEnded receives the applied count and whether another pass was requested, and returns the
    /// summary that LogDrainSummary prints, or null, in which case nothing is logged.
    /// </summary>
    private readonly ApplyDrainTiming _drainTiming = new(new SystemClock());
    /// <summary>
    /// Created on first use in ProvisionViewsIfNeeded and then kept, so the same plan provisioner
    /// serves every later pass of this applier.
    /// </summary>
    private RevitAutomaticPlanProvisioner? _automaticPlans;
    /// <summary>
    /// Holds a document key's reconciliation snapshot between passes. It is stored when
    /// ReconcileExistingIfNeeded finishes, and ReconcileTheDocument reuses it so the reconcile is
    /// not repeated. It is forgotten once a write pass completes the reconcile or the reconcile is
    /// invalidated.
    /// </summary>
    private readonly ReconcileCarry _reconcileCarry = new();
    /// <summary>
    /// Records each pass's exit. Record returns a line to log, or null, which EndPassBookkeeping
    /// then skips.
    /// </summary>
    private readonly PassExitStreak _passExits = new();
    /// <summary>
    /// One uid refresh per document key, kept across passes so that a refresh cut short by
    /// cancellation or the deadline continues with the same object on the next pass.
    /// </summary>
    private readonly Dictionary<string, ElementUidRefresh> _uidRefreshes = new(StringComparer.Ordinal);
    /// <summary>
    /// Per document key, the snapshot whose uid refresh finished with no refusal.
    /// RefreshElementUids compares it by reference, so a new snapshot object runs the refresh again
    /// even when its content is equal.
    /// </summary>
    private readonly Dictionary<string, ModelSnapshot> _uidsCheckedSnapshot = new(StringComparer.Ordinal);
    /// <summary>
    /// Budget of Update Levels attempts per work key. ShouldAttempt gates a try, RecordOutcome
    /// reports when a key parks after rollbacks, and NoteDrainSettled can revive a parked key once
    /// the drain has settled.
    /// </summary>
    private readonly LevelUpdateBudget _levelUpdateBudget = new();
    /// <summary>
    /// Starts true, and InvalidateReconcile sets it true again, so the first outcome that is not
    /// rolled back sends a clean Update Levels report even when no park was raised in this session.
    /// </summary>
    private bool _levelParkFindingOutstanding = true;

    /// <summary>
    /// Operation name passed to the guard's BeginOperation and RunOrDefer, so halting and deferral
    /// act on this applier's channel.
    /// </summary>
    private const string Channel = "forward-apply";
    /// <summary>
    /// Names for the write, reconcile and end marks in the pass phase timings.
    /// </summary>
    private const string WritePhase = "write";
    private const string ReconcilePhase = "reconcile";
    private const string EndPhase = "end";

    /// <summary>
    /// The coordinator, creator, ledger and logger are required; the constructor throws
    /// ArgumentNullException when any of them is null.
    /// </summary>
    private readonly ForwardApplyCoordinator _coordinator;
    private readonly RevitElementCreator _creator;
    private readonly BindingLedger _ledger;
    private readonly Serilog.ILogger _log;
    /// <summary>
    /// Native writes this pass accepted, plus phase writes. It is set only when the apply group
    /// commits and is otherwise zero. It feeds the drain summary and the batch fixed-cost sample.
    /// </summary>
    private int _passApplied;
    /// <summary>
    /// Set by RequestNextPass and cleared at each pass start. It tells drain timing and
    /// SettleUpdateAfterPass whether this pass asked for a follow-up.
    /// </summary>
    private bool _passRequestedNext;
    /// <summary>How the current Execute pass ended (Execute runs once per design push).</summary>
    private PassExit _passExit;
    /// <summary>Why the last pass held the reconcile back (the next queue's hold reason).</summary>
    private string? _reconcileWait;
    /// <summary>
    /// Built in the constructor with this class's ownership function; it keeps group claims and
    /// stamp state that InvalidateReconcile and the rollback restorer act on.
    /// </summary>
    private readonly RevitModelGroupApplier _modelGroupApplier;
    /// <summary>
    /// Optional sink for inapplicable-intent findings. Every report goes through a null check, so
    /// without a sink findings are simply not collected or sent.
    /// </summary>
    private readonly ListInapplicableIntentSink? _inapplicableIntents;
    /// <summary>
    /// Optional collector of host type picks; PostHostTypePicks does nothing when it is null.
    /// </summary>
    private readonly HostTypePicks? _hostTypePicks;
    /// <summary>
    /// Invoked at each use rather than once, so a session attached after construction is picked up
    /// by later passes.
    /// </summary>
    private readonly Func<ReverseSession?>? _sessionAccessor;
    private readonly RevitLevelProvisioner _levelProvisioner;
    /// <summary>
    /// Level identities shared with the level provisioner; reset on every reconcile invalidation
    /// and read when level stamps are loaded for a newly reconciled document.
    /// </summary>
    private readonly LevelIdentityLedger _levelIdentities;
    /// <summary>The work key of the last level update attempt.</summary>
    private string? _lastLevelWorkKey;
    /// <summary>
    /// The document and the level span already applied to its owned grids.
    /// Null until the first reconcile observes the document; each in-session
    /// change of the span then earns one sweep. Without the stored extent every
    /// reconcile re-applied the same span on its own.
    /// </summary>
    private SweptLevelSpan? _lastGridSweep;
    /// <summary>
    /// The constraint creator exists only when a constraint ledger was supplied.
    /// ReconcileConstraints needs both, plus a ledger that has a document.
    /// </summary>
    private readonly ConstraintLedger? _constraintLedger;
    private readonly RevitConstraintCreator? _constraintCreator;
    /// <summary>
    /// Held-out receipt count from the previous model group stamp, so the warning about unread
    /// receipts is logged only when that count changes.
    /// </summary>
    private int _receiptsHeldOutLastPass;
    /// <summary>
    /// When present, RequestNextPass hands the raise to this waker instead of raising at once, and
    /// RaisePass uses it for one retry after Revit refuses a raise.
    /// </summary>
    private readonly IPumpWaker? _continuationWaker;
    private readonly IClock _clock;
    /// <summary>
    /// When the active view was last refreshed, or null before the first refresh. ViewRefreshPolicy
    /// measures the interval since this moment and compares it with App.MinViewRefreshInterval.
    /// </summary>
    private TimeSpan? _lastViewRefresh;
    /// <summary>
    /// The event this handler answers. Until Bind sets it, Raise is never called, the raise result
    /// is null and RaisePass returns without logging.
    /// </summary>
    private ExternalEvent? _event;
    /// <summary>
    /// Retry flag used through Interlocked: 1 means the pending raise is the single retry after a
    /// refusal. Every RaisePass clears it, so at most one retry follows each refusal.
    /// </summary>
    private int _raiseRetryArmed;
    /// <summary>
    /// The document already reconciled in this session. While it differs from the pass document,
    /// ReconcileExistingIfNeeded runs before any write.
    /// </summary>
    private Document? _reconciledFor;
    /// <summary>
    /// The document whose level stamps are already reinstalled. Null until
    /// the first reconcile observes a document; see the call site.
    /// </summary>
    private Document? _levelStampsLoadedFor;
    /// <summary>
    /// The document whose GUID-index sweep is in progress. When a pass meets a different document,
    /// the sweep state is reset for it.
    /// </summary>
    private Document? _guidIndexDocument;
    /// <summary>
    /// Passes in a row without GUID-cursor progress before the sweep stops counting as in progress
    /// and so stops keeping passes coming.
    /// </summary>
    private const int GuidSweepStallPassLimit = 3;
    /// <summary>
    /// Whether the candidate list includes unstamped elements. During a sweep it only turns on,
    /// because it is ORed with each snapshot's wish, and it goes false again only in
    /// ResetGuidIndexSweep.
    /// </summary>
    private bool _guidIndexIncludesUnstamped;
    private readonly SweepCursor _guidIndexCursor = new();
    /// <summary>
    /// GUID to element id for every element indexed so far, filled by
    /// RevitDuplicateIfcGuid.AddUnique together with the ambiguous-GUID set.
    /// </summary>
    private readonly Dictionary<string, long> _guidIndexInProgress = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ambiguousGuidsInProgress = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids whose GUID came from a source other than the element parameter and that carry no
    /// identity stamp. ReconcileExistingIfNeeded adds them to the ambiguous ids it seeds with.
    /// </summary>
    private readonly HashSet<long> _unstampedGuidElementIdsInProgress = new();
    /// <summary>
    /// Element id to Revit UniqueId for each element the index accepted; passed on to binding
    /// restore and to seeding.
    /// </summary>
    private readonly Dictionary<long, string> _guidIndexUniqueIdsInProgress = new();
    /// <summary>
    /// Sorted candidate ids that the sweep walks by position; null until first built and after each
    /// reset.
    /// </summary>
    private List<long>? _guidIndexCandidateIds;
    /// <summary>
    /// Whether the cached candidate list came from a full scan; null until built. A pass with no
    /// snapshot reuses this choice instead of recomputing it.
    /// </summary>
    private bool? _guidIndexFullScanCached;
    private readonly SweepStallGuard _guidSweepStallGuard = new(GuidSweepStallPassLimit);
    /// <summary>
    /// The owned set version the last complete pass covered, or null when the
    /// sweep has not covered this document yet.
    /// </summary>
    private long? _pinsCoveredForOwnedSetVersion;
    /// <summary>
    /// Position of the pin sweep over the sorted owned ids. A position above zero means a lap is
    /// part-way and continues next pass.
    /// </summary>
    private readonly SweepCursor _pinReconcileCursor = new();
    /// <summary>
    /// The intent the current pin lap is walking against. The outstanding
    /// check compares every pass's intent to it, so a re-saved design that
    /// keeps every mark finishes the walk already in hand.
    /// </summary>
    private DesiredPins? _pinLapPins;
    // Keyed by the snapshot's identity, not its base_hash.
    private ModelSnapshot? _phaseListSnapshot;
    /// <summary>
    /// Set when the document's phase list did not match the snapshot's. After a committed group it
    /// asks the reverse listener for a Project Information read-back and is then cleared.
    /// </summary>
    private bool _phaseListReadBack;
    /// <summary>
    /// Phase findings already reported. They are handed back to RevitPhaseWrites each pass and
    /// replaced by what it reports.
    /// </summary>
    private IReadOnlySet<string> _phaseFindings = new HashSet<string>(StringComparer.Ordinal);
    private const int PinSweepStallPassLimit = 3;
    /// <summary>
    /// The same stall rule applied to the pin sweep, but counted only on passes in which nothing
    /// was applied.
    /// </summary>
    private readonly SweepStallGuard _pinSweepStallGuard = new(PinSweepStallPassLimit);
    /// <summary>
    /// State of the gate that holds forward writes until the reverse drain has read the document.
    /// Next advances it each pass, and Resume decides when a held pass may run again.
    /// </summary>
    private readonly ReconcileSweepHold _sweepHold = new();
    /// <summary>
    /// Element ids whose phase writes want a read-back. They are requested from the reverse
    /// listener after a committed group and then cleared.
    /// </summary>
    private readonly HashSet<long> _phaseReadBacks = new();
    /// <summary>Phases Revit accepted this pass (they count as model changes).</summary>
    private int _passPhaseWrites;
    /// <summary>
    /// Created on first use through the Progress property.
    /// </summary>
    private RevitApplyProgressChannel? _progress;
    private readonly RevitAppliedBaselineWriter _appliedBaselineWriter;
    private readonly ReverseReadBaseline _readBaseline;
    private readonly ReverseReadBaselineInbox _readBaselineInbox;
    private readonly ForwardPassEchoes _forwardEchoes;
    private readonly RevitTrackedFieldReader _trackedFieldReader;
    private ReverseReconcileRequests? _reverseReconcileRequests;
    /// <summary>
    /// The pass document and its key. TryBindPassDocument clears them first and sets them only
    /// after the write-hold checks pass. JudgeAgainstLastWrite and the failure handlers read them,
    /// including after the pass has ended.
    /// </summary>
    private Document? _passDocument;
    private string? _passDocumentKey;

    /// <summary>
    /// Present only on passes with verbose opening outcomes; every trace helper below does nothing
    /// when it is null.
    /// </summary>
    private EndTrace? _endTrace;
    /// <summary>
    /// Set by BindProjectConnectionRetry; when it is null, HoldForProjectConnection shows the
    /// pending notice instead.
    /// </summary>
    private Func<Document, NativeOperationHoldNotice?>? _requestProjectConnection;

    /// <summary>
    /// Elements per GUID-index slice. AdvanceIfcGuidIndex checks cancellation and the deadline only
    /// between slices, so a slice of 200, once begun, always runs to its end.
    /// </summary>
    private const int IfcGuidIndexSliceSize = 200;
    /// <summary>
    /// Owned ids per pin slice. It is also the interval at which ReconcileUnpinsBeforeGeometry
    /// checks cancellation and the deadline.
    /// </summary>
    private const int PinReconcileSliceSize = 500;

    /// <summary>
    /// Reserves handed to PassDeadline.Earlier for the stamp writes, the pin sweep and the
    /// constraint reconcile in the tail of a pass.
    /// </summary>
    private static readonly TimeSpan StampWriteTailReserve = TimeSpan.FromMilliseconds(20);
    private static readonly TimeSpan PinReconcileTailReserve = TimeSpan.FromMilliseconds(30);
    private static readonly TimeSpan ConstraintReconcileTailReserve = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// Created on first use through the CheckpointContinuation property.
    /// </summary>
    private RevitCheckpointContinuation? _checkpointContinuation;
    /// <summary>
    /// Per-pass phase timings accumulated across the drain; LogDrainSummary prints them when the
    /// drain ends.
    /// </summary>
    private readonly DrainPhaseTotals _drainPhases = new();

    /// <summary>
    /// Created on first use through the Phases property, with this applier's clock.
    /// </summary>
    private PassPhaseTimes? _phaseTimes;

    /// <summary>
    /// Refreshed from App at every Execute. Its Unverified flag changes whether a full checkpoint
    /// read is owed, how the batch cost is sampled and how readings are taken before the first
    /// write.
    /// </summary>
    private UpdatePaceProfile _passPace = UpdatePaceProfile.For(UpdatePace.Relaxed);
    /// <summary>
    /// Fixed-cost estimate of an accepted batch, scoped per document key; ObserveBatchFixedCost
    /// samples it and the proposal batch reads it.
    /// </summary>
    private readonly AcceptedBatchCost _batchFixedCost = new();
    /// <summary>
    /// Created on the first batch apply and reused by later passes.
    /// </summary>
    private RevitProposalBatch? _proposalBatch;

    /// <summary>Preparation before the native create/update work: checks, readings and stamps.</summary>
    private TimeSpan _passPreparationBeforeWriting;

    /// <summary>
    /// The elements whose Revit read-back changed before this pass wrote its own.
    /// </summary>
    private IReadOnlySet<long>? _changedBeforeThePass;

    /// <summary>
    /// Elements added since the checkpoint, read before this pass writes anything. Together with
    /// _changedBeforeThePass it shapes the touched set that checkpoint capture receives.
    /// </summary>
    private IReadOnlySet<long>? _addedBeforeThePass;

    /// <summary>Whether this pass cut the first accepted checkpoint (an update's first pass).</summary>
    private bool _checkpointAcceptedThisPass;

    /// <summary>Answers host requests that waited for the API thread, at the start of each pass.</summary>
    public Action<UIApplication>? AnswerWaitingHostRequests { get; set; }

    /// <summary>
    /// Optional collaborators may be omitted: without a constraint ledger no constraint creator is
    /// built, without a clock the system clock is used, and without level identities a fresh ledger
    /// is created.
    /// </summary>
    public RevitForwardApplier(
        ForwardApplyCoordinator coordinator,
        RevitElementCreator creator,
        BindingLedger ledger,
        Serilog.ILogger log,
        ReverseReadBaseline readBaseline,
        ReverseReadBaselineInbox readBaselineInbox,
        ForwardPassEchoes forwardEchoes,
        RevitTrackedFieldReader trackedFieldReader,
        ListInapplicableIntentSink? inapplicableIntents = null,
        Func<ReverseSession?>? sessionAccessor = null,
        ConstraintLedger? constraintLedger = null,
        IPumpWaker? continuationWaker = null,
        IClock? clock = null,
        ModelGroupStampMemo<Document>? modelGroupStampMemo = null,
        LevelIdentityLedger? levelIdentities = null,
        HostTypePicks? hostTypePicks = null)
    {
        _hostTypePicks = hostTypePicks;
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _creator = creator ?? throw new ArgumentNullException(nameof(creator));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _readBaseline = readBaseline ?? throw new ArgumentNullException(nameof(readBaseline));
        // The writer reads the creator's Preservation and owned set through lambdas, so it sees
        // their values at each call rather than at construction.
        _appliedBaselineWriter = new RevitAppliedBaselineWriter(
            _readBaseline,
            _log,
            () => _creator.Preservation,
            () => _creator.OwnedInActiveDocument());
        _readBaselineInbox = readBaselineInbox ?? throw new ArgumentNullException(nameof(readBaselineInbox));
        _forwardEchoes = forwardEchoes ?? throw new ArgumentNullException(nameof(forwardEchoes));
        _trackedFieldReader = trackedFieldReader ?? throw new ArgumentNullException(nameof(trackedFieldReader));
        // NativeMetadataOwnership is passed as a method group, so ownership is worked out per
        // document each time the applier asks for it.
        _modelGroupApplier = new RevitModelGroupApplier(
            _ledger, _log, modelGroupStampMemo, null, _creator, NativeMetadataOwnership, inapplicableIntents);
        _inapplicableIntents = inapplicableIntents;
        _sessionAccessor = sessionAccessor;
        _levelIdentities = levelIdentities ?? new LevelIdentityLedger();
        _levelProvisioner = new RevitLevelProvisioner(log, _levelIdentities, () => _creator.Preservation);
        _constraintLedger = constraintLedger;
        _constraintCreator = constraintLedger is null
            ? null
            : new RevitConstraintCreator(log, creator, inapplicableIntents);
        _continuationWaker = continuationWaker;
        _clock = clock ?? new SystemClock();
    }

    /// <summary>
    /// Must run before the first raise; until then RaisePass does nothing.
    /// </summary>
    public void Bind(ExternalEvent externalEvent)
    {
        _event = externalEvent;
    }

    /// <summary>
    /// Raises the external event and handles a refusal. An accepted raise returns at once. On
    /// Denied or TimedOut with a waker and no armed retry, it arms the flag and asks the waker to
    /// raise again. When that retry is refused too, the flag it read was 1, so it logs that pending
    /// work waits for the next model change. Example: Denied arms the retry; the retry's TimedOut
    /// gives up.
    /// </summary>
    private void RaisePass(string caller)
    {
        ExternalEventRequest? raised = _event?.Raise();
        // Clears the flag on every raise, so an accepted retry also disarms it.
        bool wasRetry = Interlocked.Exchange(ref _raiseRetryArmed, 0) == 1;
        if (raised is not (ExternalEventRequest.Denied or ExternalEventRequest.TimedOut))
            return;
        if (_continuationWaker is null || wasRetry)
        {
            _log.Warning(
                "[apply] Revit refused the forward-apply raise from {Caller} ({Raised}, retry={WasRetry}); pending work waits for the next model change",
                caller, raised, wasRetry);
            return;
        }
        _log.Warning(
            "[apply] Revit refused the forward-apply raise from {Caller} ({Raised}); retrying after the continuation gap",
            caller, raised);
        Interlocked.Exchange(ref _raiseRetryArmed, 1);
        _continuationWaker.Wake(RaiseContinuation);
    }

    /// <summary>
    /// Wires the coordinator's reverse-reconcile, unlanded-write, update-begin and last-write
    /// callbacks to this applier. WriteDidNotLand throws until this has run.
    /// </summary>
    public void BindReverseReconcile(Action requestImmediately)
    {
        ArgumentNullException.ThrowIfNull(requestImmediately);
        _reverseReconcileRequests = new ReverseReconcileRequests(requestImmediately, _forwardEchoes.WriteDidNotLand);
        _coordinator.RequestReverseReconcile = _reverseReconcileRequests.Request;
        _coordinator.WriteDidNotLand = _reverseReconcileRequests.WriteDidNotLand;
        _coordinator.UpdateBegins = _forwardEchoes.WriteBegins;
        _coordinator.LastWriteEvidenceOf = JudgeAgainstLastWrite;
    }

    public void WriteDidNotLand(UnlandedWrite write)
    {
        (_reverseReconcileRequests ?? throw new InvalidOperationException("The reverse reconcile is not wired."))
            .WriteDidNotLand(write);
    }

    /// <summary>
    /// Returns NoLastWrite unless a pass document and key are bound and the ledger maps the element
    /// to the same source name as key. Example: element 42 bound to wall-a and asked about under
    /// wall-b gives NoLastWrite; asked about under wall-a, the baseline judges it against the
    /// element's server key.
    /// </summary>
    public LastWriteEvidence JudgeAgainstLastWrite(string key, long elementId)
    {
        if (_passDocument is not Document document
            || _passDocumentKey is not string documentKey
            || _ledger.IdentityForElement(elementId) is not { } identity
            || identity.SourceName != key)
        {
            return LastWriteEvidence.NoLastWrite;
        }
        return RevitReverseReadBaselines.JudgeAgainstLastWrite(
            document, _readBaseline, documentKey, _trackedFieldReader, identity.ServerKey,
            elementId, _log, _coordinator, identity);
    }

    /// <summary>
    /// Looks up the element's bound source name first, so the name check in the other overload
    /// always matches for a bound element.
    /// </summary>
    public LastWriteEvidence JudgeAgainstLastWrite(long elementId)
    {
        ElementBindingIdentity? identity = _ledger.IdentityForElement(elementId);
        return identity is null
            ? LastWriteEvidence.NoLastWrite
            : JudgeAgainstLastWrite(identity.SourceName, elementId);
    }

    /// <summary>
    /// Clears the coordinator and the ledger, then invalidates the reconcile without keeping model
    /// group claims.
    /// </summary>
    public void ResetModelState()
    {
        _coordinator.Reset();
        _ledger.Reset();
        InvalidateReconcile();
    }

    /// <summary>
    /// Called after a rollback. It drops reconcile state while keeping model group claims, discards
    /// the creator's pending effects, and restarts the echo record with no document.
    /// </summary>
    private void ForgetRolledBackEvidence()
    {
        InvalidateReconcile(true);
        _creator.DiscardPendingEffects();
        _forwardEchoes.BeginPass(null);
    }

    /// <summary>
    /// Errors from the display callbacks are logged and swallowed, so a failing display cannot
    /// change the outcome of the pass that reports the hold.
    /// </summary>
    private void ReportHold(Document document, NativeOperationHoldNotice? notice)
    {
        try
        {
            App.ReportNativeOperationHold?.Invoke(document, notice);
            App.RequestPaneWriteAuthority?.Invoke(document);
        }
        catch (Exception exception)
        {
            _log.Error(exception, "Could not display the native operation hold");
        }
    }

    public void InvalidateReconcile()
    {
        InvalidateReconcile(false);
    }

    /// <summary>
    /// Returns every per-document reconcile, sweep, level and grid record to its first-pass state,
    /// so the next pass reconciles the document as if newly opened. The flag decides whether the
    /// model group applier keeps its claims.
    /// </summary>
    private void InvalidateReconcile(bool preserveGroupClaims)
    {
        _reconciledFor = null;
        _reconcileCarry.Forget();
        _uidRefreshes.Clear();
        _uidsCheckedSnapshot.Clear();
        _pinReconcileCursor.Reset();
        _pinsCoveredForOwnedSetVersion = null;
        _pinLapPins = null;
        // Recorded as a pass with no sweep in progress, which restarts the pin stall count.
        _pinSweepStallGuard.RecordPass(false, false);
        _modelGroupApplier.Invalidate(preserveGroupClaims);
        App.LatestModelGroups = ModelGroupReceipts.None;
        _guidIndexDocument = null;
        ResetGuidIndexSweep();
        RevitCreatorSupport.Warnings.Clear();
        RevitCreatorSupport.OpeningOutcomes.Clear();
        _levelUpdateBudget.Reset();
        _levelProvisioner.ForgetStandingCollisions();
        _lastGridSweep = null;
        _levelProvisioner.ForgetSaidHolds();
        _levelIdentities.Reset();
        _lastLevelWorkKey = null;
        _levelParkFindingOutstanding = true;
    }

    /// <summary>
    /// Takes the refusal counters, observes the snapshot, and logs each refusal that Observe added.
    /// It then raises a pass when there is new work or when the design being written still owes its
    /// completion pass.
    /// </summary>
    public void OnModelChanged(ModelSnapshot model)
    {
        int staleBefore = _coordinator.StaleSnapshotsRefused;
        int foreignBefore = _coordinator.ForeignSnapshotsRefused;
        int disconnectedBefore = _coordinator.DisconnectedSnapshotsRefused;
        // The design being written before this observation, kept so that an arriving design can be
        // told apart from the one in flight.
        ModelSnapshot? writing = _coordinator.LatestSnapshot;
        bool hasWork = _coordinator.Observe(model);
        if (_coordinator.StaleSnapshotsRefused > staleBefore)
        {
            _log.Warning(
                "[apply] REFUSED project {Project}'s model at dsl_revision={Revision} — at or below the quarantined {Quarantined} taken when the session's document was replaced by '{Reason}' (base_hash={Hash}, {Count} entities, awaitingFreshModel={Awaiting}). That revision is the model the PREVIOUS document was filled from; only a revision above the mark is this document's",
                model.ProjectId ?? "(unnamed)",
                model.DslRevision,
                _coordinator.QuarantinedSourceRevision,
                _coordinator.FreshDocumentReason ?? "(unknown)",
                model.BaseHash,
                model.Entities.Count,
                _coordinator.AwaitingFreshModel);
        }
        if (_coordinator.ForeignSnapshotsRefused > foreignBefore)
        {
            _log.Warning(
                "[apply] REFUSED a snapshot from a FOREIGN project (snapshot project={SnapshotProject}, active document project={DocumentProject}, {Count} entities) — applying it would put one building's model into another building's document",
                model.ProjectId,
                _coordinator.ActiveProjectId,
                model.Entities.Count);
        }
        if (_coordinator.DisconnectedSnapshotsRefused > disconnectedBefore)
            WarnOnceOfDisconnectedDocument(_coordinator.ActiveDocumentKey);

        ModelSnapshot? waiting = _coordinator.DesignWaitingForPass;
        // Logs only when a design waits and the arriving one differs from the one being written; a
        // repeat of the in-flight design stays quiet.
        if (waiting is not null && model.BaseHash != writing?.BaseHash)
        {
            _log.Information(
                "[apply] design base_hash={Hash} ({Count} entities) arrived while the pass writing base_hash={Writing} is open; base_hash={Waiting} waits for its commit",
                model.BaseHash,
                model.Entities.Count,
                writing?.BaseHash,
                waiting.BaseHash);
        }
        _log.Verbose("[apply] OnModelChanged: observe hasWork={HasWork}", hasWork);
        if (hasWork)
            _coordinator.BeginUpdate(model);
        // A pass can be owed even without new work, because the design in flight may still need
        // its update completion pass.
        bool completionOwed = writing is not null && _coordinator.NeedsUpdateCompletionPass(writing);
        if (hasWork || completionOwed)
        {
            RaisePass("OnModelChanged");
            App.WakeRevitMessageLoop();
        }
    }

    /// <summary>
    /// EndNativePass returns a design that arrived while the pass ran. Observing it after the pass
    /// lets it begin its own update and raise its own pass.
    /// </summary>
    private void ObserveTheDesignThatWaited()
    {
        ModelSnapshot? waiting = _coordinator.EndNativePass();
        if (waiting is not null)
            OnModelChanged(waiting);
    }

    /// <summary>
    /// Raises only when the coordinator actually had creates suspended for input that it now
    /// re-attempts.
    /// </summary>
    public void RequestReattempt()
    {
        if (_coordinator.ReattemptSuspendedForInput())
        {
            _log.Information("[apply] family library changed → re-attempting suspended creates");
            RaisePass("RequestReattempt");
            App.WakeRevitMessageLoop();
        }
    }

    /// <summary>
    /// Resolves the current document's key, then asks the sweep hold whether to resume, given
    /// captured human edits and any undrained reads or in-flight root post. Only a yes requests a
    /// pass.
    /// </summary>
    public void ResumeAfterSweepHold()
    {
        Document? current = App.CurrentDocument;
        string? documentKey = current is not null ? RevitDocumentKeys.KeyFor(current, _log) : null;
        RevitReverseListener? listener = App.CurrentReverseListener;
        if (_sweepHold.Resume(
                listener is { HasCapturedHumanEdits: true },
                AwaitsDrainOrRootReceipt(documentKey)))
        {
            RequestNextPass();
        }
    }

    /// <summary>
    /// Releases the seeding hold set after a refused accepted-model record or a delayed recovery,
    /// then raises.
    /// </summary>
    public void RequestApplyIfPending()
    {
        _log.Information("[apply] a document opened, changed or concluded a recovery → re-evaluating pending work");
        _coordinator.ReleaseSeedingHold();
        RaisePass("RequestApplyIfPending");
        App.WakeRevitMessageLoop();
    }

    public void RequestPassAfterReleasedHolds()
    {
        _log.Information("[apply] dependency holds released with nothing posted → re-evaluating pending work");
        RequestNextPass();
    }

    public string GetName() => "Lanlafen AI DSL forward apply";

    /// <summary>
    /// Warns once per claim: at Information level when the document is unclaimed, at Warning
    /// otherwise, with the binding's refusal text or a generic line when it has none.
    /// </summary>
    private void WarnOnceOfDisconnectedDocument(string? documentName)
    {
        if (!_coordinator.ClaimDisconnectedRefusalWarning())
            return;
        DocumentBinding binding = _coordinator.ActiveBinding;
        LogEventLevel level = binding.Claim == HostDocumentClaimVerdict.Unclaimed
            ? LogEventLevel.Information
            : LogEventLevel.Warning;
        _log.Write(
            level,
            "[apply] REFUSING every forward write into '{Document}': {Refusal}",
            documentName ?? "(unnamed document)",
            binding.SyncRefusal ?? "its binding refuses sync");
    }

    /// <summary>
    /// Runs one pass. A halted guard skips the pass but defers a re-raise. Otherwise each stage
    /// (bind, reconcile, hold checks, checkpoint read, level setup, yield) can end the pass early
    /// by returning, and FinishThePass always runs. Exceptions are routed by kind: incomplete
    /// passes to ReportIncompletePass, everything else to ReportFailedExecute.
    /// </summary>
    public void Execute(UIApplication app)
    {
        // Answered first, so requests waiting for the API thread are served even on a pass that
        // ends at once.
        AnswerWaitingHostRequests?.Invoke(app);
        _passPace = App.CurrentUpdatePaceProfile;
        OperationGuard? guard = App.CurrentGuard;
        if (guard?.IsHalted == true)
        {
            _batchFixedCost.ObserveScope(null, _passPace.Unverified);
            App.Busy?.Observe(false);
            RequestNextPassOrDefer(guard);
            return;
        }

        // The callback timer, and with it the end trace, run only when verbose opening outcomes
        // are enabled.
        System.Diagnostics.Stopwatch? callbackTimer = RevitCreatorSupport.OpeningOutcomes.Verbose
            ? System.Diagnostics.Stopwatch.StartNew()
            : null;
        PrepareEndTrace(callbackTimer is not null);
        string? callbackOperationId = callbackTimer is null ? null : _coordinator.LatestSnapshot?.OperationId;
        CancellationToken token = guard?.BeginOperation(Channel) ?? CancellationToken.None;
        // True when this pass starts a new drain; only then does the linked context compare its
        // status with the document.
        bool drainStarted = _drainTiming.PassStarted();
        Phases.Start();
        _checkpointAcceptedThisPass = false;
        _passApplied = 0;
        _passPhaseWrites = 0;
        _passRequestedNext = false;
        // Reports a Revit dialog that closed before this pass, with a warning when it delayed the
        // pass.
        RevitDialogBlock? closedDialog = App.DialogWatch.PassStarted();
        App.LogDialogClosed(closedDialog, "apply pass");
        if (closedDialog is { DelayedThePassThatClosedIt: true })
        {
            _log.Warning(
                "[apply] this pass ran {BlockedMs:F0} ms late: Revit dialog {Dialog} held the API thread with {Pending} change(s) queued",
                closedDialog.Blocked.TotalMilliseconds,
                closedDialog.DialogId,
                closedDialog.PendingAtShow);
        }
        // Deadline for the read and sweep stages; the writing group below receives none.
        PassDeadline passDeadline = _coordinator.DeadlineIn(App.MaxApplyPassDuration);
        ModelSnapshot? attemptedProposal = null;
        App.Busy?.Observe(guard?.IsHalted != true);
        // The exit and reconcile wait start unknown on each pass; each early return sets the exit
        // it ended with.
        _passExit = PassExit.Unknown;
        _reconcileWait = null;
        try
        {
            IsExecuting = true;
            _coordinator.BeginNativePass();
            if (!TryBindPassDocument(app, out Document? document, out string? documentKey))
                return;
            if (drainStarted && document is not null)
                App.CurrentLinkedContext?.CompareStatus(document);

            // Null means the reconcile is not ready yet and the pass has already set its exit.
            if (ReconcileTheDocument(guard, token, document, documentKey, passDeadline) is not ReconciledPass reconciled)
                return;
            if (!TryClearWriteHolds(token, document, documentKey, reconciled.SweepDocumentKey, passDeadline, out bool readsLeftByTheDeadline))
                return;

            ModelSnapshot? levelSnapshot = reconciled.ReconciliationSnapshot ?? _coordinator.LatestSnapshot;
            // Recorded before any write, so the failure handlers know which design to park or
            // report.
            attemptedProposal = levelSnapshot;
            // A due checkpoint read takes the whole pass; the design applies on a later one.
            if (document is not null && ContinueCheckpointRead(document, guard, token, passDeadline))
                return;

            BeginLevelPhases(document, documentKey, levelSnapshot);
            if (YieldsBeforeWrites(guard, token, passDeadline, reconciled.ReconciledThisPass))
                return;

            // From here the writing group runs without the pass deadline: the WritingPass below
            // carries PassDeadline.None.
            passDeadline = PassDeadline.None;
            RunWritingGroup(
                new WritingPass(
                    app, guard, token, document, documentKey, reconciled.SweepDocumentKey,
                    reconciled.ReconciliationSnapshot, levelSnapshot, reconciled.GuidSweepInProgress,
                    passDeadline, null),
                readsLeftByTheDeadline);
        }
        catch (NativePassIncompleteException incomplete)
        {
            // An incomplete pass may be parked for this document; see ReportIncompletePass.
            ReportIncompletePass(incomplete, guard, attemptedProposal);
        }
        catch (Exception exception)
        {
            ReportFailedExecute(exception, guard, attemptedProposal);
        }
        finally
        {
            FinishThePass(guard, callbackTimer, callbackOperationId);
        }
    }

    /// <summary>
    /// Closes the pass in a fixed order: clears IsExecuting, ends the guard operation, drops
    /// authored readings, finishes the native write, logs the dialog and marks the end phase. It
    /// then settles the checkpoint, logs timings, samples cost and does bookkeeping, and observes a
    /// waiting design last, so its raise follows the completed bookkeeping.
    /// </summary>
    private void FinishThePass(
        OperationGuard? guard,
        System.Diagnostics.Stopwatch? callbackTimer,
        string? callbackOperationId)
    {
        IsExecuting = false;
        guard?.EndOperation();
        TraceEndPart("finish.operation");
        Document? passDocument = _passDocument;
        // Readings are dropped only for a document still valid; a closed document is skipped.
        if (passDocument is not null && passDocument.IsValidObject)
            RevitDocumentWriteGuard.DropAuthoredReadings(passDocument);
        TraceEndPart("finish.readings");
        _reverseReconcileRequests?.FinishNativeWrite();
        TraceEndPart("finish.reconcile");
        App.LogDialogClosed(App.DialogWatch.PassEnded(), "apply pass end");
        TraceEndPart("finish.dialog");
        Phases.Mark(EndPhase);
        TraceEndBoundary();

        // The accepted mark is written before SettleOwedCheckpointAtTheSyncsEnd, which asks
        // whether this pass accepted a checkpoint.
        if (_checkpointAcceptedThisPass && _passDocument is { IsValidObject: true } accepted)
            RevitDocumentWriteGuard.MarkCheckpointAccepted(accepted);
        if (_passDocument is { IsValidObject: true })
            SettleOwedCheckpointAtTheSyncsEnd();
        TraceEndPart("afterEnd.checkpoint");

        _log.Debug(
            "[apply] pass phases ms: {Phases} total={Total:F0} checkpoint {Checkpoint} changedBefore={ChangedBefore}",
            Phases,
            Phases.Total.TotalMilliseconds,
            _checkpointAcceptedThisPass
                ? $"kept={RevitAcceptedCheckpointCoordinator.LastCaptureKeptCount} read={RevitAcceptedCheckpointCoordinator.LastCaptureReadCount} "
                    + $"unrewrittenChanged={RevitAcceptedCheckpointCoordinator.LastCaptureUnrewrittenRereadsChanged}/{RevitAcceptedCheckpointCoordinator.LastCaptureUnrewrittenRereads} "
                    + $"({RevitAcceptedCheckpointCoordinator.LastCaptureNotKept})"
                : "none",
            _changedBeforeThePass?.Count.ToString() ?? "unknown");
        TraceEndPart("afterEnd.phaseLog");
        // The flag marks a pass whose checkpoint read entries but kept none of them.
        _drainPhases.Add(
            Phases,
            _checkpointAcceptedThisPass
                && RevitAcceptedCheckpointCoordinator.LastCaptureKeptCount == 0
                && RevitAcceptedCheckpointCoordinator.LastCaptureReadCount > 0);
        ObserveBatchFixedCost();
        TraceEndPart("afterEnd.cost");
        EndPassBookkeeping();
        TraceEndPart("afterEnd.bookkeeping");
        if (callbackTimer is not null)
        {
            _log.Information(
                "[apply] callback pid={ProcessId} elapsedMs={ElapsedMs} requestedOperationId={OperationId}",
                Environment.ProcessId,
                callbackTimer.Elapsed.TotalMilliseconds,
                callbackOperationId);
        }
        TraceEndPart("afterEnd.callbackLog");
        ObserveTheDesignThatWaited();
        TraceEndPart("afterEnd.waitingDesign");
        WriteEndTrace(callbackOperationId);
    }

    /// <summary>
    /// Reports warnings as uncommitted and forgets rolled-back evidence. The proposal is parked for
    /// the document unless the gap was a supersession, it is the wall-batch rollback gap, no
    /// proposal was attempted, or the coordinator declines to hold it. A parked proposal is
    /// reported as a failed pass and no pass follows; otherwise the next pass is requested.
    /// </summary>
    private void ReportIncompletePass(
        NativePassIncompleteException incomplete,
        OperationGuard? guard,
        ModelSnapshot? attemptedProposal)
    {
        ReportCapturedWarnings(_passDocument, attemptedProposal?.BaseHash, false);
        ForgetRolledBackEvidence();
        PostInapplicableIntentReport();
        App.Busy?.Observe(false);
        if (!incomplete.Superseded
            && incomplete.Gap != "A coordinated wall change did not land in full; its native batch must roll back."
            && attemptedProposal is not null)
        {
            Document? document = _passDocument;
            if (document is not null
                && document.IsValidObject
                && _passDocumentKey is not null
                && _coordinator.HoldIncompleteProposal(
                    attemptedProposal,
                    _passDocumentKey,
                    RevitDocumentWriteGuard.CaptureAuthorization(document)))
            {
                _log.Warning(
                    "[apply] incomplete proposal parked pid={Pid} operationId={OperationId}: {Gap}",
                    Environment.ProcessId,
                    attemptedProposal.OperationId,
                    incomplete.Gap);
                ReportFailedPass(
                    document,
                    new NativeOperationHoldNotice(NativeOperationHoldReason.ChangeIncomplete, incomplete.Gap, null),
                    attemptedProposal);
                return;
            }
        }
        RequestNextPassOrDefer(guard);
    }

    /// <summary>
    /// Logs, forgets rolled-back evidence and settles with the coordinator. A settlement that held
    /// out elements or a step lets the rest of the design go on. Otherwise the failure is shown as
    /// a hold, and a pass follows only when a mass-delete question waits to be asked.
    /// </summary>
    private void ReportFailedExecute(Exception ex, OperationGuard? guard, ModelSnapshot? attemptedProposal)
    {
        _log.Error(ex, "[apply] Execute failed");
        ReportCapturedWarnings(_passDocument, attemptedProposal?.BaseHash, false);
        ForgetRolledBackEvidence();
        // A closed document settles as NotCurrent and shows no hold.
        Document? document = _passDocument is { IsValidObject: true } valid ? valid : null;
        FailedPassSettlement settlement = document is null
            ? FailedPassSettlement.NotCurrent
            : SettleFailedChange(document, attemptedProposal, ex);
        PostInapplicableIntentReport();
        App.Busy?.Observe(false);
        if (settlement is FailedPassSettlement.HeldOutElements or FailedPassSettlement.HeldOutStep)
        {
            _log.Warning(
                "[apply] the rolled-back pass held out what it names ({Settlement}); the rest of the design goes on",
                settlement);
            RequestNextPassOrDefer(guard);
            return;
        }
        if (document is not null)
        {
            ReportFailedPass(
                document,
                NativeOperationHoldNotice.ForFailure(NativeOperationHoldReason.ChangeFailed, ex),
                attemptedProposal);
        }
        if (_coordinator.MassDeleteQuestionPending)
            RequestNextPassOrDefer(guard);
    }

    /// <summary>
    /// True when nothing is due or the record landed; false after a refused record, which
    /// PauseOnRefusedRecord has already reported.
    /// </summary>
    private bool RecordAcceptedModelIfDue(Document document, RevitReverseListener listener)
    {
        AcceptedCheckpoint? replaced = listener.AcceptedModelToRecord(document);
        if (replaced is null)
            return true;
        try
        {
            RecordAcceptedModel(document, replaced, listener);
            return true;
        }
        catch (Exception refusal)
        {
            PauseOnRefusedRecord(document, refusal);
            return false;
        }
    }

    /// <summary>
    /// Writes the document's current state as the accepted checkpoint, tells the listener, then
    /// captures the saved state.
    /// </summary>
    private void RecordAcceptedModel(
        Document document,
        AcceptedCheckpoint replaced,
        RevitReverseListener listener)
    {
        RevitAcceptedModelRecord.Write(
            document,
            RevitAcceptedCheckpointCoordinator.AcceptCurrentState(
                document, replaced, _trackedFieldReader),
            "Accept the model as it is now");
        listener.AcceptedModelRecorded(document);
        App.CaptureDocumentSavedState(document, null, true, false);
        _log.Information(
            "[recovery] recorded the model as it is now as the accepted checkpoint");
    }

    /// <summary>
    /// The record transaction itself refused the document: report it as the
    /// document's native hold and keep the reseed dormant, so the next change
    /// tries again.
    /// </summary>
    private void PauseOnRefusedRecord(Document document, Exception refusal)
    {
        _log.Error(
            refusal,
            "[recovery] the model as it is now could not be recorded as the accepted checkpoint; the next change tries again");
        App.ReportNativeOperationHold?.Invoke(
            document,
            new NativeOperationHoldNotice(
                NativeOperationHoldReason.ChangeFailed,
                "The model as it is now could not be recorded as Lanlafen AI's starting point: "
                    + refusal.Message,
                null));
        _coordinator.HoldSeedingUntilChange();
    }

    /// <summary>
    /// Advances the GUID index a slice; returns whether it finished.
    /// </summary>
    private bool AdvanceIfcGuidIndex(
        Document document,
        ModelSnapshot? snapshot,
        CancellationToken token,
        PassDeadline deadline)
    {
        // With no snapshot the cached choice stands; a first build without a snapshot checks an
        // empty type list.
        bool want = snapshot is null && _guidIndexFullScanCached is bool cached
            ? cached
            : ReconcileCoverage.RequiresFullScan(
                snapshot?.Entities.Select(static entity => entity.Type) ?? Enumerable.Empty<string>());
        // Once a snapshot carries an IFC GlobalId, unstamped elements stay included until the
        // sweep resets.
        bool includeUnstamped = _guidIndexIncludesUnstamped || (snapshot?.Entities.Any(
            entity => ForwardTranslator.TryGetIfcGlobalId(entity) is not null) ?? false);
        if (_guidIndexCandidateIds is null
            || want != _guidIndexFullScanCached
            || includeUnstamped != _guidIndexIncludesUnstamped)
        {
            var collector = new FilteredElementCollector(document)
                .WhereElementIsNotElementType();
            // Without a full scan, only the owned reconcile categories are collected.
            if (!want)
                collector = collector.WherePasses(RevitOwnedCategories.ReconcileFilter());
            List<long> ids = collector.ToElementIds().Select(id => id.Value).ToList();
            // Slices resume by position in this list, so it must keep the same
            // order between passes — ElementId enumeration order is not
            // contractual. The sort is once per (re)build, not per slice.
            ids.Sort();
            _guidIndexCandidateIds = ids;
            _guidIndexFullScanCached = want;
            _guidIndexIncludesUnstamped = includeUnstamped;
            _guidIndexCursor.Reset();
            _log.Debug(
                "[apply] IFC-GUID index candidate list built: {Count} candidate(s), fullScan={FullScan}",
                ids.Count,
                want);
        }

        int sliceIndex = 0;
        while (!_guidIndexCursor.Complete)
        {
            // PauseSweep receives whether the deadline has expired and how many slices this call
            // has already run.
            if (token.IsCancellationRequested || PassProgress.PauseSweep(deadline.Expired(_clock.Now), sliceIndex))
                return false;
            sliceIndex += 1;
            foreach (long id in _guidIndexCursor.NextSlice(_guidIndexCandidateIds, IfcGuidIndexSliceSize))
            {
                Element? element = document.GetElement(new ElementId(id));
                if (element is null)
                    continue;
                (string Value, IfcGlobalIdSource Source)? identity =
                    RevitIfcExporter.TryGlobalIdWithSource(element, _log, includeUnstamped);
                if (identity is null)
                    continue;
                // An element for which AddUnique returns false gets no UniqueId or unstamped
                // entry.
                if (!RevitDuplicateIfcGuid.AddUnique(document, _guidIndexInProgress, _ambiguousGuidsInProgress, identity.Value, element, "apply", _log))
                    continue;
                _guidIndexUniqueIdsInProgress.TryAdd(element.Id.Value, element.UniqueId);
                // A GUID not read from the element's parameter, on an element with no identity
                // stamp, marks the element for seeding as ambiguous.
                if (identity.Value.Source != IfcGlobalIdSource.ElementParameter
                    && FennoRaElementIdentity.Read(element) is null)
                    _unstampedGuidElementIdsInProgress.Add(element.Id.Value);
            }
        }

        return true;
    }

    /// <summary>
    /// Thin delegate to RevitOwnedCategories.
    /// </summary>
    private static IReadOnlyList<BuiltInCategory> CategoriesForReboundKind(
        ReconcileReboundKind kind)
        => RevitOwnedCategories.ForReboundKind(kind);

    /// <summary>
    /// Checks supersession first, so a newer design ends the pass as incomplete before any level is
    /// created. Any other failure is wrapped so that no element is placed on a fallback level.
    /// </summary>
    private void ProvisionLevelsIfNeeded(Document? document, ModelSnapshot? snapshot)
    {
        if (document is null || snapshot is null)
            return;

        string? superseded = _coordinator.SupersededGap(snapshot);
        if (superseded is not null)
            throw new NativePassIncompleteException(superseded);
        try
        {
            IReadOnlyList<LevelSpec> levelsToProvision = _coordinator.LevelsToProvisionForPass(snapshot);
            _levelProvisioner.EnsureLevels(document, levelsToProvision, _inapplicableIntents, snapshot.BranchId, snapshot.ContentRevision, ForwardTranslator.LevelsHeldOut(snapshot));
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                "Required native level preparation failed. No elements may fall back to another level.",
                exception);
        }
    }

    // Levels Update reconcile — see LevelProvisioner.UpdateOwnedLevels: renames
    // and elevation changes of owned levels, budgeted per work key.
    private void ReconcileUpdatedLevelsIfNeeded(Document? document, ModelSnapshot? snapshot)
    {
        if (document is null || snapshot is null)
            return;
        IReadOnlyList<LevelSpec> desired;
        string workKey;
        try
        {
            desired = ForwardTranslator.LevelsToProvision(snapshot);
        }
        catch (Exception exception)
        {
            // With no earlier work key, a fixed key records the translation failure in the budget.
            string brokenKey = _lastLevelWorkKey ?? " translate-threw";
            if (_levelUpdateBudget.ShouldAttempt(brokenKey))
                RecordLevelUpdateOutcome(brokenKey, new LevelUpdateOutcome(0, LevelUpdateStatus.RolledBack, Array.Empty<long>(), false));
            throw new InvalidOperationException("Required native level updates could not be prepared.", exception);
        }

        // An empty level list still feeds completion and clears the document's level holds; no
        // update runs.
        if (desired.Count == 0)
        {
            _levelProvisioner.Completion.ObserveUpdates(Array.Empty<string>());
            // Zero levels in the DSL is a real claim ("the building has no
            // levels") that retires every held level name.
            string? emptyKey = RevitDocumentKeys.KeyFor(document, _log);
            if (emptyKey is not null)
            {
                _coordinator.SetLevelHolds(
                    emptyKey,
                    Array.Empty<LevelCandidate>(),
                    Array.Empty<RefusedLevelMove>());
            }
            return;
        }

        workKey = LevelWorkKey.For(desired);
        _lastLevelWorkKey = workKey;
        // A converged key still drives the holds every pass; only Update
        // Levels is budgeted.
        bool attempt = _levelUpdateBudget.ShouldAttempt(workKey);
        try
        {
            string? documentKey = RevitDocumentKeys.KeyFor(document, _log);
            LevelUpdateOutcome outcome = _levelProvisioner.UpdateOwnedLevels(
                document, desired, ForwardTranslator.LevelsHeldOut(snapshot),
                _inapplicableIntents, id => _coordinator.OwnsLiveElement(documentKey, id), attempt);
            // Levels Revit refused to move; they are set as holds, with the document's level
            // candidates, even on passes with no attempt.
            IReadOnlyCollection<RefusedLevelMove> current = _levelProvisioner.RefusedByRevit;
            if (documentKey is not null)
            {
                _coordinator.SetLevelHolds(
                    documentKey,
                    RevitCreatorSupport.LevelCandidatesOf(document),
                    current);
            }
            if (!attempt)
                return;
            // A rollback caused by more than Revit's refusals throws; the catch below records it
            // as RolledBack before rethrowing it wrapped.
            if (outcome.Status == LevelUpdateStatus.RolledBack && !outcome.OnlyRevitRefusals)
                throw new InvalidOperationException("Required native level updates rolled back.");
            RecordLevelUpdateOutcome(workKey, outcome);
            // A refusal-only rollback is recorded and held, not thrown.
            if (outcome.OnlyRevitRefusals)
            {
                _log.Warning(
                    "forward apply: holding {Count} level(s) Revit refused to move, with the elements on them: {Levels}",
                    current.Count,
                    string.Join(", ", current.Select(level => level.Name)));
            }
            if (outcome.Updated > 0)
            {
                _log.Information(
                    "forward apply: updated {Count} Lanlafen AI level(s) in place (rename/re-elevate)",
                    outcome.Updated);
            }
        }
        catch (Exception exception)
        {
            RecordLevelUpdateOutcome(workKey, new LevelUpdateOutcome(0, LevelUpdateStatus.RolledBack, Array.Empty<long>(), false));
            throw new InvalidOperationException("Required native level updates were not accepted.", exception);
        }
    }

    /// <summary>
    /// Asks for a reverse reconcile when an owned grid's read-back changed in a
    /// way the latest grid command cannot absorb. Skipped while the document's
    /// reconcile sweep is pending.
    /// </summary>
    private void RequestReconcileForChangedGrids(string? documentKey, PassDeadline deadline)
    {
        string? key = documentKey;
        if (key is null || _readBaseline.SweepPending(key))
            return;

        ModelSnapshot? snapshot = _coordinator.LatestSnapshot;
        IReadOnlyDictionary<string, IElementCommand>? commands = null;
        foreach ((long id, string _) in _coordinator.BoundElementsOfKind("grid", key))
        {
            if (deadline.Expired(_clock.Now))
                return;
            LastWriteEvidence judgement = JudgeAgainstLastWrite(id);
            if (!judgement.ReverseReadPosts)
                continue;
            if (snapshot is not null)
                commands ??= ForwardTranslator.CommandsBySourceName(snapshot);

            if (GridAxisUpdate.NeedsReverseReconcile(
                    LatestGridCommandOf(id, commands), judgement))
            {
                _coordinator.RequestReverseReconcile?.Invoke(ReverseReconcileReason.ElementsChanged);
                return;
            }
        }
    }

    /// <summary>
    /// Null when the element is unbound, no command map exists, or the named command is not a grid
    /// command.
    /// </summary>
    private CreateGridCommand? LatestGridCommandOf(
        long elementId,
        IReadOnlyDictionary<string, IElementCommand>? commands)
    {
        ElementBindingIdentity? source = _ledger.IdentityForElement(elementId);
        return source is null
            ? null
            : commands?.GetValueOrDefault(source.SourceName) as CreateGridCommand;
    }

    /// <summary>
    /// Records the document's level span at the start of its first reconcile,
    /// so the grid sweep means "a change observed while its grids are wired".
    /// Records only — no sweep, no write; the grid sweep compares against the
    /// record on its own terms.
    /// </summary>
    private void RecordLevelSpanOnFirstSight(Document? document)
    {
        if (document is null)
            return;
        try
        {
            string? key = RevitDocumentKeys.KeyFor(document, _log);
            // Stored only when no span is remembered for this key, so later first-sight calls keep
            // the original record.
            if (!GridVerticalExtent.Remembers(_lastGridSweep, key))
                _lastGridSweep = new SweptLevelSpan(key, RevitGridCreator.RequiredSpan(document));
        }
        catch (Exception exception)
        {
            _log.Warning(exception, "[apply] reading the level span on first sight failed (non-fatal; the grid sweep runs once)");
        }
    }

    /// <summary>
    /// Re-applies each owned grid's two datum ends when this document's level
    /// span changed since the last sweep. Without the extent record, every
    /// reconcile re-ran the same sweep, and a re-applied equal value still
    /// modifies the document.
    /// </summary>
    private void ReextendOwnedGridsIfLevelSpanChanged(Document? document, ModelSnapshot? snapshot)
    {
        if (document is null)
            return;
        try
        {
            string? key = RevitDocumentKeys.KeyFor(document, _log);
            (double Bottom, double Top)? span = RevitGridCreator.RequiredSpan(document);
            // Returns unless GridVerticalExtent finds the span changed from the one remembered for
            // this key.
            if (!GridVerticalExtent.ShouldSweep(_lastGridSweep, key, span))
                return;
            IReadOnlyList<(long ElementId, string SourceName)> owned = _coordinator.BoundElementsOfKind("grid", key);
            ModelSnapshot? currentSnapshot = _coordinator.LatestSnapshot ?? snapshot;
            var commands = currentSnapshot is null ? null : ForwardTranslator.CommandsBySourceName(currentSnapshot);
            int? extended = _creator.HealOwnedGridExtents(
                owned,
                _lastGridSweep?.Span,
                RevitGridCreator.AutomaticEnds(document, currentSnapshot, owned),
                elementId => LatestGridCommandOf(elementId, commands));
            // A null result leaves the record unchanged, so the sweep runs again next pass; any
            // count, zero included, records the new span.
            if (extended is not null)
                _lastGridSweep = new SweptLevelSpan(key, span);

            if (extended is > 0)
            {
                _log.Information(
                    "forward apply: re-extended {Count} owned grid datum(s) to the document's level span",
                    extended);
            }
        }
        catch (Exception exception)
        {
            _log.Warning(exception, "[apply] grid extent sweep failed (non-fatal; retried next pass)");
        }
    }

    /// <summary>
    /// Records the outcome against the work key's budget: a newly parked
    /// workload raises a finding, and a later non-rolled-back outcome clears it.
    /// </summary>
    private void RecordLevelUpdateOutcome(string workKey, LevelUpdateOutcome outcome)
    {
        // True only when this outcome parks the key; the parked finding is then reported and
        // remembered as outstanding.
        if (_levelUpdateBudget.RecordOutcome(workKey, outcome.Status))
        {
            _log.Warning(
                "[level-reconcile] Update Levels PARKED after repeated rollbacks — raising HIGH finding (unowned join wall ids: {UnownedIds}); will not retry until the DSL changes or this apply drain settles",
                outcome.UnownedJoinElementIds.Count > 0
                    ? string.Join(",", outcome.UnownedJoinElementIds)
                    : "none");
            _inapplicableIntents?.Report(LevelUpdateFindings.Parked(outcome.UnownedJoinElementIds));
            _levelParkFindingOutstanding = true;
            return;
        }

        if (outcome.Status != LevelUpdateStatus.RolledBack && _levelParkFindingOutstanding)
        {
            // The parked finding outlived its cause.
            _inapplicableIntents?.ReportClean("Update Levels", "update");
            _levelParkFindingOutstanding = false;
        }
    }

    /// <summary>
    /// Builds / refreshes Lanlafen AI floor plan view(s) for the DSL's levels
    /// (see RevitAutomaticPlanProvisioner).
    /// </summary>
    private void ProvisionViewsIfNeeded(Document? document, ModelSnapshot? snapshot)
    {
        if (document is null || snapshot is null)
            return;

        _automaticPlans ??= new RevitAutomaticPlanProvisioner(
            _log,
            _creator,
            _inapplicableIntents,
            _coordinator.ReviveRefused);
        // Uses the same translated level list that level provisioning uses.
        _automaticPlans.Apply(document, ForwardTranslator.LevelsToProvision(snapshot));
    }

    /// <summary>
    /// Stair walk plans are driven by the named run slabs the design publishes.
    /// </summary>
    private void ProvisionStairWalksIfNeeded(Document? document)
    {
        if (document is null)
            return;
        try
        {
            // Built per pass, so its ownership check reflects the bindings of this pass.
            var provisioner = new RevitStairWalkProvisioner(
                _log,
                _creator,
                NativeMetadataOwnership(document));
            int provisioned = provisioner.EnsureWalkViews(document);
            if (provisioned > 0)
                _log.Information("forward apply: provisioned {Count} Lanlafen AI stair walk view(s)", provisioned);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("The native stair views were not accepted.", exception);
        }
    }

    /// <summary>
    /// Everything between activating the bound document and writing elements:
    /// identity capture, coordinator key map, warning reset, and the pass
    /// clocks. No-document passes bind nulls so the rest of the method does
    /// not need to care.
    /// </summary>
    private bool TryBindPassDocument(
        UIApplication app,
        out Document? document,
        out string? documentKey)
    {
        // Cleared first, so every early return below leaves no pass document for later handlers.
        _passDocument = null;
        _passDocumentKey = null;
        document = App.ResolveActiveDocument(app);
        documentKey = RevitDocumentKeys.KeyFor(document, _log);
        _batchFixedCost.ObserveScope(documentKey, _passPace.Unverified);

        if (document is not null)
        {
            // A forbidden write hold ends the pass as held for save.
            if (RevitDocumentWriteGuard.Hold(document) == DocumentWriteHold.Forbidden)
            {
                App.Busy?.Observe(false);
                _passExit = PassExit.HeldForSave;
                documentKey = null;
                return false;
            }
            // The coordinator still learns this document's identity before the pass is declined.
            if (RevitCentralConnection.IsConnected(document))
            {
                // A model bound to a project's central is a shared model, not a
                // personal scratch copy. Refused until a sanctioned connection
                // handshake exists.
                _coordinator.SetActiveDocumentIdentity(documentKey,
                    ProjectBinding.ReadDocumentBinding(document));
                App.Busy?.Observe(false);
                _passExit = PassExit.Declined;
                documentKey = null;
                return false;
            }
            RevitDocumentWriteGuard.Demand(document);
        }

        // A proposal parked as incomplete for this document and authorization blocks the pass
        // until the coordinator releases it.
        if (document is not null
            && documentKey is not null
            && _coordinator.HoldsIncompleteProposal(
                documentKey,
                RevitDocumentWriteGuard.CaptureAuthorization(document)))
        {
            App.Busy?.Observe(false);
            _passExit = PassExit.HeldIncomplete;
            return false;
        }

        RevitCreatorSupport.Warnings.Clear(); // per-pass capture; drained after Execute
        RevitCreatorSupport.BeginPass();
        _log.Debug(
            "[apply] Execute: activeDoc={HasDoc} doc={Title} pendingBefore={Pending}",
            document is not null,
            document?.Title ?? "<none>",
            _coordinator.HasPendingWork());
        // From here the creator, the coordinator and the pass fields all point at this document.
        _creator.SetActiveDocument(document);
        _passDocument = document;
        _passDocumentKey = documentKey;    // the progress report targets this document
        _coordinator.SetActiveDocumentIdentity(documentKey,
            ProjectBinding.ReadDocumentBinding(document));
        // Pending work opens the update of the latest observed design, if there is one.
        if (_coordinator.HasPendingWork())
        {
            ModelSnapshot? proposal = _coordinator.LatestSnapshot;
            if (proposal is not null)
                _coordinator.BeginUpdate(proposal);
        }
        // A null key list, from a failed enumeration, is passed through unchanged.
        _coordinator.SetOpenDocumentKeys(OpenDocumentKeys(app));
        Phases.Mark("identity");

        // A refused binding ends the pass as declined after a once-only warning.
        if (_coordinator.ForwardWritesRefused)
        {
            WarnOnceOfDisconnectedDocument(document?.Title ?? documentKey);
            App.Busy?.Observe(false);
            _passExit = PassExit.Declined;
            return false;
        }
        // A document not yet connected to the session's project is held, and the attach is asked
        // to resume the connection.
        if (document is not null
            && _coordinator.AwaitsProjectConnection(_sessionAccessor?.Invoke()?.ProjectId))
        {
            HoldForProjectConnection(document);
            _passExit = PassExit.AwaitingProjectConnection;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Closes the writing group. With a group but no proposal it rolls back. Otherwise
    /// RevitOperationCommit.Complete receives three steps: a metadata transaction that writes
    /// baselines and the checkpoint, a gap check that compares that written evidence with what the
    /// document holds, and the commit. Returns false when the baseline writer left reads unread.
    /// </summary>
    private bool CompleteWritingGroup(
        Document? document,
        string? documentKey,
        string? sweepDocumentKey,
        int appliedCount,
        PassDeadline passDeadline,
        CancellationToken token,
        TransactionGroup? group,
        RevitNativeEffectAudit? nativeEffects,
        RevitNativeEffectContract? metadataEffects,
        ModelSnapshot? proposal,
        RevitSelectedWriteScope.Protection? protectedBindings = null,
        IReadOnlySet<string>? selectedNames = null)
    {
        // A selected-write pass has protected bindings; its acceptance gap skips the host gap and
        // checks for unexpected effects.
        bool scoped = protectedBindings is not null;
        if (group is not null && proposal is null)
        {
            RevitOperationCommit.RollBack(document, group);
            return true;
        }

        IReadOnlyList<ReverseReadStampWrite> stampsCommitted = Array.Empty<ReverseReadStampWrite>();
        // Serialized baselines and checkpoint as written. AcceptanceGap reads them back and
        // refuses acceptance when the document now differs.
        string? baselineEvidence = null;
        string? checkpointEvidence = null;
        bool readAll = true;

        // Runs inside the metadata acceptance step. Throws on cancellation and, when a capture is
        // needed, on an acceptance gap. It persists baselines (completing the pass evidence when
        // the document has a key), then captures the checkpoint and writes it in its own
        // transaction.
        void WriteAcceptanceRecords()
        {
            if (document is null)
                return;
            bool canceled = token.IsCancellationRequested;
            if (canceled)
                throw new OperationCanceledException("The unaccepted native operation was canceled.");
            if (proposal is not null
                && RevitAcceptedCheckpointCoordinator.WritingPassNeedsCapture(
                    document, proposal, nativeEffects?.HasObservedEffects ?? false))
            {
                string? gap = NativeAcceptanceGap(proposal, canceled, scoped);
                if (gap is not null)
                    throw new NativePassIncompleteException(gap);
            }

            IReadOnlyDictionary<string, AppliedBaselineRecord> fingerprints = _coordinator.SnapshotAppliedFingerprints();
            if (documentKey is not null)
            {
                // Baselines that arrived in the inbox are applied before the pass evidence is
                // completed.
                _readBaselineInbox.Apply(sweepDocumentKey);
                RevitAppliedBaselineWriter.PassEvidence evidence = _appliedBaselineWriter.CompletePass(
                    document,
                    documentKey,
                    fingerprints,
                    appliedCount,
                    _forwardEchoes,
                    _trackedFieldReader,
                    _clock,
                    passDeadline.Earlier(StampWriteTailReserve),
                    passDeadline,
                    canceled,
                    _coordinator.SnapshotHeldReadFields(
                        documentKey,
                        nativeEffects is null ? null : new Func<long, bool>(nativeEffects.WasAdded)),
                    selectedNames);
                stampsCommitted = evidence.CommittedStamps;
                TraceScopedEffects("after reverse-read baseline writes", nativeEffects, protectedBindings);
                readAll = evidence.ReadAll;
                _log.Debug(
                    "[apply] accepted records: reads={Reads} refused={Refused} humanUndrained={Undrained} stamps={Stamps}",
                    evidence.MandatoryReads,
                    evidence.RefusedReads,
                    evidence.HumanChangesUndrained,
                    stampsCommitted.Count);
            }
            else
            {
                _appliedBaselineWriter.Persist(
                    document, null, fingerprints, appliedCount,
                    Array.Empty<ReverseReadStampWrite>(), _forwardEchoes.GroupHoldsAWrite, null);
            }
            Phases.Mark("close.baselines");
            // Read back right after writing; this is the reference AcceptanceGap compares with
            // before commit.
            baselineEvidence = AppliedBaselineCodec.Serialize(
                AppliedBaselineStorage.Read(document, warning => throw new InvalidOperationException(warning)));

            // Without a key or proposal no checkpoint is written, and observed native effects then
            // cannot be accepted.
            if (documentKey is null || proposal is null)
            {
                if (nativeEffects?.HasObservedEffects ?? false)
                    throw new InvalidOperationException("Native writes require a complete matching accepted checkpoint.");
                return;
            }

            // Elements that existed before the batch and that the batch deleted; when there are
            // any, the checkpoint reads every entry.
            IReadOnlyCollection<long> removedPreexisting = nativeEffects is not null
                ? BatchRemovals.ExistedAtStart(nativeEffects.DeletedPreexisting, nativeEffects.AddedNew)
                : Array.Empty<long>();
            if (removedPreexisting is { Count: > 0 })
            {
                _log.Debug(
                    "[apply] the batch removed {Count} element(s) that existed before it, so its checkpoint reads every entry: {Ids}",
                    removedPreexisting.Count,
                    string.Join(", ", removedPreexisting.Take(12)));
            }
            AcceptedCheckpoint? checkpoint = RevitAcceptedCheckpointCoordinator.CaptureWritingPass(
                document,
                documentKey,
                proposal,
                _coordinator,
                _trackedFieldReader,
                nativeEffects?.HasObservedEffects ?? false,
                (element, carried) => _creator.Preservation.DestructiveEvidenceForAcceptance(element, proposal.ProjectId, carried),
                Phases,
                nativeEffects is null
                    ? null
                    : CheckpointTouches.Of(
                        _changedBeforeThePass, _addedBeforeThePass,
                        nativeEffects.ObservedIds, nativeEffects.AddedNew, removedPreexisting),
                selectedNames,
                _passPace.Unverified);
            // No checkpoint due means nothing further to write.
            if (checkpoint is null)
                return;

            using Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
                document,
                FennoRaTransactionName.For(TransactionOp.Accept, "Record accepted native checkpoint", null));
            // Both start and commit are checked; either failure throws, which refuses the metadata
            // step.
            if (transaction.Start() != TransactionStatus.Started)
                throw new InvalidOperationException("The accepted native checkpoint transaction did not start.");
            AcceptedCheckpointStorage.Write(document, checkpoint, Phases);
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("The accepted native checkpoint transaction did not commit.");
            checkpointEvidence = checkpoint.ToJson();
            Phases.Mark("close.checkpointWrite");
        }

        // Returns why acceptance must stop, or null. Supersession and acceptance gaps throw as
        // incomplete. Missing effect observation, unexpected scoped effects, evidence changed
        // since it was written, or an effect contract failure return a reason.
        string? AcceptanceGap()
        {
            Phases.Mark("close.persisted");
            if (proposal is not null)
            {
                string? superseded = _coordinator.SupersededGap(proposal);
                if (superseded is not null)
                    throw new NativePassIncompleteException(superseded);
            }
            if ((nativeEffects?.HasObservedEffects ?? false)
                && (proposal is null || checkpointEvidence is null))
            {
                return "Native acceptance requires every requested phase and its matching checkpoint.";
            }
            if (nativeEffects?.HasObservedEffects ?? false)
            {
                string? gap = NativeAcceptanceGap(proposal!, token.IsCancellationRequested, scoped);
                if (gap is not null)
                    throw new NativePassIncompleteException(gap);
            }
            if (nativeEffects is null || metadataEffects is null)
                return "Complete native effect observation is unavailable.";
            if (protectedBindings is not null)
            {
                string? unexpected = RevitSelectedWriteScope.UnexpectedEffects(document!, nativeEffects, protectedBindings);
                if (unexpected is not null)
                    return unexpected;
            }
            // Evidence written earlier must read back unchanged; a difference means metadata
            // changed after the records were written.
            if (baselineEvidence != AppliedBaselineCodec.Serialize(
                    AppliedBaselineStorage.Read(document!, warning => throw new InvalidOperationException(warning)))
                || (checkpointEvidence is not null
                    && AcceptedCheckpointStorage.Read(document!)?.ToJson() != checkpointEvidence))
            {
                return "Required native metadata changed before acceptance.";
            }
            if (!nativeEffects.Validate([metadataEffects, _creator.PendingEffectContract], out string? failure))
                return failure;
            return null;
        }

        // Runs WriteAcceptanceRecords as a preserved step. A gap thrown inside is remembered, so
        // the refusal is rethrown as incomplete rather than as a plain failure.
        void AcceptNativeMetadata()
        {
            string? incomplete = null;
            _creator.ExecutePreservedStepKeepingRefusal<bool>(
                FennoRaTransactionName.For(TransactionOp.Accept, "Accept native metadata", null),
                () =>
                {
                    RevitNativePreservation.Observation observation = _creator.CaptureNativeMetadata(
                        [document!.ProjectInformation], ProjectInformationAcceptanceSchemas.All, null);
                    try
                    {
                        WriteAcceptanceRecords();
                    }
                    catch (NativePassIncompleteException exception)
                    {
                        incomplete = exception.Gap;
                        throw;
                    }
                    _creator.AcceptNativeObservation(observation);
                    return true;
                },
                landed => landed,
                refusal => throw (incomplete is not null
                    ? new NativePassIncompleteException(incomplete)
                    : (Exception)new InvalidOperationException(refusal.Message, refusal)),
                null);
        }

        // Commits through the coordinator; the write guard is demanded again right before the
        // group is assimilated.
        TransactionStatus CommitTheGroup()
            => _coordinator.CommitCurrentSnapshot(
                proposal,
                documentKey,
                token,
                () =>
                {
                    RevitDocumentWriteGuard.Demand(document);
                    return group!.Assimilate();
                });

        if (group is not null)
        {
            RevitOperationCommit.Complete(document, group, AcceptNativeMetadata, AcceptanceGap, CommitTheGroup);
            Phases.Mark("close.verifyCommit");
            if (nativeEffects?.HasObservedEffects ?? false)
                App.CaptureDocumentSavedState(document, null, true, false);
            // A checkpoint counts as accepted only when its evidence exists and the group actually
            // committed.
            _checkpointAcceptedThisPass = checkpointEvidence is not null
                && group.GetStatus() == TransactionStatus.Committed;
            if (_checkpointAcceptedThisPass)
                CheckpointContinuation.AcceptedCapture();
        }
        // Stamps are recorded in memory only after the group committed, so a rollback leaves the
        // read baseline untouched.
        if (stampsCommitted.Count > 0 && group?.GetStatus() == TransactionStatus.Committed)
            _readBaseline.StampsWritten(documentKey!, stampsCommitted);
        return readAll;
    }

    /// <summary>
    /// Reports the pending count, held elements and whether a full checkpoint read is still owed,
    /// which is never owed under the unverified pace.
    /// </summary>
    private void PostApplyProgress(string? baseHash, IReadOnlyList<AppliedElement> applied, bool quiescent)
    {
        SendApplyProgress((reporter, target) => reporter.AfterPass(
            target,
            baseHash,
            applied,
            _coordinator.PendingCount(),
            quiescent,
            _coordinator.HeldElements(
                _levelProvisioner.Completion.BlockedNames(),
                _levelProvisioner.Completion.HeldUpdateNames()),
            CheckpointContinuation.OwesFullRead && !_passPace.Unverified));
    }

    /// <summary>
    /// The hold is always shown; progress goes out only when the attempted design has a base hash.
    /// </summary>
    private void ReportFailedPass(Document document, NativeOperationHoldNotice hold, ModelSnapshot? attemptedProposal)
    {
        ReportHold(document, hold);
        string? baseHash = attemptedProposal?.BaseHash;
        if (baseHash is null)
            return;
        SendApplyProgress((reporter, target) => reporter.AfterFailedPass(
            target,
            baseHash,
            _coordinator.PendingCount(),
            _coordinator.HeldElements(
                _levelProvisioner.Completion.BlockedNames(),
                _levelProvisioner.Completion.HeldUpdateNames()),
            hold,
            DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Reports against the document key of the last bound pass.
    /// </summary>
    internal void ReportFailedImport(BackgroundSender sender, string importSessionId, string cause)
    {
        Progress.ReportFailedImport(
            sender,
            importSessionId,
            _passDocumentKey,
            _coordinator.PendingCount(),
            _coordinator.HeldElements(
                _levelProvisioner.Completion.BlockedNames(),
                _levelProvisioner.Completion.HeldUpdateNames()),
            cause);
    }

    private RevitApplyProgressChannel Progress
        => _progress ??= new RevitApplyProgressChannel(_clock, () => _sessionAccessor?.Invoke(), _log);

    private void SendApplyProgress(Func<ApplyProgressReporter, ApplyReportTarget, ApplyProgress?> report)
    {
        Progress.Send(App.CurrentSender, _passDocumentKey, report);
    }

    /// <summary>
    /// Without a session or sender, the heal card is dropped with a warning and not kept for later.
    /// </summary>
    private void PostHealedElementsReport(IReadOnlyList<HealedElement> healed)
    {
        if (healed.Count == 0)
            return;
        ReverseSession? session = _sessionAccessor?.Invoke();
        BackgroundSender? sender = App.CurrentSender;
        if (session is null || sender is null)
        {
            _log.Warning(
                "forward apply: {Count} element(s) healed but no session/sender yet — heal card dropped (informational only)",
                healed.Count);
            return;
        }
        sender.Enqueue(new SendItem(
            SendPriority.Control, "elements-healed",
            async ct =>
            {
                using HttpResponseMessage response = await session.Client.PostHealedElementsAsync(
                    session.SessionId, session.SessionToken, healed, ct).ConfigureAwait(false);
                return await SendResult.OfResponseAsync(response, ct).ConfigureAwait(false);
            }));
    }

    /// <summary>
    /// Skips when this snapshot object already finished for the key. Otherwise it runs the key's
    /// refresh with a writer that preserves native state and confirms each uid with the
    /// coordinator, stopping at cancellation or the deadline. The snapshot is marked done only when
    /// the refresh finished with no refusal, so refused refreshes run again next pass.
    /// </summary>
    private void RefreshElementUids(
        Document document,
        string documentKey,
        ModelSnapshot snapshot,
        CancellationToken token,
        PassDeadline passDeadline)
    {
        if (ReferenceEquals(snapshot, _uidsCheckedSnapshot.GetValueOrDefault(documentKey)))
            return;
        if (!_uidRefreshes.TryGetValue(documentKey, out ElementUidRefresh? refresh))
        {
            refresh = new ElementUidRefresh(_inapplicableIntents);
            _uidRefreshes[documentKey] = refresh;
        }
        UidRefreshOutcome outcome = refresh.Apply(
            snapshot,
            _coordinator.TryGetBoundElementId,
            RevitNativeAuxiliarySteps.PreservedUidWriter(
                document,
                _creator,
                RevitElementIdentityStamp.UidWriter(document, _log),
                NativeMetadataOwnership(document),
                _coordinator.TryGetBoundElementId,
                (id, nativeUid) => _coordinator.ReadAcceptedIdentityForWrite(documentKey, id, nativeUid),
                (id, nativeUid, uid) => _coordinator.ConfirmUidWrite(documentKey, id, nativeUid, uid)),
            () => token.IsCancellationRequested || passDeadline.Expired(_clock.Now));
        if (outcome.Surfaced.Count > 0)
        {
            _log.Warning(
                "forward apply: Revit refused {Count} uid refresh(es), each reported as a finding: {Refusals}",
                outcome.Surfaced.Count,
                string.Join("; ", outcome.Surfaced.Select(finding => finding.Element + ": " + finding.Reason)));
        }
        if (outcome.Finished && outcome.Surfaced.Count == 0)
            _uidsCheckedSnapshot[documentKey] = snapshot;
    }

    /// <summary>
    /// The drain reconcile: identity re-binding for the open document, the
    /// GUID-index sweep, and its stall guard. Returns null when the pass
    /// stops here (the reconcile is not ready yet).
    /// </summary>
    private ReconciledPass? ReconcileTheDocument(
        OperationGuard? guard,
        CancellationToken token,
        Document? document,
        string? documentKey,
        PassDeadline passDeadline)
    {
        // The sweep key is set only when the pass document is the App's current document;
        // otherwise sweep and inbox work use null.
        string? sweepDocumentKey = (document is not null && RevitDocumentKeys.IsSameDocument(document, App.CurrentDocument, _log))
            ? documentKey
            : null;
        // The inbox is applied again after the reconcile and after the divergence check, so
        // baselines that arrive during the pass are taken before the next step.
        _readBaselineInbox.Apply(sweepDocumentKey);
        _forwardEchoes.BeginPass(documentKey);
        if (sweepDocumentKey is not null)
            App.CurrentReverseListener?.RequestFirstSweepIfNeeded(sweepDocumentKey);
        int guidIndexCursorBefore = _guidIndexCursor.Position;
        // A carried reconciliation snapshot for this key skips a repeat reconcile.
        ModelSnapshot? reconciliationSnapshot = _reconcileCarry.Reuse(documentKey, _coordinator.LatestSnapshot);
        // Ready without further work when there is no document, a carried snapshot, or the
        // document is already reconciled.
        bool ready = document is null || reconciliationSnapshot is not null || RevitDocumentKeys.IsSameDocument(document, _reconciledFor, _log);
        bool recoveryAwaitingEvidence = false;
        bool reconciledThisPass = false;
        if (!ready && !token.IsCancellationRequested)
        {
            ready = ReconcileExistingIfNeeded(document, documentKey, _coordinator.LatestSnapshot, token, passDeadline, out reconciliationSnapshot, out recoveryAwaitingEvidence);
            if (reconciliationSnapshot is not null && documentKey is not null)
            {
                _reconcileCarry.Store(documentKey, reconciliationSnapshot);
                reconciledThisPass = true;
            }
        }
        _readBaselineInbox.Apply(sweepDocumentKey);
        // The GUID sweep counts as in progress only while a document is being indexed and no
        // reconciliation snapshot came back.
        bool guidSweepInProgress = _guidIndexDocument is not null && reconciliationSnapshot is null;
        SweepStallOutcome guidSweepOutcome = _guidSweepStallGuard.RecordPass(
            guidSweepInProgress,
            _guidIndexCursor.Position != guidIndexCursorBefore);
        if (guidSweepOutcome.JustReachedLimit)
            _log.Warning("[apply] GUID-index sweep made no progress for {Count} consecutive passes — pausing its re-raise until a new event (a snapshot, a document switch, a reconcile invalidation) revives it", GuidSweepStallPassLimit);
        bool reconcileInProgress = guidSweepOutcome.StillInProgress;
        // Not ready: ask any parked mass-delete question, keep Busy on while follow-up is needed,
        // and re-raise unless a recovery waits for evidence.
        if (!ready)
        {
            AskAboutParkedMassDelete();
            bool halted = guard?.IsHalted ?? false;
            bool followUpNeeded = _coordinator.HasPendingWork() || reconcileInProgress;
            App.Busy?.Observe(followUpNeeded && !halted);
            if (followUpNeeded && !recoveryAwaitingEvidence)
                RequestNextPassOrDefer(guard);
            _passExit = PassExit.Reconciling;
            return null;
        }

        Phases.Mark(ReconcilePhase);
        return new ReconciledPass(
            sweepDocumentKey, reconciliationSnapshot, reconciledThisPass, reconcileInProgress);
    }

    /// <summary>
    /// Dependency holds, the divergence judge, the changed-grid check, the
    /// reconcile sweep hold and the deferred reads, in that order, before the
    /// drain's writes. Returns false when the pass is held.
    /// </summary>
    private bool TryClearWriteHolds(CancellationToken token, Document? document, string? documentKey, string? sweepDocumentKey, PassDeadline passDeadline, out bool readsLeftByTheDeadline)
    {
        if (document is not null && documentKey is not null)
        {
            IReadOnlyCollection<string>? dependencyHolds =
                App.CurrentReverseListener?.RefreshDependencyHolds(document, documentKey);
            // Missing dependency evidence stops the pass with an exception rather than letting it
            // write.
            if (dependencyHolds is null)
                throw new InvalidOperationException("Native dependency evidence is unavailable.");
            if (dependencyHolds.Count > 0)
            {
                App.ReportNativeOperationHold?.Invoke(
                    document,
                    NativeOperationHoldNotice.ForHeldDependencies(dependencyHolds));
            }
        }
        Phases.Mark("dependencies");

        // True when the coordinator finds diverged bindings whose writes must wait for the reverse
        // drain; it makes the sweep gate treat the document as undrained.
        bool divergedWritesAwaitTheDrain = document is not null
            && documentKey is not null
            && !token.IsCancellationRequested
            && _coordinator.JudgeDivergedBindings(passDeadline, _readBaseline.Undrained(documentKey));

        if (!token.IsCancellationRequested)
            RequestReconcileForChangedGrids(sweepDocumentKey, passDeadline);

        _readBaselineInbox.Apply(sweepDocumentKey);

        if (HoldsForTheReconcileSweep(sweepDocumentKey, divergedWritesAwaitTheDrain))
        {
            AskAboutParkedMassDelete();
            _passExit = PassExit.HeldForSweep;
            readsLeftByTheDeadline = false;
            return false;
        }
        Phases.Mark("diverged");

        // Runs after the sweep gate and before the deferred reads, with the creator's pass
        // preservation.
        RevitDestructiveRequalification.Run(
            document,
            _coordinator,
            _creator.PassPreservation);

        // Overdue read fields are taken before the pass's own writes load,
        // within the pass deadline.
        readsLeftByTheDeadline = document is not null
            && documentKey is not null
            && !token.IsCancellationRequested
            && !RevitReverseReadBaselines.ReadDeferred(
                document, _readBaseline, documentKey, _trackedFieldReader, passDeadline, _clock,
                _log, _coordinator.SnapshotHeldReadFields(documentKey, null));
        Phases.Mark("deferredReads");
        return true;
    }

    /// <summary>
    /// Level bookkeeping that needs no other pass state: the drain's level
    /// completion, snapshot validation, and the first-sight level span.
    /// </summary>
    private void BeginLevelPhases(
        Document? document,
        string? documentKey,
        ModelSnapshot? levelSnapshot)
    {
        _levelProvisioner.Completion.Begin(
            documentKey,
            levelSnapshot?.BaseHash);
        // Validated once per pass before any level work.
        if (levelSnapshot is not null)
            ElementBindingIdentity.ValidateSnapshot(levelSnapshot);

        RecordLevelSpanOnFirstSight(document);
    }

    /// <summary>
    /// Yields before the write batch when the pass is canceled or its deadline
    /// asks for it, and re-raises the next pass.
    /// </summary>
    private bool YieldsBeforeWrites(
        OperationGuard? guard,
        CancellationToken token,
        PassDeadline passDeadline,
        bool reconciledThisPass)
    {
        if (token.IsCancellationRequested
            || PassProgress.YieldBeforeWrites(
                passDeadline.Expired(_clock.Now), reconciledThisPass))
        {
            if (!token.IsCancellationRequested)
                RequestNextPassOrDefer(guard);
            _passExit = PassExit.Yielded;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Drains picks together with each element's standing family and type. Each payload is enqueued
    /// with a callback that restores it if it goes undelivered; an enqueue that throws restores it
    /// at once.
    /// </summary>
    private void PostHostTypePicks()
    {
        HostTypePicks? collector = _hostTypePicks;
        Document? pickDocument = _passDocument;
        if (collector is null || pickDocument is null || !pickDocument.IsValidObject)
            return;
        ReverseSession? session = _sessionAccessor?.Invoke();
        BackgroundSender? sender = App.CurrentSender;
        if (session is null || sender is null)
            return; // the next pass, with the session present, posts the drain
        foreach ((HostTypePickEvent payload, long elementId) in collector.Drain(
            id => StandingType(pickDocument, id)))
        {
            try
            {
                sender.Enqueue(session.Client.PrepareHostTypePick(
                    session.SessionId, session.SessionToken, payload,
                    undelivered => collector.Restore(undelivered, elementId)));
            }
            catch (InvalidOperationException exception)
            {
                _log.Warning(
                    exception,
                    "[apply] type pick for {Type} not sent; the next pass sends it",
                    payload.Payload.FamilyTypeElement);
                collector.Restore(payload, elementId);
            }
        }
    }

    /// <summary>
    /// Null unless the element is a family instance with a family symbol.
    /// </summary>
    private static (string Family, string Symbol)? StandingType(Document document, long elementId)
    {
        if (document.GetElement(new ElementId(elementId)) is not FamilyInstance instance
            || instance.Symbol is not FamilySymbol type)
            return null;
        return (type.Family.Name, type.Name);
    }

    /// <summary>
    /// The per-element create/update/recreate/delete receipt log.
    /// </summary>
    private void LogAcceptedNativeWrites(IReadOnlyList<AppliedElement> outcomes)
    {
        foreach (var outcome in outcomes)
        {
            switch (outcome.Op)
            {
                case ApplyOp.Created:
                    _log.Debug("forward apply: created {Kind} ElementId={ElementId} for entity={Name} geom={Geometry}", outcome.Kind, outcome.ElementId, outcome.SourceName, outcome.Geometry);
                    break;
                case ApplyOp.Updated:
                    _log.Debug("forward apply: updated {Kind} ElementId={ElementId} for entity={Name} geom={Geometry}", outcome.Kind, outcome.ElementId, outcome.SourceName, outcome.Geometry);
                    break;
                case ApplyOp.Recreated:
                    _log.Debug("forward apply: recreated {Kind} ElementId={ElementId} (was {PrevId}) for entity={Name} geom={Geometry}", outcome.Kind, outcome.ElementId, outcome.PreviousElementId, outcome.SourceName, outcome.Geometry);
                    break;
                case ApplyOp.Deleted:
                    _log.Information("forward apply: deleted {Kind} ElementId={ElementId} for entity={Name}", outcome.Kind, outcome.ElementId, outcome.SourceName);
                    break;
            }
        }

        // Element costs are logged once, after the receipts.
        _log.Debug("[apply] element cost ms: {ElementCosts}", _coordinator.DescribeElementCosts());
    }

    /// <summary>
    /// Logs the exit reason (with the reconcile wait only for Reconciling exits) and the drain
    /// summary, then settles the update with whether a next pass was requested and the blocked
    /// level names.
    /// </summary>
    private void EndPassBookkeeping()
    {
        string? passExitReason = _passExits.Record(
            _passExit, _passExit == PassExit.Reconciling ? _reconcileWait : null);
        if (passExitReason is not null)
            _log.Information(passExitReason);

        LogDrainSummary(_drainTiming.PassEnded(_passApplied, _passRequestedNext));

        _coordinator.SettleUpdateAfterPass(
            _passRequestedNext,
            _levelProvisioner.Completion.BlockedNames());
    }

    /// <summary>
    /// Logs only when drain timing ended a drain and returned its summary.
    /// </summary>
    private void LogDrainSummary(ApplyDrainSummary? drain)
    {
        if (drain is null)
            return;
        string phases = _drainPhases.Take(10);
        _log.Information(
            "[apply] native apply drain done: passes={Passes} elementsApplied={Applied} insideExecuteMs={InsideMs:F0} wallMs={WallMs:F0} pendingCount={PendingCount} blockedCount={BlockedCount} phases: {DrainPhases}",
            drain.Passes, drain.ElementsApplied, drain.InsideExecute.TotalMilliseconds, drain.Wall.TotalMilliseconds, _coordinator.PendingCount(), _coordinator.BlockedCount(_levelProvisioner.Completion.BlockedNames()), phases);
    }

    /// <summary>
    /// Implements the mass-delete breaker's confirmation half: in a real
    /// session (no verifier on the line), asks a modal dialog before the
    /// native deletes land, and records the answer.
    /// </summary>
    private void AskAboutParkedMassDelete()
    {
        // Taking the question removes it from the coordinator; a dialog that throws puts it back
        // below.
        MassDeleteHold? hold = _coordinator.TakeMassDeleteQuestion();
        if (hold is null)
            return;
        // Delivered before the confirmation dialog, so the findings are
        // visible while the modal is open.
        FlushInapplicableIntents();

        // A verifier has no one at the dialog: its directive names the answer.
        if (App.VerifierModeEnabled)
        {
            _log.Information(
                "[apply] mass-delete breaker: {Deletes} of {Bound} bound deletes parked (baseHash={BaseHash}); verifier mode asks no modal — answer with the mass-delete directive",
                hold.Names.Count, hold.BoundCount, hold.BaseHash);
            return;
        }
        bool confirmed;
        try
        {
            confirmed = OperationConfirmationDialog.Confirm(
                MassDeletePrompts.Confirmation(hold.Names.Count, hold.BoundCount));
        }
        catch (Exception)
        {
            // Park the question again so a later pass re-asks.
            _coordinator.ReleaseMassDeleteQuestion(hold);
            throw;
        }
        // The answer is recorded against the design's base hash; recorded reports whether the
        // coordinator accepted it.
        bool recorded = confirmed
            ? _coordinator.ConfirmMassDelete(hold.BaseHash)
            : _coordinator.DeclineMassDelete(hold.BaseHash);
        FlushInapplicableIntents();
        _log.Warning(
            "[apply] mass-delete breaker: asked to remove {Deletes} of {Bound} bound elements (ratio {Ratio:F2}) baseHash={BaseHash} answer={Answer} recorded={Recorded}",
            hold.Names.Count, hold.BoundCount, hold.Ratio, hold.BaseHash,
            confirmed ? MassDeleteAnswer.Confirmed : MassDeleteAnswer.Declined, recorded);
    }

    /// <summary>
    /// With no guard the pass is requested directly. With one, RunOrDefer may postpone it on this
    /// channel, and a failure then is logged rather than thrown.
    /// </summary>
    private void RequestNextPassOrDefer(OperationGuard? guard)
    {
        if (guard is null)
        {
            RequestNextPass();
            return;
        }

        guard.RunOrDefer(Channel, () =>
        {
            try
            {
                RequestNextPass();
            }
            catch (Exception exception)
            {
                _log.Error(exception, "[apply] could not re-raise the next pass; pending work waits for the next model change");
            }
        });
    }

    /// <summary>
    /// Marks the pass as having requested a follow-up, then raises through the waker, or raises
    /// directly and wakes the message loop when there is no waker.
    /// </summary>
    private void RequestNextPass()
    {
        _passRequestedNext = true;
        if (_continuationWaker is not null)
        {
            _continuationWaker.Wake(RaiseContinuation);
            return;
        }

        RaiseContinuation();
        App.WakeRevitMessageLoop();
    }

    private void RaiseContinuation()
    {
        RaisePass("RequestNextPass");
    }

    /// <summary>
    /// The orchestrated-applying gate: no forward write to the document runs
    /// while its reverse sweep is undrained, or while a Project Information
    /// post is in flight.
    /// </summary>
    private bool HoldsForTheReconcileSweep(
        string? documentKey,
        bool divergedWritesAwaitTheDrain)
    {
        bool sweepPending = documentKey is not null && _readBaseline.SweepPending(documentKey);
        bool humanChangesUndrained = HumanChangesUndrained(documentKey) || (divergedWritesAwaitTheDrain && documentKey is not null);
        RevitReverseListener? sweep = App.CurrentReverseListener;
        bool capturedHumanEdits = sweep is not null && sweep.HasCapturedHumanEdits;
        ReconcileSweepHoldStep step = _sweepHold.Next(
            humanChangesUndrained,
            capturedHumanEdits,
            sweep is not null && sweep.SweepWillSettle,
            ProjectInformationPostInFlight(documentKey));
        if (step.NewEpisode && step.HeldForRootPostOnly)
        {
            _log.Information(
                "[apply] holding forward writes to {Document} until the server acknowledges an in-flight Project Information post (a pass writing Project Information cannot record its read-back while that post is in flight)",
                documentKey);
        }
        else if (step.NewEpisode && step.Holds)
        {
            // Reason priority: a pending sweep first, then captured edits or diverged writes, then
            // a first read not yet done.
            string reason = sweepPending
                ? "its reconcile sweep has posted it (a write now would make the sweep post Revit's synthesized values as a person's edit)"
                : capturedHumanEdits || divergedWritesAwaitTheDrain
                ? "the reverse drain has read the person's change on screen"
                : "the reverse drain has read it once (a new or reopened document starts undrained, and no write's read-back can be recorded until then)";
            if (step.State == ReconcileSweepHoldState.Stalled)
            {
                _log.Information(
                    "[apply] holding every forward write to {Document} until {Reason}; drain state: undrained={Undrained}, sweepPending={SweepPending}, capturedHumanEdits={Captured}, reverse channel={Channel} — it will not drain the document now (no session yet, its lap was called dead, it holds at a gate, its drain stopped making progress, or there is no reverse channel), so the pass stays held until a session attach, a reconnect, a person's change or a new design runs it again",
                    documentKey,
                    reason,
                    humanChangesUndrained,
                    sweepPending,
                    capturedHumanEdits,
                    sweep is null ? "none" : "stalled");
            }
            else
            {
                _log.Information(
                    "[apply] holding every forward write to {Document} until {Reason}; drain state: undrained={Undrained}, sweepPending={SweepPending}, capturedHumanEdits={Captured}",
                    documentKey,
                    reason,
                    humanChangesUndrained,
                    sweepPending,
                    capturedHumanEdits);
            }
        }
        if (step.NeedsDrainContinuation)
            sweep?.RequestDrainContinuation();
        return step.Holds;
    }

    /// <summary>
    /// Whether the document's reserved read work is unread — the full reconcile
    /// sweep or a deferred read baseline.
    /// </summary>
    private bool HumanChangesUndrained(string? documentKey)
        => documentKey is not null && _readBaseline.Undrained(documentKey);

    private bool ProjectInformationPostInFlight(string? documentKey)
        => documentKey is not null
            && _readBaseline.ProjectInformationPostInFlight(documentKey);

    /// <summary>
    /// True when reads are undrained or a Project Information post waits for its receipt;
    /// ResumeAfterSweepHold passes this to the hold.
    /// </summary>
    private bool AwaitsDrainOrRootReceipt(string? documentKey)
        => HumanChangesUndrained(documentKey) || ProjectInformationPostInFlight(documentKey);

    /// <summary>
    /// Delivers any parked inapplicable intents.
    /// </summary>
    public void FlushInapplicableIntents()
    {
        PostInapplicableIntentReport();
    }

    /// <summary>
    /// Logs the work that was pending when the session was abandoned; logs
    /// nothing when nothing was pending.
    /// </summary>
    public void ReportAbandonedBacklog(string how)
    {
        string? count = ForwardApplyReport.AbandonedBacklogLine(_coordinator.PendingCount(), how);
        if (count is not null)
        {
            _log.Warning(
                "forward apply: {Backlog} — those elements are not in the model",
                count);
        }
    }

    /// <summary>
    /// Keys of every open document; documents without a key are skipped, and a failed enumeration
    /// returns null.
    /// </summary>
    private IReadOnlyCollection<string>? OpenDocumentKeys(UIApplication app)
    {
        try
        {
            var keys = new List<string>();
            foreach (object value in app.Application.Documents)
            {
                string? key = RevitDocumentKeys.KeyFor((Document)value, _log);
                if (key is not null)
                    keys.Add(key);
            }
            return keys;
        }
        catch (Exception exception)
        {
            _log.Warning(exception, "open-document enumeration failed; closed-document reconcile stays inert this pass");
            return null;
        }
    }

    /// <summary>
    /// Warnings are attributed to authored intents only after a commit.
    /// A rolled-back pass still contributes the tally, but its divergences
    /// never reach authored-intent routing.
    /// </summary>
    private void ReportCapturedWarnings(Document? document, string? baseHash, bool committed)
    {
        // Draining empties the pass capture, so each batch is reported once.
        CapturedWarningBatch batch = RevitCreatorSupport.Warnings.Drain();
        if (batch.IsEmpty)
            return;
        if (batch.TallyByFailureId.Count > 0)
        {
            _log.Information(
                "forward apply: Revit warning review: {Total} observations this pass: {Tally}",
                batch.TallyByFailureId.Values.Sum(),
                string.Join(", ", batch.TallyByFailureId
                    .OrderByDescending(e => e.Value)
                    .Select(e => $"{e.Key}={e.Value}")));
        }
        Func<long, string?> ownedName = OwnedElementName.ResolverFor(_coordinator, _ledger, RevitDocumentKeys.KeyFor(document, _log));
        // Findings come only from committed passes with a document and a sink; a rolled-back pass
        // still posts its tally and digest.
        IReadOnlyList<InapplicableIntent> warningFindings = committed && document is not null
            && _inapplicableIntents is not null
                ? WarningIntentPolicy.Intents(
                    batch.Divergences,
                    RevitWarningIntentRules.ByFailureId,
                    ownedName)
                : Array.Empty<InapplicableIntent>();
        foreach (InapplicableIntent warningFinding in warningFindings)
        {
            _log.Information(
                "forward apply: Revit WARNING diverges from intent on {Key}: {Reason}",
                warningFinding.Key, warningFinding.Actual);
            _inapplicableIntents!.Report(warningFinding);
        }
        WarningReviewDigest digest = WarningReviewDigest.Build(
            batch,
            ownedName,
            committed,
            RevitWarningIntentRules.ByFailureId,
            id => document?.GetElement(new ElementId(id))?.UniqueId,
            warningFindings)
            with { RelatedErrorKeys = _inapplicableIntents?.PendingErrorKeys() ?? Array.Empty<string>() };
        PostWarningReview(digest, baseHash, committed);
        // Dropped counts warnings beyond the capture limit.
        if (batch.Dropped > 0)
        {
            _log.Warning(
                "forward apply: {Dropped} allow-listed warning(s) exceeded the per-pass capture limit and were not reported",
                batch.Dropped);
        }
    }

    /// <summary>
    /// Sends the inapplicable-intent report to the session, after the host
    /// type picks. With no session or sender the batch goes back to the inbox.
    /// </summary>
    private void PostInapplicableIntentReport()
    {
        PostHostTypePicks();
        if (_inapplicableIntents is null)
            return;
        InapplicableIntentBatch batch = _inapplicableIntents.Drain();
        if (batch.IsEmpty)
            return;
        ReverseSession? session = _sessionAccessor?.Invoke();
        BackgroundSender? sender = App.CurrentSender;
        if (session is null || sender is null)
        {
            // A drain with no sender must not lose the intents.
            _inapplicableIntents.Restore(batch);
            return;
        }
        // The sink and logger are captured as locals for the send delegate, which runs later on
        // the sender.
        ListInapplicableIntentSink sink = _inapplicableIntents;
        ILogger log = _log;
        sender.Enqueue(new SendItem(
            SendPriority.Control, "inapplicable-intent-report",
            async ct =>
            {
                SendResult result = await InapplicableIntentReportSend.SendAsync(
                    sink,
                    batch,
                    async (current, token) =>
                    {
                        using HttpResponseMessage response = await session.Client.PostInapplicableIntentsAsync(
                            session.SessionId, session.SessionToken, current, token).ConfigureAwait(false);
                        return await SendResult.OfResponseAsync(response, token).ConfigureAwait(false);
                    },
                    ct).ConfigureAwait(false);
                // An undelivered report is logged as resent next pass.
                if (result.Outcome != SendOutcome.Delivered)
                    log.Warning(
                        "[apply] inapplicable-intent report not delivered ({Outcome}: {Reason}); the next pass resends it",
                        result.Outcome, result.Reason);
                return result;
            }));
    }

    /// <summary>
    /// The snapshot the native pass completed, or null when the update is not
    /// complete yet.
    /// </summary>
    private ModelSnapshot? CompletedNativeSnapshot(
        ModelSnapshot proposal,
        bool hostCommitted,
        bool canceled)
    {
        // Outstanding pin work, or an owed full read outside the unverified pace, is passed as
        // unfinished work.
        return _coordinator.CompleteUpdate(
            proposal,
            hostCommitted,
            canceled,
            PinWorkOutstanding(_passDocument is not null) || (CheckpointContinuation.OwesFullRead && !_passPace.Unverified),
            _levelProvisioner.Completion.BlockedNames());
    }

    /// <summary>
    /// Level names observed blocking for this document and base hash.
    /// </summary>
    internal IReadOnlySet<string> ObservedLevelBlockers(
        string? documentKey,
        string? baseHash)
        => _levelProvisioner.Completion.ObservedBlockedNames(
            documentKey,
            baseHash);

    /// <summary>
    /// Metadata and write access follow the Revit element Lanlafen AI owns, not
    /// DSL-name coincidence.
    /// </summary>
    internal Func<long, bool> NativeMetadataOwnership(Document document)
    {
        // A document without a key owns nothing.
        string? documentKey = RevitDocumentKeys.KeyFor(document, _log);
        if (documentKey is null)
            return _ => false;

        Func<long, bool> owns = _coordinator.CreateOwnershipSnapshot(documentKey);
        Func<string, bool> mayWrite = _coordinator.CreateNativeMetadataWritePolicy(documentKey);
        // An element may be written only when every fingerprint naming it passes the metadata
        // write policy and the element is owned. Example: element 7 with fingerprints a and b,
        // under a policy allowing only a, gives false. Fingerprints are read once, when the
        // function is made.
        Dictionary<long, bool> allowed = _coordinator.SnapshotAppliedFingerprints()
            .GroupBy(pair => pair.Value.ElementId)
            .ToDictionary(
                group => group.Key,
                group => group.All(pair => mayWrite(pair.Key)));
        return id => allowed.GetValueOrDefault(id) && owns(id);
    }

    /// <summary>
    /// The design's type authority for elements of this document.
    /// </summary>
    internal Func<long, TypeAuthority?> DesignTypeAuthority(Document document)
        => _coordinator.CreateTypeAuthoritySnapshot(RevitDocumentKeys.KeyFor(document, _log));

    /// <summary>
    /// Binds the attach's project-connection request, asked when a pass finds
    /// the document not yet connected to its project.
    /// </summary>
    public void BindProjectConnectionRetry(Func<Document, NativeOperationHoldNotice?> requestProjectConnection)
    {
        ArgumentNullException.ThrowIfNull(requestProjectConnection);
        _requestProjectConnection = requestProjectConnection;
    }

    /// <summary>
    /// Falls back to the pending notice when no retry is bound or the retry returns null.
    /// </summary>
    private void HoldForProjectConnection(Document document)
    {
        _log.Information(
            "[apply] '{Document}' is not connected to its Lanlafen AI project yet (no project stamp) — writing nothing until the stamp is written; asking the attach to resume the connection",
            document.Title);
        App.Busy?.Observe(false);
        ReportHold(
            document,
            _requestProjectConnection?.Invoke(document) ?? ProjectConnectionRetry.PendingNotice);
    }

    /// <summary>
    /// Settles the native work of a rolled-back pass with the coordinator.
    /// </summary>
    private FailedPassSettlement SettleFailedChange(
        Document document,
        ModelSnapshot? attemptedProposal,
        Exception failure)
    {
        // With no key the document is not current and nothing is settled.
        string? documentKey = _passDocumentKey;
        if (documentKey is null)
            return FailedPassSettlement.NotCurrent;
        FailedPassSettlement settlement = _coordinator.SettleFailedPass(
            attemptedProposal,
            documentKey,
            RevitDocumentWriteGuard.CaptureAuthorization(document),
            failure);
        if (settlement != FailedPassSettlement.HeldOutElements
            && settlement != FailedPassSettlement.HeldOutStep)
        {
            NativeElementRefusedException? native =
                NativeElementRefusedException.FirstIn(failure);
            // Only a design element can be named, so a refused element that
            // maps to none makes the whole change wait. Say that plainly.
            if (native?.SourceNames is { Count: 0 })
            {
                _log.Warning(
                    "[apply] the failed pass names {Element} but no design element, so the whole change waits",
                    native.Element.Describe());
            }
        }
        if (settlement == FailedPassSettlement.NotCurrent)
        {
            _log.Information(
                "[apply] the failed pass had no current design to park; a newer design is tried as usual");
        }
        return settlement;
    }

    /// <summary>
    /// Returns false when a reconcile is required but cannot yet run
    /// (no project snapshot); the pass defers instead of writing duplicates.
    /// </summary>
    private bool ReconcileExistingIfNeeded(Document? document, string? documentKey, ModelSnapshot? snapshot, CancellationToken token, PassDeadline deadline, out ModelSnapshot? reconciliationSnapshot, out bool recoveryAwaitingEvidence)
    {
        reconciliationSnapshot = null;
        recoveryAwaitingEvidence = false;
        // Already reconciled, or no document: ready, with nothing carried.
        if (document is null || RevitDocumentKeys.IsSameDocument(document, _reconciledFor, _log))
            return true;

        // A different document restarts the GUID sweep from nothing.
        if (!RevitDocumentKeys.IsSameDocument(document, _guidIndexDocument, _log))
        {
            _guidIndexDocument = document;
            ResetGuidIndexSweep();
        }

        // With no design yet (none read, or the service's model with no base hash), the pass is not
        // ready and defers instead of creating duplicates or writing what no checkpoint can accept.
        if (snapshot is null || string.IsNullOrEmpty(snapshot.BaseHash))
        {
            _reconcileWait = "no design yet";
            return false;
        }

        try
        {
            // A missing key, project id or reverse listener shows a project-connection hold and
            // waits for evidence, so no re-raise follows.
            if (documentKey is null
                || string.IsNullOrEmpty(snapshot.ProjectId)
                || App.CurrentReverseListener is not { } reverseListener)
            {
                App.ReportNativeOperationHold?.Invoke(
                    document,
                    new NativeOperationHoldNotice(
                        NativeOperationHoldReason.ProjectConnectionPending,
                        "The document has no project binding or reverse listener yet.",
                        null));
                recoveryAwaitingEvidence = true;
                _reconcileWait = "no project binding or reverse listener";
                return false;
            }
            // Recovery decides whether the saved checkpoint lets the pass seed forward.
            SavedRecoveryGate recovery = reverseListener.RecoverSavedCheckpoint(
                document,
                documentKey,
                snapshot.ProjectId,
                _trackedFieldReader,
                RevitDocumentWriteGuard.OpenWasObserved(document));
            // The saved-changes notice shows only when seeding is refused and recovery does not
            // await its own operation; otherwise the hold is cleared.
            App.ReportNativeOperationHold?.Invoke(
                document,
                recovery.MaySeedForward || recovery.AwaitsItsOwnOperation
                    ? null
                    : SavedChangesNotice(document, recovery));
            if (!recovery.MaySeedForward)
            {
                // A delayed recovery also holds seeding until the next change.
                if (recovery.Status == SavedRecoveryStatus.Delayed)
                    _coordinator.HoldSeedingUntilChange();
                recoveryAwaitingEvidence = true;
                _reconcileWait =
                    $"saved-checkpoint recovery {recovery.Status}" +
                    $"{(recovery.AwaitsItsOwnOperation ? " (awaits its own operation)" : "")}: {recovery.Reason}";
                return false;
            }
            // A due accepted-model record must land before seeding.
            if (!RecordAcceptedModelIfDue(document, reverseListener))
            {
                recoveryAwaitingEvidence = true;
                _reconcileWait = "the model a person accepted could not be recorded";
                return false;
            }
            // The recovered checkpoint's snapshot, when present, drives the index and seeding in
            // place of the latest design.
            ModelSnapshot verifiedSnapshot = recovery.Checkpoint?.Snapshot ?? snapshot;
            // An unfinished index defers seeding to the next pass, whose sweep continues where
            // this one stopped.
            if (!AdvanceIfcGuidIndex(document, verifiedSnapshot, token, deadline))
            {
                _reconcileWait = "IFC-GUID index paused at the pass deadline";
                return false;
            }
            HashSet<long> ambiguousIds = new();
            // Restored import bindings return ambiguous ids, and unstamped non-parameter GUID
            // holders join them.
            foreach (long id in RevitImportBindings.Restore(
                         document, verifiedSnapshot, _coordinator, _guidIndexInProgress,
                         _guidIndexUniqueIdsInProgress, _log))
            {
                ambiguousIds.Add(id);
            }
            foreach (long id in _unstampedGuidElementIdsInProgress)
                ambiguousIds.Add(id);
            RevitFlooringCovering.HoldIncompatibleIdentities(document, verifiedSnapshot, _guidIndexInProgress, _coordinator, documentKey);
            IReadOnlyDictionary<string, AppliedBaselineRecord> persistedBaselines =
                AppliedBaselineStorage.Read(document, warning => _log.Warning("{AppliedBaselines}", warning));
            AcceptedCheckpoint? accepted = recovery.Checkpoint;
            // With an accepted checkpoint, seeding starts from it and is told which unique ids
            // recovery reflected as deleted; otherwise it matches the design against existing
            // elements through the GUID and UniqueId indexes.
            IReadOnlyList<ReconciledBinding> reconciledBindings = accepted is not null
                ? _coordinator.SeedFromAcceptedCheckpoint(
                    accepted,
                    documentKey,
                    RevitAcceptedCheckpointCoordinator.RequiredNativeDocumentKey(document),
                    _guidIndexInProgress,
                    persistedBaselines,
                    _guidIndexUniqueIdsInProgress,
                    ambiguousIds,
                    recovery.ReflectedDeletedNativeUniqueIds.ToHashSet(StringComparer.Ordinal),
                    _ambiguousGuidsInProgress)
                : _coordinator.SeedFromExisting(
                    verifiedSnapshot, _guidIndexInProgress, persistedBaselines, _guidIndexUniqueIdsInProgress,
                    ambiguousIds, _ambiguousGuidsInProgress);
            var naturalKeyByName = new Dictionary<string, ElementBindingIdentity>(StringComparer.Ordinal);
            // Pending deletions are restored as bindings too, and their recorded identities take
            // the place of snapshot-derived ones.
            if (accepted is not null && accepted.PendingDeletions is { Count: > 0 })
            {
                IReadOnlyList<ReconciledBinding> deletedBindings =
                    RevitAcceptedCheckpointDeletionRestore.Restore(
                        document,
                        accepted,
                        snapshot,
                        _coordinator,
                        persistedBaselines);
                reconciledBindings = [.. reconciledBindings, .. deletedBindings];
                foreach (NativeCheckpointEntry entry in accepted.PendingDeletions)
                    naturalKeyByName.Add(entry.SourceName, entry.BindingIdentity);
            }
            // Baselines are matched to the reconciled names before the stamp loads are built.
            persistedBaselines = AppliedBaselineWrite.MatchReconciledNames(persistedBaselines, reconciledBindings);
            List<PersistedStampLoad> stampLoads = new(reconciledBindings.Count);
            foreach (ReconciledBinding binding in reconciledBindings)
            {
                // A pending deletion's identity wins; otherwise the snapshot supplies it.
                ElementBindingIdentity stableIdentity = naturalKeyByName.GetValueOrDefault(binding.SourceName)
                    ?? ElementBindingIdentity.ForSnapshot(verifiedSnapshot, binding.SourceName);
                _ledger.RecordCreated(binding.ElementId, stableIdentity);
                stampLoads.Add(PersistedStampLoad.ForBinding(
                    document,
                    _coordinator,
                    binding,
                    stableIdentity.ServerKey,
                    persistedBaselines,
                    recovery.DistrustedSourceNames.Contains(binding.SourceName),
                    naturalKeyByName.ContainsKey(binding.SourceName)));
            }
            // Level identities are rebuilt from the verified snapshot's levels.
            _levelProvisioner.RebuildIdentities(
                document,
                ForwardTranslator.LevelsToProvision(verifiedSnapshot));
            if (reconciledBindings.Count > 0)
            {
                _log.Information(
                    "[apply] reconciled {Count} existing element(s) to DSL entities on document open (skipping re-create)",
                    reconciledBindings.Count);
            }

            if (documentKey is not null)
            {
                // Level stamps and the whole-model root stamp are loaded once
                // per opened document, not once per pass.
                if (!RevitDocumentKeys.IsSameDocument(document, _levelStampsLoadedFor, _log))
                {
                    stampLoads.AddRange(RevitReverseReadBaselines.LevelStampLoads(document, _levelIdentities));
                    // The root entry loads the Project Information element's stamp under the
                    // Model[root] name.
                    stampLoads.Add(new PersistedStampLoad(
                        document.ProjectInformation.Id.Value,
                        "Model[root]",
                        true, false, false));
                    _levelStampsLoadedFor = document;
                }
                RevitReverseReadBaselines.LoadPersisted(document, _readBaseline, documentKey, stampLoads, _log);
            }

            if (reconciledBindings.Count > 0)
            {
                // Names changed on matched elements: the live watch set is
                // stale until the next trigger.
                App.CurrentReverseListener?.RequestReconcile();
            }

            // The latest design, not the verified one, is returned as the snapshot the writes use.
            reconciliationSnapshot = snapshot;
            return true;
        }
        catch (Exception ex)
        {
            // A failure clears the index document and sweep so the next attempt starts fresh, then
            // rethrows.
            _guidIndexDocument = null;
            ResetGuidIndexSweep();
            _log.Error(ex, "[apply] reconcile of existing elements failed; native writes remain paused until identity can be established");
            throw;
        }
    }

    /// <summary>
    /// Marks the open document reconciled for this session once the pass's
    /// native writes have landed.
    /// </summary>
    private void CompleteExistingReconcile(Document? document)
    {
        // Called after the batch applied and before the group completes.
        _reconciledFor = document;
        _reconcileCarry.Forget();
        _guidIndexDocument = null;
        ResetGuidIndexSweep();
    }

    /// <summary>
    /// Resets every per-document field of the GUID-index sweep.
    /// </summary>
    private void ResetGuidIndexSweep()
    {
        _guidIndexCursor.Reset();
        _guidIndexInProgress.Clear();
        _ambiguousGuidsInProgress.Clear();
        _unstampedGuidElementIdsInProgress.Clear();
        _guidIndexIncludesUnstamped = false;
        _guidIndexUniqueIdsInProgress.Clear();
        _guidIndexCandidateIds = null;
        _guidIndexFullScanCached = null;
    }

    private static NativeOperationHoldNotice SavedChangesNotice(
        Document document,
        SavedRecoveryGate recovery)
    {
        // Names at most NativeHoldElement.DetailNamed held elements, while the wording counts them
        // all.
        NativeHoldElement[] nativeElements = recovery.HoldNativeUniqueIds
            .Select(uniqueId => RevitNativeHoldElement.Of(document, uniqueId))
            .OfType<NativeHoldElement>()
            .Take(NativeHoldElement.DetailNamed)
            .ToArray();
        // A settled, delayed recovery asks for read-back of manual edits and may let a person
        // accept them; every other case needs a save.
        NativeOperationHoldReason reason =
            recovery.Status == SavedRecoveryStatus.Delayed && recovery.Settled
                ? NativeOperationHoldReason.ManualEditsAwaitingReadback
                : NativeOperationHoldReason.SaveNeeded;
        return new NativeOperationHoldNotice(
            reason,
            NativeHoldElement.DetailNaming(recovery.Reason, nativeElements, recovery.HoldNativeUniqueIds.Count),
            nativeElements.FirstOrDefault())
        {
            CanAcceptSavedChanges = reason == NativeOperationHoldReason.ManualEditsAwaitingReadback
                && recovery.PersonMayAccept
        };
    }

    /// <summary>
    /// Recomputes whether the phase list matches only when the snapshot object changes, then
    /// reconciles phases with the names created this pass, keeping the reported findings, the write
    /// count and the read-backs.
    /// </summary>
    private void ReconcilePhases(Document document, ModelSnapshot? snapshot, IReadOnlyCollection<AppliedElement> applied)
    {
        if (snapshot is null)
            return;
        if (!ReferenceEquals(_phaseListSnapshot, snapshot))
        {
            _phaseListSnapshot = snapshot;
            _phaseListReadBack = !PhasePlan.ListMatches(snapshot.ProjectPhases, RevitTrackedFieldReader.PhaseNamesOf(document));
        }
        HashSet<string> created = new(applied
            .Where(element => element.Op == ApplyOp.Created)
            .Select(element => element.SourceName));
        RevitPhaseWrites.Outcome outcome = RevitPhaseWrites.Reconcile(
            document,
            RevitDocumentKeys.KeyFor(document, _log),
            _coordinator,
            _ledger,
            _creator,
            _inapplicableIntents,
            _phaseFindings,
            created);
        _phaseFindings = outcome.Reported;
        _passPhaseWrites = outcome.Written;
        _phaseReadBacks.UnionWith(outcome.ReadBacks);
    }

    /// <summary>
    /// Runs only when the design lists at least one level, so an empty list never deletes owned
    /// levels here.
    /// </summary>
    private void ReconcileRemovedLevelsIfNeeded(Document? document, ModelSnapshot? snapshot)
    {
        if (document is null || snapshot is null)
            return;
        try
        {
            IReadOnlyList<LevelSpec> desired = ForwardTranslator.LevelsToProvision(snapshot);
            if (desired.Count > 0)
            {
                int deleted = _levelProvisioner.DeleteOwnedLevelsAbsentFromDsl(
                    document,
                    desired,
                    ForwardTranslator.LevelsHeldOut(snapshot),
                    RemovalDeclarations.LevelNames(snapshot),
                    _inapplicableIntents);
                if (deleted > 0)
                    _log.Information("forward apply: deleted {Count} Lanlafen AI level(s) removed from the DSL", deleted);
            }
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("Required native level deletion was not accepted.", exception);
        }
    }

    /// <summary>
    /// Unpins owned elements the design wants unpinned before any geometry
    /// is written.
    /// </summary>
    private void ReconcileUnpinsBeforeGeometry(Document document, ModelSnapshot? snapshot, CancellationToken token, PassDeadline deadline)
    {
        if (snapshot is null)
            return;
        DesiredPins pins = _coordinator.CurrentDesiredPins();
        if (pins.PinnedByName.Count == 0)
            return;
        Func<long, bool> owns = _coordinator.CreateOwnershipSnapshot(RevitDocumentKeys.KeyFor(document, _log));
        List<RevitNativeAuxiliarySteps.NativePinTarget> unpins = new();
        int index = 0;
        foreach (long id in _ledger.OwnedElementIds())
        {
            if (index++ % PinReconcileSliceSize == 0
                && (token.IsCancellationRequested || deadline.Expired(_clock.Now)))
                return;
            if (ReadPinTarget(document, id, pins, owns) is { Desired: false } target)
                unpins.Add(target);
        }
        ApplyPinTargets(document, unpins, owns);
    }

    /// <summary>
    /// Null when the id has no source name or the design names no pin state for it.
    /// </summary>
    private RevitNativeAuxiliarySteps.NativePinTarget? ReadPinTarget(Document document, long id, DesiredPins pins, Func<long, bool> owns)
    {
        string? sourceName = _ledger.Resolve(id, _ => null);
        if (sourceName is null || pins.DesiredFor(sourceName) is not bool desired)
            return null;
        return PinTargetOf(document, id, sourceName, desired, owns(id));
    }

    /// <summary>
    /// Skip yields null; an unproven identity, or a missing element, throws, so no pin changes on
    /// an element whose identity is not proven.
    /// </summary>
    private RevitNativeAuxiliarySteps.NativePinTarget? PinTargetOf(Document document, long id, string sourceName, bool desired, bool owned)
    {
        PinReconcileVerdict verdict = PinReconcileIdentity.Judge(
            _coordinator.TryGetBoundElementId(sourceName),
            id,
            owned,
            () => _coordinator.IsProvablyGone(sourceName, RevitDocumentKeys.KeyFor(document, _log)));
        if (verdict == PinReconcileVerdict.Skip)
            return null;
        Element? element = verdict != PinReconcileVerdict.Unproven
            ? document.GetElement(new ElementId(id))
            : null;
        if (element is null)
            throw new InvalidOperationException("Pin reconciliation cannot prove the native identity of '" + sourceName + "'.");
        return RevitNativeAuxiliarySteps.PinTargetOf(element, desired);
    }

    /// <summary>
    /// A refusal is reported as a finding and then thrown.
    /// </summary>
    private void ApplyPinTargets(Document document, IReadOnlyList<RevitNativeAuxiliarySteps.NativePinTarget> changes, Func<long, bool> owns)
    {
        if (changes.Count == 0)
            return;
        string? refusal = RevitNativeAuxiliarySteps.ApplyPinStep(document, _creator, changes, owns);
        if (refusal is null)
            return;
        _inapplicableIntents?.Report(ForwardApplyCoordinator.PreservationRefusedInapplicableIntent(
            "Reconcile Pins", "apply requested native pin states", [refusal]));
        throw new InvalidOperationException(refusal);
    }

    /// <summary>
    /// Sweeps the sorted owned ids in slices of 500 until done, canceled or past the deadline,
    /// applying the changes gathered so far on each pass. A changed pin intent restarts a part-way
    /// lap. A finished lap marks pins synced and records the owned-set version covered; any
    /// exception resets the cursor.
    /// </summary>
    private void ReconcilePins(Document document, ModelSnapshot? snapshot, CancellationToken token, PassDeadline deadline)
    {
        long ownedSetVersion = _ledger.OwnedSetVersion;
        // No design, or no pinned names, counts as covered for the current owned set.
        if (snapshot is null)
        {
            _pinsCoveredForOwnedSetVersion = ownedSetVersion;
            return;
        }
        DesiredPins pins = _coordinator.CurrentDesiredPins();
        if (pins.PinnedByName.Count == 0)
        {
            _pinsCoveredForOwnedSetVersion = ownedSetVersion;
            return;
        }
        if (_pinReconcileCursor.Position > 0 && !ForwardApplyCoordinator.PinIntentCoveredBy(pins, _pinLapPins))
            _pinReconcileCursor.Reset();
        _pinLapPins = pins;
        try
        {
            Func<long, bool> owns = _coordinator.CreateOwnershipSnapshot(RevitDocumentKeys.KeyFor(document, _log));
            // Sorted so that a cursor position names the same id from one pass to the next.
            List<long> ids = _ledger.OwnedElementIds().Order().ToList();
            List<RevitNativeAuxiliarySteps.NativePinTarget> changes = new();
            while (!_pinReconcileCursor.Complete)
            {
                if (token.IsCancellationRequested || deadline.Expired(_clock.Now))
                    break;
                foreach (long id in _pinReconcileCursor.NextSlice(ids, PinReconcileSliceSize))
                {
                    if (ReadPinTarget(document, id, pins, owns) is { } target)
                        changes.Add(target);
                }
            }
            ApplyPinTargets(document, changes, owns);
            if (_pinReconcileCursor.Complete)
            {
                _pinReconcileCursor.Reset();
                _coordinator.MarkPinsSynced(pins);
                _pinsCoveredForOwnedSetVersion = ownedSetVersion;
            }
        }
        catch
        {
            _pinReconcileCursor.Reset();
            throw;
        }
    }

    /// <summary>
    /// PinSweepArming weighs the open document, pending pin work, the cursor position and whether
    /// the covered version matches the current owned set.
    /// </summary>
    private bool PinWorkOutstanding(bool documentOpen)
        => PinSweepArming.NeedsAnotherPass(
            documentOpen,
            _coordinator.HasPinWork(),
            _pinReconcileCursor.Position,
            _ledger.OwnedSetVersion,
            _pinsCoveredForOwnedSetVersion);

    /// <summary>
    /// Reads placement receipts, warns when the held-out count changes, publishes them to App and
    /// applies the groups. An empty receipt list applies only when the applier allows it, and then
    /// clears stamps.
    /// </summary>
    private void StampModelGroupsIfNeeded(Document document, ModelSnapshot? snapshot)
    {
        if (snapshot is null || !snapshot.HasNamedEntities())
            return;
        ModelGroupReceipts receipts = ModelGroupPlan.ReadReceipts(snapshot.Entities);
        if (!receipts.MayClearStamps && receipts.HeldOut.Count != _receiptsHeldOutLastPass)
        {
            _log.Warning(
                "model groups: {HeldOut} placement receipt(s) do not read; no instance-name stamp is cleared until every receipt reads",
                receipts.HeldOut.Count);
        }
        _receiptsHeldOutLastPass = receipts.HeldOut.Count;
        IReadOnlyList<ModelGroup> groups = receipts.Groups;
        int previousCount = App.LatestModelGroups.Groups.Count;
        App.LatestModelGroups = receipts;
        if (groups.Count == 0)
        {
            if (previousCount > 0)
            {
                _log.Warning(
                    "model groups: this model published NO placement receipts, and the last one published {Had}. Show placements will draw nothing; owned member stamps are retracted only when every receipt reads (see GROUP-PLACEMENT-NO-RECEIPT)",
                    previousCount);
            }
            if (_modelGroupApplier.ShouldApplyEmptySnapshot(previousCount, receipts.MayClearStamps))
                _modelGroupApplier.Apply(document, groups, true);
            return;
        }
        _modelGroupApplier.Apply(document, groups, receipts.MayClearStamps);
    }

    /// <summary>
    /// Needs a snapshot, a ledger with a document and a creator; failures are wrapped as not
    /// accepted.
    /// </summary>
    private void ReconcileConstraints(Document document, ModelSnapshot? snapshot)
    {
        if (snapshot is null || _constraintLedger is not { HasDocument: true } || _constraintCreator is null)
            return;
        try
        {
            _constraintCreator.Reconcile(
                document,
                _constraintLedger,
                ConstraintPlan.GovernedFrom(snapshot),
                source => _ledger.TryResolveSourceName(source, out long id) ? id : (long?)null,
                NativeMetadataOwnership(document));
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("The native relation constraints were not accepted.", exception);
        }
    }

    /// <summary>
    /// Records applied bindings in the ledger and highlight, logging receipts for each, and returns
    /// the healed elements.
    /// </summary>
    private List<HealedElement> RecordAppliedBindings(IReadOnlyList<AppliedElement> applied, ModelSnapshot? passSnapshot)
        => AppliedBindingRecorder.Record(_ledger, App.Highlight, applied, passSnapshot, LogAppliedBinding);

    private void LogAppliedBinding(AppliedElement element, bool forgotten)
    {
        LogWriteReceipt(element);
        LogOwnershipReceipt(element, forgotten);
    }

    /// <summary>
    /// Outcomes that explain a write — an identical re-sync, a rebind fault
    /// and a held-out name.
    /// </summary>
    private void LogWriteReceipt(AppliedElement element)
    {
        switch (element.Op)
        {
            case ApplyOp.Unchanged:
                _log.Debug("forward apply: {Kind} entity={Name} already current — no-op (round-trip re-sync absorbed)", element.Kind, element.SourceName);
                break;
            case ApplyOp.WrongElementType:
                _log.Error("forward apply: bound {Kind} ElementId={ElementId} for entity={Name} resolves to a DIFFERENT element type (id reused) — failing loud as an inapplicable-intent finding; no retry, no delete", element.Kind, element.ElementId, element.SourceName);
                break;
            case ApplyOp.HeldOut:
                _log.Warning("forward apply: held out {Kind} entity={Name}: {Cause}; surfaced as an inapplicable intent", element.Kind, element.SourceName, element.HeldOutCause ?? "no finding named a cause");
                break;
        }
    }

    /// <summary>
    /// One receipt per identity movement: a hand-over and an unbind.
    /// </summary>
    private void LogOwnershipReceipt(AppliedElement element, bool forgotten)
    {
        switch (element.Op)
        {
            case ApplyOp.HandedOver:
                _log.Information("forward apply: {Kind} ElementId={ElementId} handed over from entity={Name} to entity={Holder} — not deleted",
                    element.Kind, element.ElementId, element.SourceName, element.HandedTo);
                break;
            case ApplyOp.UnboundMissing:
                _log.Warning("forward apply: bound {Kind} ElementId={ElementId} for entity={Name} is gone from its own document — unbound; the create path re-materializes it if the entity is still in the DSL",
                    element.Kind, element.ElementId, element.SourceName);
                if (!forgotten)
                {
                    _log.Information("forward apply: unbind of ElementId={ElementId} for entity={Name} scoped away — the ledger record is gone or belongs to another entity (id recycled); fresh owner untouched",
                        element.ElementId, element.SourceName);
                }
                break;
        }
    }

    private RevitCheckpointContinuation CheckpointContinuation
        => _checkpointContinuation ??= new RevitCheckpointContinuation(
            _coordinator, _trackedFieldReader, _clock, _log);

    /// <summary>
    /// Reads the model in bounded slices when a full-model read is owed,
    /// before any new design applies. Returns true when it consumed the pass.
    /// </summary>
    private bool ContinueCheckpointRead(
        Document document,
        OperationGuard? guard,
        CancellationToken token,
        PassDeadline deadline)
    {
        CheckpointContinuationResult step = CheckpointContinuation.Continue(
            document, _passPace.Unverified, token, deadline, HostGap, () => HumanEditsUnread(document));
        if (!step.Handled)
            return false;
        if (step.Refusal is not null)
            ReportCheckpointReadRefusal(step.Refusal);
        else
            ReportCheckpointRead(document, guard, step.Completed);
        return true;
    }

    private void ReportCheckpointReadRefusal(string refusal)
    {
        App.Busy?.Observe(false);
        _passExit = PassExit.Reconciling;
        _reconcileWait = refusal;
    }

    /// <summary>
    /// A completed read also captures saved state. Busy stays on and the next pass is requested
    /// either way.
    /// </summary>
    private void ReportCheckpointRead(Document document, OperationGuard? guard, bool completed)
    {
        if (completed)
        {
            App.CaptureDocumentSavedState(document, null, true, false);
            Phases.Mark("settle.complete");
        }
        App.Busy?.Observe(true);
        RequestNextPassOrDefer(guard);
        _passExit = PassExit.Completed;
        if (!completed)
            Phases.Mark("settle.read");
    }

    /// <summary>
    /// Wakes the next pass when the checkpoint continuation owes work after a
    /// save.
    /// </summary>
    internal bool SettleOwedCheckpointAfterSave(Document document, bool neverSettles)
    {
        // Requests a pass when the save leaves checkpoint work owed.
        if (CheckpointContinuation.AfterSave(document, neverSettles))
            RequestNextPassOrDefer(App.CurrentGuard);
        return false;
    }

    /// <summary>
    /// End-of-pass close: when the checkpoint continuation still owes work,
    /// keeps Busy on and re-raises the next pass.
    /// </summary>
    private void SettleOwedCheckpointAtTheSyncsEnd()
    {
        if (CheckpointContinuation.EndSync(_checkpointAcceptedThisPass, _passPace.Unverified, _passExit, HostGap))
        {
            App.Busy?.Observe(true);
            RequestNextPassOrDefer(App.CurrentGuard);
        }
    }

    /// <summary>
    /// True while the document's reads are undrained, or while the reverse
    /// listener holds captured human edits.
    /// </summary>
    private bool HumanEditsUnread(Document document)
        => HumanChangesUndrained(RevitDocumentKeys.KeyFor(document, _log))
        || App.CurrentReverseListener is { HasCapturedHumanEdits: true };

    /// <summary>
    /// Post-apply tail phases: level removal, pins, phases, constraints, model
    /// groups, uid refresh and stair walks. Returns whether the pin sweep still
    /// has outstanding work.
    /// </summary>
    private bool RunTailPhases(WritingPass pass, WrittenPass written)
    {
        Document? document = pass.Document;
        CancellationToken token = pass.Token;
        PassDeadline passDeadline = pass.Deadline;
        ModelSnapshot? levelSnapshot = pass.LevelSnapshot;
        IReadOnlyList<AppliedElement> applied = written.Applied;

        HighlightController? highlight = App.Highlight;
        // Highlights refresh only when a highlight mode is on.
        if (highlight is not null && highlight.Mode != HighlightMode.Off)
            App.HighlightApplier?.Refresh();

        // Stale-level cleanup rides only the tail of a fully-converged pass.
        if (_coordinator.PendingCount() == 0 && !token.IsCancellationRequested && !passDeadline.Expired(_clock.Now))
            ReconcileRemovedLevelsIfNeeded(document, levelSnapshot);
        Phases.Mark("record");
        int pinWorkBefore = _pinReconcileCursor.Position;
        // Pins and phases run only with a document, no cancellation and an unexpired deadline; the
        // pin sweep gets a deadline 30 ms earlier.
        if (document is not null && !token.IsCancellationRequested && !passDeadline.Expired(_clock.Now))
        {
            ReconcilePins(document, levelSnapshot, token, passDeadline.Earlier(PinReconcileTailReserve));
            ReconcilePhases(document, levelSnapshot, applied);
        }
        bool pinSweepInProgress;
        // When elements landed, pin progress is not counted as a stall; otherwise the stall guard
        // counts passes that moved no pin.
        if (applied.Count > 0)
        {
            pinSweepInProgress = PinWorkOutstanding(document is not null);
        }
        else
        {
            SweepStallOutcome pinSweepOutcome = _pinSweepStallGuard.RecordPass(
                PinWorkOutstanding(document is not null),
                _pinReconcileCursor.Position != pinWorkBefore);
            if (pinSweepOutcome.JustReachedLimit)
                _log.Warning("[apply] pin reconcile made no progress for {Count} consecutive passes with nothing else landing — pausing its re-raise until a new event (a snapshot, a DSL pin edit, an owned-set change) revives it", PinSweepStallPassLimit);
            pinSweepInProgress = pinSweepOutcome.StillInProgress;
        }

        // Constraints, model groups and stair walks wait for a converged pass with no pending
        // work.
        if (document is not null && _constraintLedger is not null
            && _coordinator.PendingCount() == 0 && !token.IsCancellationRequested)
        {
            if (!passDeadline.Earlier(ConstraintReconcileTailReserve).Expired(_clock.Now))
                ReconcileConstraints(document, levelSnapshot);
        }

        if (document is not null && _coordinator.PendingCount() == 0 && !token.IsCancellationRequested)
        {
            StampModelGroupsIfNeeded(document, levelSnapshot);
        }

        if (document is not null
            && pass.DocumentKey is not null
            && written.PassSnapshot is not null
            && !token.IsCancellationRequested
            && !passDeadline.Expired(_clock.Now))
        {
            RefreshElementUids(document, pass.DocumentKey, written.PassSnapshot, token, passDeadline);
        }

        if (_coordinator.PendingCount() == 0)
            ProvisionStairWalksIfNeeded(document);

        Phases.Mark("tail");
        return pinSweepInProgress;
    }

    private PassPhaseTimes Phases
        => _phaseTimes ??= new PassPhaseTimes(_clock);

    /// <summary>
    /// Sample for the update pace's fixed-cost estimate: completed passes that
    /// accepted a batch of native elements.
    /// </summary>
    private void ObserveBatchFixedCost()
    {
        // Phase writes are subtracted: 12 applied with 2 phase writes samples 10 native elements.
        // Only completed passes with native elements, accepted or unverified, are sampled.
        int nativeElements = _passApplied - _passPhaseWrites;
        if (_passExit == PassExit.Completed && nativeElements > 0 && (_passPace.Unverified || _checkpointAcceptedThisPass))
            _batchFixedCost.Accepted(
                _passDocumentKey,
                _passPace.Unverified,
                Phases,
                _passPreparationBeforeWriting,
                nativeElements);
    }

    private bool TryApplyProposalBatch(
        ModelSnapshot proposal,
        CancellationToken token,
        Document? document,
        bool pinWorkPending,
        out IReadOnlyList<AppliedElement> applied,
        IReadOnlySet<string>? writeSelection = null)
    {
        // Also sets _passPreparationBeforeWriting, which ObserveBatchFixedCost reads.
        return (_proposalBatch ??= new RevitProposalBatch(_coordinator, _batchFixedCost, Phases))
            .Apply(proposal, token, document, _passDocumentKey, _passPace, pinWorkPending, out applied,
                out _passPreparationBeforeWriting, writeSelection);
    }

    /// <summary>
    /// Why the accepted proposal's batch cannot be accepted yet, or null.
    /// </summary>
    private string? NativeAcceptanceGap(
        ModelSnapshot proposal,
        bool canceled,
        bool @scoped = false)
        => _coordinator.BatchAcceptanceGap(proposal, canceled, @scoped ? null : HostGap());

    /// <summary>
    /// True when neither pins nor levels report a gap.
    /// </summary>
    internal bool DrawingProjectionReady => HostGap() is null;

    private string? HostGap()
    {
        // Pins are checked before levels; the first unmet one names the gap.
        if (PinWorkOutstanding(_passDocument is not null))
            return "Revit's pins are not reconciled yet.";
        return _levelProvisioner.Completion.Verified
            ? null
            : "Revit's levels are not verified yet.";
    }

    /// <summary>Posts the warnings' digest to the console session.</summary>
    private void PostWarningReview(
        WarningReviewDigest digest, string? baseHash, bool committed)
    {
        ReverseSession? session = _sessionAccessor?.Invoke();
        // With no session the target is null, and WarningReviewReporter decides what to do with
        // the digest.
        WarningReviewTarget? target = session is null
            ? null
            : new WarningReviewTarget(
                session.Client, session.SessionId, session.SessionToken,
                session.SourceProjectId);
        WarningReviewReporter.Queue(
            digest, baseHash, committed, target, App.CurrentSender,
            message => _log.Information("{WarningReview}", message),
            message => _log.Warning("{WarningReview}", message));
    }

    /// <summary>
    /// Reads the pass key when called, not when built; with no key, nothing is held.
    /// </summary>
    private Func<string, bool> ProjectInformationHeld(Document document)
        => inputs =>
        {
            string? documentKey = _passDocumentKey;
            return documentKey is not null
                && _coordinator.HoldsStep(
                    "Project Information",
                    inputs,
                    documentKey,
                    RevitDocumentWriteGuard.CaptureAuthorization(document));
        };

    /// <summary>
    /// Order: relinquish unsupported imports, project information and its metadata capture,
    /// integration parameters and fire-rating migration, unpins, levels, updated levels, grids,
    /// views, then the element batch. A superseded batch rolls back and returns null.
    /// </summary>
    private WrittenPass? WriteThePass(WritingPass pass, TransactionGroup? applyGroup)
    {
        if (pass.WriteSelection is { } selection)
            return WriteSelectedPass(pass, selection);

        Document? document = pass.Document;
        CancellationToken token = pass.Token;
        PassDeadline deadline = pass.Deadline;
        ModelSnapshot? levelSnapshot = pass.LevelSnapshot;
        RevitNativeEffectContract? metadataEffects = null;
        ModelSnapshot? passSnapshot = pass.ReconciliationSnapshot ?? levelSnapshot;
        // Relinquished imports drop their names from the ledger and are placed at the front of the
        // applied list.
        IReadOnlyList<AppliedElement> relinquished = _coordinator.RelinquishUnsupportedImports();
        foreach (AppliedElement element in relinquished)
            _ledger.ForgetSourceName(element.ElementId, element.SourceName);
        _creator.SetIdentitySnapshot(passSnapshot);

        bool rootReadBack = false;
        if (document is not null && passSnapshot is not null)
        {
            rootReadBack = RevitProjectInformation.Apply(
                document, passSnapshot, _creator, _inapplicableIntents, _log,
                ProjectInformationHeld(document)).ReadBack.Count > 0;
        }
        Phases.Mark("project.root");
        if (document is not null)
        {
            // Captured after project information is applied; CompleteWritingGroup validates native
            // effects against it.
            metadataEffects = new RevitNativePreservation(document, false).CaptureMetadata(
                [document.ProjectInformation], ProjectInformationAcceptanceSchemas.All, null);
            Phases.Mark("project.metadata");
            _creator.BindIntegrationParametersForPass();
            Phases.Mark("project.parameters");
            RevitFireRatingMigration.Run(document, _coordinator, _creator, _inapplicableIntents, _log);
        }
        Phases.Mark("projectInfo");

        // Each level and grid step checks cancellation and the deadline on its own; Execute passes
        // PassDeadline.None into the writing pass.
        if (document is not null && !token.IsCancellationRequested && !deadline.Expired(_clock.Now))
            ReconcileUnpinsBeforeGeometry(document, passSnapshot, token, deadline);
        if (!token.IsCancellationRequested && !deadline.Expired(_clock.Now))
            ProvisionLevelsIfNeeded(document, levelSnapshot);
        if (!token.IsCancellationRequested && !deadline.Expired(_clock.Now))
            ReconcileUpdatedLevelsIfNeeded(document, levelSnapshot);
        if (!token.IsCancellationRequested && !deadline.Expired(_clock.Now))
            ReextendOwnedGridsIfLevelSpanChanged(document, levelSnapshot);
        if (!token.IsCancellationRequested && !deadline.Expired(_clock.Now))
            ProvisionViewsIfNeeded(document, levelSnapshot);
        Phases.Mark("levelsViews");

        // Read before the batch, so the batch knows whether pins are still owed.
        bool pinWorkPending = PinWorkOutstanding(document is not null);
        if (document is not null)
            RevitCreatorSupport.VerifyShortCurveTolerance(document);
        Phases.Mark("shortCurve");

        IReadOnlyList<AppliedElement> applied;
        if (passSnapshot is not null)
        {
            // A failed batch rolls back the group, reports warnings uncommitted, forgets evidence,
            // requests the next pass and ends as superseded.
            if (!TryApplyProposalBatch(passSnapshot, token, document, pinWorkPending, out applied))
            {
                if (applyGroup is not null && applyGroup.GetStatus() == TransactionStatus.Started)
                    RevitOperationCommit.RollBack(document, applyGroup);
                ReportCapturedWarnings(document, passSnapshot.BaseHash, false);
                ForgetRolledBackEvidence();
                AskAboutParkedMassDelete();
                App.Busy?.Observe(pass.Guard?.IsHalted != true);
                RequestNextPassOrDefer(pass.Guard);
                _passExit = PassExit.Superseded;
                return null;
            }
            // The reconcile is marked complete right after the batch applied.
            if (pass.ReconciliationSnapshot is not null)
                CompleteExistingReconcile(document);
        }
        else
        {
            // Without a snapshot the coordinator applies its pending work directly.
            applied = _coordinator.Apply(token, document is not null, deadline, pinWorkPending);
            Phases.Mark(WritePhase);
        }

        applied = [.. relinquished, .. applied];
        Phases.Mark("writeSettlement");
        return new WrittenPass(passSnapshot, applied, metadataEffects, rootReadBack);
    }

    /// <summary>
    /// A selected write needs an open document and design, checks their levels, and treats a failed
    /// batch as superseded by throwing an incomplete exception.
    /// </summary>
    private WrittenPass WriteSelectedPass(WritingPass pass, IReadOnlySet<string> names)
    {
        Document document = pass.Document ?? throw new InvalidOperationException("The selected Revit document is closed.");
        ModelSnapshot snapshot = pass.LevelSnapshot ?? throw new InvalidOperationException("The selected design is unavailable.");
        RevitSelectedWriteScope.RequireLevels(document, snapshot, names);
        _creator.SetIdentitySnapshot(snapshot);
        RevitCreatorSupport.VerifyShortCurveTolerance(document);
        RevitNativeEffectContract metadataEffects = new RevitNativePreservation(document, false).CaptureMetadata(
            [document.ProjectInformation], ProjectInformationAcceptanceSchemas.All, null);
        if (!TryApplyProposalBatch(snapshot, pass.Token, document, false, out IReadOnlyList<AppliedElement> applied, names))
            throw new NativePassIncompleteException("A newer design arrived while the pass was writing it.");
        if (pass.ReconciliationSnapshot is not null)
            CompleteExistingReconcile(document);
        return new WrittenPass(snapshot, applied, metadataEffects, false);
    }

    /// <summary>
    /// Captures pre-pass changes, opens the group, and registers rollback restorers for
    /// constraints, bindings, ledger, group labels and baselines. Then it writes, checks scoped
    /// effects, records bindings, runs the tail phases (full passes only), completes the group,
    /// carries readings, reports and schedules.
    /// </summary>
    private void RunWritingGroup(WritingPass pass, bool readsLeftByTheDeadline)
    {
        Document? document = pass.Document;
        int pendingBefore = _coordinator.PendingCount();
        // A selected write protects every bound element of the selection from changes outside its
        // scope.
        RevitSelectedWriteScope.Protection? protectedBindings =
            document is not null && pass.WriteSelection is { } selection
                ? RevitSelectedWriteScope.ProtectOtherElements(
                    document,
                    selection.Select(name => _coordinator.TryGetBoundElementId(name)).OfType<long>())
                : null;
        _changedBeforeThePass = document is null ? null : RevitDocumentWriteGuard.ChangedSinceCheckpoint(document);
        _addedBeforeThePass = document is null ? null : RevitDocumentWriteGuard.AddedSinceCheckpoint(document);
        _creator.SetChangedBeforeThePass(_changedBeforeThePass);
        Lazy<Func<string, bool>> mayWritePeer = new(() =>
        {
            string? documentKey = pass.DocumentKey;
            if (documentKey is null)
                return _ => false;
            return _coordinator.CreateNativeLineWritePolicy(documentKey);
        });
        // An MEP peer may be written only when it is in the selection (if one exists) and the line
        // write policy, built once on first use, allows it.
        _creator.MepPeerMayWrite = name =>
            (pass.WriteSelection is null || pass.WriteSelection.Contains(name)) && mayWritePeer.Value(name);
        _creator.MepPeerSelection = pass.WriteSelection;
        if (document is not null)
        {
            RevitDocumentWriteGuard.TakeAuthoredReadingsBeforeTheFirstWrite(
                document, _coordinator.ObserveBatchPreparation, _passPace.Unverified);
        }

        // The audit starts before the group, so it observes every native effect of this pass.
        RevitNativeEffectAudit? nativeEffects = document is not null ? new RevitNativeEffectAudit(document, null) : null;
        using (TraceEndLifetime(nativeEffects, "dispose.audit"))
        {
            TransactionGroup? group = document is not null
                ? RevitDocumentWriteGuard.NewTransactionGroup(document, FennoRaTransactionName.ForApplyPass(pendingBefore))
                : null;
            using (TraceEndLifetime(group, "dispose.group"))
            {
                if (group is not null && group.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("The native apply group did not start.");
                if (group is not null)
                    _reverseReconcileRequests?.BeginNativeWrite();

                // Rollback actions are captured before writing; Watch runs all of them if the
                // group rolls back.
                Action? restoreConstraints = _constraintLedger?.CaptureRollback();
                Action restoreBindings = _coordinator.CaptureRollback();
                Action restoreLedger = _ledger.CaptureRollback();
                Action restoreGroupLabels = _modelGroupApplier.CaptureRollback();
                ReverseReadBaseline.BaselineRollback? restoreBaselines = pass.DocumentKey is not null
                    ? _readBaseline.CaptureRollback(pass.DocumentKey)
                    : null;
                using (TraceEndLifetime(restoreBaselines, "dispose.baselines"))
                using (TraceEndLifetime(
                    group is not null
                        ? RevitOperationCommit.Watch(document!, group, () =>
                        {
                            restoreConstraints?.Invoke();
                            restoreBindings();
                            restoreLedger();
                            restoreGroupLabels();
                            restoreBaselines?.Restore();
                        })
                        : null,
                    "dispose.rollback"))
                {
                    _forwardEchoes.GroupOpened();
                    Phases.Mark("groupOpen");
                    WrittenPass? written = WriteThePass(pass, group);
                    // A superseded pass returned null after rolling back.
                    if (written is null)
                        return;
                    TraceScopedEffects("after selected writes", nativeEffects, protectedBindings);
                    if (document is not null && nativeEffects is not null && protectedBindings is not null)
                    {
                        string? unexpected = RevitSelectedWriteScope.UnexpectedEffects(document, nativeEffects, protectedBindings);
                        if (unexpected is not null)
                            throw new InvalidOperationException(unexpected);
                    }
                    List<HealedElement> healed = RecordAppliedBindings(written.Applied, written.PassSnapshot);
                    bool pinSweepInProgress = pass.WriteSelection is null && RunTailPhases(pass, written);
                    // A false result from completion means reads are left, adding to any the
                    // deferred reads left.
                    readsLeftByTheDeadline |= !CompleteWritingGroup(
                        document,
                        pass.DocumentKey,
                        pass.SweepDocumentKey,
                        written.Applied.Count,
                        pass.Deadline,
                        pass.Token,
                        group,
                        nativeEffects,
                        written.MetadataEffects,
                        written.PassSnapshot,
                        protectedBindings,
                        pass.WriteSelection);
                    CarryAuthoredReadings(document, nativeEffects);
                    ReportTheWrittenPass(pass, group, written, healed);
                    RequestFollowUpPass(pass, group, written, pinSweepInProgress, readsLeftByTheDeadline);
                }
            }
        }
    }

    private void TraceScopedEffects(
        string phase,
        RevitNativeEffectAudit? effects,
        RevitSelectedWriteScope.Protection? protectedBindings)
    {
        if (effects is null || protectedBindings is null)
            return;
        IReadOnlyList<long>? changed = effects.ChangedProtectedElements(protectedBindings.Ids);
        _log.Information(
            "[verifier] scoped operation {Phase}: {ProtectedCount} protected elements changed: {ChangedIds}",
            phase,
            changed?.Count,
            changed is null ? "observation unavailable" : string.Join(", ", changed.Take(16)));
    }

    private void CarryAuthoredReadings(Document? document, RevitNativeEffectAudit? nativeEffects)
    {
        // Runs only when a checkpoint was accepted and readings were retaken at commit; a failure
        // is only logged.
        if (!_checkpointAcceptedThisPass
            || document is null
            || nativeEffects?.RetakenAtCommit is not { } retaken)
            return;
        try
        {
            RevitDocumentWriteGuard.CarryAuthoredReadings(
                document, _coordinator.HasPendingWork(), retaken.Item1, retaken.Item2, _passPace.Unverified);
        }
        catch (Exception exception)
        {
            _log.Warning(
                "[apply] the accepted batch's authored readings were not carried; the next batch reads them again: {Reason}",
                exception.Message);
        }
        Phases.Mark("carry.retake");
    }

    private void ReportTheWrittenPass(
        WritingPass pass,
        TransactionGroup? applyGroup,
        WrittenPass written,
        List<HealedElement> healed)
    {
        Document? document = pass.Document;
        string? documentKey = pass.DocumentKey;
        IReadOnlyList<AppliedElement> applied = written.Applied;
        ModelSnapshot? passSnapshot = written.PassSnapshot;
        // After a commit: reindex dependencies, request a Project Information read-back when the
        // root or the phase list needs one, and read back phase elements.
        if (document is not null
            && documentKey is not null
            && applyGroup is not null
            && applyGroup.GetStatus() == TransactionStatus.Committed)
        {
            App.CurrentReverseListener?.ReindexDependenciesAfterFennoRaWrites(document, documentKey);
            if (written.RootReadBack || _phaseListReadBack)
            {
                _phaseListReadBack = false;
                App.CurrentReverseListener?.RequestElementReads(document, [document.ProjectInformation.Id.Value]);
            }
            if (_phaseReadBacks.Count > 0)
            {
                App.CurrentReverseListener?.RequestElementReads(document, [.. _phaseReadBacks]);
                _phaseReadBacks.Clear();
            }
        }
        Phases.Mark("reindex");
        BeginEndTrace();
        bool committed = applyGroup is not null && applyGroup.GetStatus() == TransactionStatus.Committed;
        // Zero unless the group committed.
        _passApplied = committed
            ? ForwardApplyReport.NativeWriteCount(applied) + _passPhaseWrites
            : 0;
        if (_passApplied > 0)
            LogAcceptedNativeWrites(applied);
        _passExit = PassExit.Completed;
        PassOutcome outcome = _coordinator.LastPassOutcome;
        _log.Information(
            "[apply] Execute: applied={Count} elapsedMs={Elapsed:F1} pendingAfter={Pending} pendingCount={PendingCount} blockedCount={BlockedCount} outcomes={Outcomes} changed={Changed} noNetChangePasses={Strikes} quiescent={Quiescent} base_hash={BaseHash}",
            _passApplied,
            outcome.ElapsedMilliseconds,
            _coordinator.HasPendingWork(),
            _coordinator.PendingCount(),
            _coordinator.BlockedCount(_levelProvisioner.Completion.BlockedNames()),
            applied.Count,
            outcome.Changed,
            outcome.NoNetChangePasses,
            outcome.Quiescent,
            passSnapshot?.BaseHash);
        TraceEndPart("report.native");
        ReportCapturedWarnings(document, passSnapshot?.BaseHash, applyGroup?.GetStatus() == TransactionStatus.Committed);
        TraceEndPart("report.warnings");
        PostInapplicableIntentReport();
        TraceEndPart("report.findings");
        PostHealedElementsReport(healed);
        TraceEndPart("report.healed");
        AskAboutParkedMassDelete();
        TraceEndPart("report.massDelete");
    }

    /// <summary>
    /// Scoped passes re-raise while scoped writes or reads remain. Full passes refresh the view by
    /// policy, decide whether work remains, revive a parked level budget or refused creates once
    /// when settled, post progress, report completion when done, and re-raise when work, an owed
    /// completion or reads remain.
    /// </summary>
    private void RequestFollowUpPass(
        WritingPass pass,
        TransactionGroup? applyGroup,
        WrittenPass written,
        bool pinSweepInProgress,
        bool readsLeftByTheDeadline)
    {
        IReadOnlySet<string>? selection = pass.WriteSelection;
        if (selection is not null && written.PassSnapshot is { } scopedSnapshot)
        {
            bool scopedPending = _coordinator.HasPendingScopedWrites(scopedSnapshot, selection);
            App.Busy?.Observe(scopedPending && pass.Guard?.IsHalted != true);
            if (scopedPending || readsLeftByTheDeadline)
                RequestNextPassOrDefer(pass.Guard);
            TraceEndPart("followup.scoped");
            return;
        }

        Document? document = pass.Document;
        OperationGuard? guard = pass.Guard;
        IReadOnlyList<AppliedElement> applied = written.Applied;
        ModelSnapshot? passSnapshot = written.PassSnapshot;
        bool refresh = ViewRefreshPolicy.ShouldRefresh(
            ForwardApplyCoordinator.RequiresViewRefresh(applied),
            _coordinator.HasPendingWork(),
            ViewRefreshPolicy.SinceLastRefresh(_lastViewRefresh, _clock.Now),
            App.MinViewRefreshInterval);
        TraceEndPart("followup.refreshPolicy");
        if (refresh)
        {
            UIDocument? active = pass.Application.ActiveUIDocument;
            active?.RefreshActiveView();
            TraceViewRefreshed(active);
            _lastViewRefresh = _clock.Now;
        }
        TraceEndPart("followup.refresh");

        bool halted = guard?.IsHalted ?? false;
        bool moreWork = _coordinator.HasPendingWork() || pass.GuidSweepInProgress || pinSweepInProgress;
        // Settling can revive work once; moreWork then keeps the drain going.
        if (!moreWork && document is not null && _levelUpdateBudget.NoteDrainSettled())
        {
            _log.Information("[level-reconcile] the apply drain settled — reviving the parked Update Levels budget for one attempt against the now-stable document");
            moreWork = true;
        }
        if (!moreWork && document is not null && _coordinator.ReviveRefusedOnceSettled())
        {
            _log.Information("[apply] the apply drain settled — re-attempting refused creates once against the now-stable document");
            moreWork = true;
        }
        App.Busy?.Observe((applied.Count > 0 || moreWork) && !halted);
        TraceEndPart("followup.work");

        if (passSnapshot is not null && document is not null)
            PostApplyProgress(passSnapshot.BaseHash, applied, !moreWork);
        TraceEndPart("followup.progress");

        if (!moreWork)
        {
            _coordinator.ReportPumpSleepGaps();
            PostInapplicableIntentReport();
            if (passSnapshot is not null && document is not null)
            {
                // Completion requires the group to have committed; a completed design clears the
                // hold and is reported to the session.
                ModelSnapshot? completed = CompletedNativeSnapshot(
                    passSnapshot,
                    applyGroup?.GetStatus() == TransactionStatus.Committed,
                    pass.Token.IsCancellationRequested);
                if (completed is not null)
                {
                    App.ReportNativeOperationHold?.Invoke(document, null);
                    ReverseSession? session = App.CurrentReverseSession;
                    if (session is not null)
                        session.Client.ObserveMaterializedModel(session.SessionId, completed);
                }
            }
        }
        TraceEndPart("followup.completed");

        // An owed full read or update completion pass re-raises even without work.
        bool completionOwed = (CheckpointContinuation.OwesFullRead && !_passPace.Unverified)
            || (passSnapshot is not null && _coordinator.NeedsUpdateCompletionPass(passSnapshot));
        if (moreWork || completionOwed)
            RequestNextPassOrDefer(guard);
        else if (readsLeftByTheDeadline)
            RequestNextPassOrDefer(guard);
        TraceEndPart("followup.schedule");
    }

    private void PrepareEndTrace(bool enabled)
    {
        // A fresh trace per pass when enabled, otherwise none.
        _endTrace = enabled ? new EndTrace() : null;
    }

    private void BeginEndTrace()
    {
        _endTrace?.Begin();
    }

    private void TraceEndPart(string part)
    {
        _endTrace?.Mark(part);
    }

    private void TraceEndBoundary()
    {
        _endTrace?.PhaseEnded();
    }

    private void TraceViewRefreshed(UIDocument? document)
    {
        if (_endTrace is { } trace)
            trace.Refreshed = document is not null;
    }

    /// <summary>
    /// Wraps a resource so its disposal time is marked; returns it unwrapped when there is no trace
    /// or no resource.
    /// </summary>
    private IDisposable? TraceEndLifetime(IDisposable? resource, string part)
    {
        if (resource is null || _endTrace is not { } trace)
            return resource;
        return new EndDisposal(resource, trace, part);
    }

    /// <summary>
    /// Logs only an active trace, then drops it.
    /// </summary>
    private void WriteEndTrace(string? operationId)
    {
        EndTrace? trace = _endTrace;
        if (trace is null || !trace.Active)
            return;
        _log.Information(
            "[apply] end breakdown pid={ProcessId} requestedOperationId={OperationId} endMs={EndMs:F2} throughFinishMs={FinishMs:F2} refreshed={Refreshed} parts={Parts}",
            Environment.ProcessId,
            operationId,
            trace.EndMilliseconds,
            trace.ElapsedMilliseconds,
            trace.Refreshed,
            trace.Parts);
        _endTrace = null;
    }

    /// <summary>
    /// Accumulates time per named part since the last mark; marks before Begin are ignored.
    /// Example: Begin at 0, Mark a at 3 ms, Mark b at 5 ms, Mark a at 9 ms gives a=7 and b=2.
    /// </summary>
    private sealed class EndTrace
    {
        private long _startedAt;
        private long _last;
        private readonly Dictionary<string, double> _parts = new(StringComparer.Ordinal);

        internal bool Active { get; private set; }

        internal bool Refreshed { get; set; }

        internal double EndMilliseconds { get; private set; }

        internal double ElapsedMilliseconds
            => System.Diagnostics.Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds;

        internal string Parts
            => string.Join(" ", _parts.Select(part =>
                part.Key + "=" + part.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)));

        internal void Begin()
        {
            _startedAt = _last = System.Diagnostics.Stopwatch.GetTimestamp();
            Active = true;
        }

        internal void Mark(string part)
        {
            if (!Active)
                return;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            _parts[part] = _parts.GetValueOrDefault(part)
                + System.Diagnostics.Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds;
            _last = now;
        }

        internal void PhaseEnded()
        {
            Mark("finish.phase");
            // Freezes the total elapsed time at the end of the phase.
            EndMilliseconds = ElapsedMilliseconds;
        }
    }

    /// <summary>
    /// Marks the gap before disposal as dispose.transition, then the disposal under its own part,
    /// even when Dispose throws.
    /// </summary>
    private sealed class EndDisposal : IDisposable
    {
        private readonly IDisposable _resource;
        private readonly EndTrace _trace;
        private readonly string _part;

        public EndDisposal(IDisposable resource, EndTrace trace, string part)
        {
            _resource = resource;
            _trace = trace;
            _part = part;
        }

        public void Dispose()
        {
            _trace.Mark("dispose.transition");
            try
            {
                _resource.Dispose();
            }
            finally
            {
                _trace.Mark(_part);
            }
        }
    }

    /// <summary>
    /// Everything one writing pass needs; a null WriteSelection means a full pass.
    /// </summary>
    private readonly record struct WritingPass(
        UIApplication Application,
        OperationGuard? Guard,
        CancellationToken Token,
        Document? Document,
        string? DocumentKey,
        string? SweepDocumentKey,
        ModelSnapshot? ReconciliationSnapshot,
        ModelSnapshot? LevelSnapshot,
        bool GuidSweepInProgress,
        PassDeadline Deadline,
        IReadOnlySet<string>? WriteSelection);

    /// <summary>
    /// What ReconcileTheDocument hands on: the sweep key, the snapshot, whether it reconciled now
    /// and whether the GUID sweep is still going.
    /// </summary>
    private readonly record struct ReconciledPass(
        string? SweepDocumentKey,
        ModelSnapshot? ReconciliationSnapshot,
        bool ReconciledThisPass,
        bool GuidSweepInProgress);

    /// <summary>
    /// What the write produced: the snapshot used, applied outcomes including relinquished imports,
    /// the metadata capture and whether Project Information needs a read-back.
    /// </summary>
    private sealed record WrittenPass(
        ModelSnapshot? PassSnapshot,
        IReadOnlyList<AppliedElement> Applied,
        RevitNativeEffectContract? MetadataEffects,
        bool RootReadBack);
}
