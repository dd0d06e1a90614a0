/*
 * Captures people's edits to a Revit document from DocumentChanged and queues each one by kind
 * (modified, added, deleted) together with the document that reported it. Revit's external event
 * later drains those queues into one human-edit batch and hands it to the current sender. Each
 * Execute first checks the channel gates, then runs one bounded step of an owed owned-field
 * reconcile lap, then drains the queues. Both the lap and the drain stop at a per-pass deadline
 * and raise the event again to continue. The class also shares per-document dependency-hold state
 * with the forward-apply coordinator and qualifies saved-checkpoint recovery when a document is
 * reopened. Bind must be called before any raise has an effect, and Subscribe must be called
 * before any captures arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Loader;
using Serilog;
using Serilog.Events;
using Level = Autodesk.Revit.DB.Level;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;

namespace RevitAddin;

/// <summary>
/// Two entry points meet here. OnDocumentChanged only records captures and raises the event, while
/// Execute, which Revit runs for IExternalEventHandler, does all reading and posting. The capture
/// queues, retry counters, lap cursor and stall guards are the state the two share.
/// </summary>
public sealed class RevitReverseListener : IExternalEventHandler
{
    /// <summary>
    /// The operation name given to OperationGuard.BeginOperation and RunOrDefer, so the guard
    /// tracks and defers this listener's work under its own channel.
    /// </summary>
    private const string Channel = "reverse-sync";
    private readonly ILogger _log;
    /// <summary>
    /// Stays null until Bind runs. Every raise uses a null-conditional call, so before Bind a raise
    /// does nothing and captures simply wait in the queues.
    /// </summary>
    private ExternalEvent? _event;
    private readonly ReverseReadBaseline _baseline;
    private readonly ReverseReadBaselineInbox _inbox;
    private readonly ForwardPassEchoes _forwardEchoes;
    /// <summary>
    /// The sweep-arm value read from the baseline when a lap begins. It is handed back to
    /// SweepCompleted, so a finished lap is recorded against the arm it started under and not
    /// against a later one.
    /// </summary>
    private long _lapEpoch;
    /// <summary>
    /// Set by the first hold warning for a Disconnected, ClaimNotHeld or ConnectedToCentral gate,
    /// so each refusal is logged once. GatesOpen clears it as soon as any other gate is decided,
    /// and a reconnect to a new project clears it as well.
    /// </summary>
    private bool _refusedHoldWarned;
    /// <summary>
    /// Used both for the failed-pass guard and in the warning logged when that guard reaches its
    /// limit.
    /// </summary>
    private const int FailedPassReRaiseLimit = 3;
    /// <summary>
    /// The owned-field reconcile reads and posts this many element ids per slice, each slice as its
    /// own batch.
    /// </summary>
    private const int OwnedFieldsSliceSize = 200;
    /// <summary>
    /// The number of consecutive passes in which an owed lap moved neither forward nor to
    /// completion before its re-raise is paused.
    /// </summary>
    private const int OwnedFieldsStallPassLimit = 3;
    /// <summary>
    /// When a recovery plan holds more elements than this, the first ones are described one by one
    /// and the rest are logged only as a count.
    /// </summary>
    private const int LoggedHoldElements = 20;
    /// <summary>
    /// Passed as the whatIsLost text when a closing document is drained, and logged only for
    /// captures that drain could not post.
    /// </summary>
    private const string LostOnceTheDocumentCloses =
        "Once their document has closed nothing can read them: a field edit of an owned element is re-read by a later reconcile sweep of a saved file; an add, a delete or a constraint revoke is LOST (#2009)";
    /// <summary>
    /// Passed as the whatIsLost text when the active document is drained before quitting.
    /// </summary>
    private const string LostWithTheUnloadedPayload =
        "They go with the payload being unloaded: the next payload's first reconcile lap re-reads a field edit of an owned element from the document, which stays open; an add, a delete or a constraint revoke is LOST (#2009)";
    /// <summary>
    /// The whole time budget for the quit or close drain loop. It is turned into a PassDeadline by
    /// the coordinator.
    /// </summary>
    private static readonly TimeSpan QuitDrainBudget = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Holds acceptance requests keyed by document and native-evidence incarnation. It is asked
    /// during saved-checkpoint recovery and when the accepted model is recorded.
    /// </summary>
    private readonly SavedChangesAcceptance<Document> _acceptance = new();

    /// <summary>
    /// Per-document dependency state. DocumentKey stays null until RefreshDependencyHolds or the
    /// post-write reindex sets it, and until then observed changes update the guard but no holds
    /// are published to the coordinator. ReportedUnresolved keeps the last list that was logged, so
    /// only changes to it are logged.
    /// </summary>
    private sealed class DocumentDependencies(Document document)
    {
        internal RevitManagedDependencyGuard Guard { get; } = new();
        internal Document Document { get; } = document;
        internal string? DocumentKey { get; set; }
        internal IReadOnlyList<string> ReportedUnresolved { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Which document a queued capture's ElementId belongs to. ElementIds are recycled
    /// per document, so an id is an address only inside the document whose change event
    /// reported it.
    /// </summary>
    private readonly record struct PendingModified(Document Source, ModifiedElementCapture Capture);

    /// <summary>
    /// A newly captured element. <see cref="ArrivedByUndoOrRedo"/> is the replay flag
    /// from the change event.
    /// </summary>
    private readonly record struct PendingAdded(
        Document Source, long ElementId, bool ArrivedByUndoOrRedo,
        FamilyReplacementCapture? Replacement = null);

    /// <summary>
    /// A deleted element plus the identity captured while the change event still named
    /// it. <see cref="CapturedKey"/> carries that copy across a rejected decode retry:
    /// re-resolving by id later could find a different element if the id is reused.
    /// </summary>
    private readonly record struct PendingDeleted(
        Document Source, long ElementId, string? CapturedKey,
        LevelIdentityEntry? Story = null,
        FamilyReplacementCapture? Replacement = null,
        ElementBindingIdentity? SwappedDoorIdentity = null);

    // Captured element changes awaiting the drain pass, each capture keeping the
    // document the event read it in (see PendingModified).
    private readonly CaptureQueue<PendingModified> _pendingElementIds = new();
    /// <summary>
    /// Newly added element ids. A family-replacement capture may be attached to each one and shared
    /// with that event's deletes.
    /// </summary>
    private readonly CaptureQueue<PendingAdded> _pendingAddedIds = new();
    /// <summary>
    /// Deleted element ids, carrying the identity that was resolved while the change event still
    /// named them.
    /// </summary>
    private readonly CaptureQueue<PendingDeleted> _pendingDeletedIds = new();

    /// <summary>
    /// Tracks whether a reconcile lap is owed, stalled, begun or completed, given the inbox's
    /// requested and armed state.
    /// </summary>
    private readonly ReconcileLap _lap = new();
    // Element ids whose batch decode was rejected, with how many drain passes in a row
    // each has failed.
    private readonly ReverseDrainRetries _retries = new();
    // After this many consecutive failed passes the drain stops re-raising itself until
    // a new event runs it again.
    private readonly SweepStallGuard _failedPasses = new(FailedPassReRaiseLimit);
    // The owned-field reconcile's slice position, persisted across passes: a document of
    // many elements is swept 200 at a time, resuming after the last element read.
    private readonly SweepCursor _ownedFieldsCursor = new();
    /// <summary>
    /// Counts passes in which a lap was still owed and the cursor did not move. At the limit it
    /// stops reporting the lap as in progress, so no continuation is raised for it.
    /// </summary>
    private readonly SweepStallGuard _ownedFieldsStallGuard = new(OwnedFieldsStallPassLimit);
    /// <summary>
    /// Dependency state for each open document. Entries for documents that are no longer valid are
    /// pruned on every lookup.
    /// </summary>
    private readonly List<DocumentDependencies> _dependencyDocuments = new();
    /// <summary>
    /// Saved-checkpoint recoveries, one per document and incarnation. Entries for closed documents
    /// are pruned whenever a recovery is requested.
    /// </summary>
    private readonly List<(Document Document, SavedCheckpointRecovery Recovery)> _savedRecoveries = new();
    // A new document resets the lap snapshot and the cursor together.
    private List<long>? _ownedFieldsLapIds;
    /// <summary>
    /// The document the current lap snapshot was taken from. It is compared by reference, so a
    /// different Document object restarts the lap.
    /// </summary>
    private Document? _ownedFieldsLapDocument;

    // Lazily created, so a channel that is disabled returns null and the drain stays inert.
    private readonly Func<ReverseSession?> _session;
    /// <summary>
    /// Reads tracked-field changes for one element id. Every drain and reconcile points it at its
    /// document with SetActiveDocument before reading.
    /// </summary>
    private readonly RevitTrackedFieldReader _trackedFieldReader;
    private readonly BindingLedger _ledger;
    private readonly ForwardApplyCoordinator _coordinator;
    private readonly ConstraintLedger? _constraintLedger;
    private readonly IClock _clock;
    /// <summary>
    /// When set, ReRaise hands the raise to this waker instead of raising the event and waking the
    /// message loop itself.
    /// </summary>
    private readonly IPumpWaker? _continuationWaker;
    /// <summary>
    /// Tells capture whether a forward apply is running. Without it, the listener never treats a
    /// change as a forward-pass echo.
    /// </summary>
    private readonly Func<bool> _forwardApplyActive;
    private readonly LevelIdentityLedger _levelIdentities;
    /// <summary>
    /// True from the start of a drain that began with captures until the end of Execute. Through
    /// that window HasCapturedHumanEdits stays true while ids are dequeued but not yet posted. It
    /// is volatile, so a read from another thread sees the latest value.
    /// </summary>
    private volatile bool _drainingHumanCaptures;
    /// <summary>
    /// Null until Subscribe, which starts it at 0. Each DocumentChanged then adds one. While it is
    /// null, the add-in's own changes only invalidate the dependency relationships instead of being
    /// recorded against a generation.
    /// </summary>
    private long? _dependencyChangeGeneration;

    /// <summary>
    /// Required collaborators throw ArgumentNullException when missing. The optional ones default
    /// to a system clock, a forward-apply test that always answers false and an empty level ledger.
    /// Without a constraint ledger the drain never resolves constraint revokes, and without a waker
    /// ReRaise raises the event directly.
    /// </summary>
    public RevitReverseListener(
        Func<ReverseSession?> session,
        RevitTrackedFieldReader trackedFieldReader,
        ILogger log,
        BindingLedger ledger,
        ForwardApplyCoordinator coordinator,
        ReverseReadBaseline baseline,
        ReverseReadBaselineInbox inbox,
        ForwardPassEchoes forwardEchoes,
        ConstraintLedger? constraintLedger = null,
        IClock? clock = null,
        IPumpWaker? continuationWaker = null,
        Func<bool>? forwardApplyActive = null,
        LevelIdentityLedger? levelIdentities = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _trackedFieldReader = trackedFieldReader
            ?? throw new ArgumentNullException(nameof(trackedFieldReader));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
        _inbox = inbox ?? throw new ArgumentNullException(nameof(inbox));
        _forwardEchoes = forwardEchoes ?? throw new ArgumentNullException(nameof(forwardEchoes));
        _forwardApplyActive = forwardApplyActive ?? (() => false);
        _constraintLedger = constraintLedger;
        _clock = clock ?? new SystemClock();
        _continuationWaker = continuationWaker;
        _levelIdentities = levelIdentities ?? new LevelIdentityLedger();
    }

    /// <summary>Whether a reconcile waiting now will be settled by a later pass.</summary>
    public bool SweepWillSettle => _lap.Coming(_inbox.Requested, _inbox.Armed, CapturedBacklog);

    /// <summary>The ids a drain would have to post, counted across the queues.</summary>
    private int CapturedBacklog =>
        _pendingElementIds.Count + _pendingAddedIds.Count + _pendingDeletedIds.Count;

    /// <summary>
    /// Checks exactly what EveryCaptureDequeued checks: true only when all three queues are empty.
    /// </summary>
    private bool NothingCaptured => _pendingElementIds.IsEmpty && _pendingAddedIds.IsEmpty
        && _pendingDeletedIds.IsEmpty;

    /// <summary>True while a human edit is captured but has not yet been drained.</summary>
    public bool HasCapturedHumanEdits => !NothingCaptured || _drainingHumanCaptures;

    /// <summary>
    /// Invoked at the end of Execute when no sweep is coming or none is pending for the drained
    /// document.
    /// </summary>
    public Action? SweepSettled { get; set; }

    /// <summary>
    /// Invoked after each successful Execute and after every dependency hand-off.
    /// </summary>
    public Action? FlushFindings { get; set; }
    /// <summary>
    /// Invoked when a hand-off with nothing posted released held names.
    /// </summary>
    public Action? DependencyHoldsReleased { get; set; }
    /// <summary>
    /// Invoked after every Execute, every capture event and every discard that dropped captures.
    /// </summary>
    public Action? CapturedHumanEditsChanged { get; set; }

    private void NotifyCapturedHumanEditsChanged()
    {
        CapturedHumanEditsChanged?.Invoke();
    }

    /// <summary>
    /// Must be called before raises take effect. A second call replaces the earlier event.
    /// </summary>
    public void Bind(ExternalEvent externalEvent) => _event = externalEvent;

    /// <summary>
    /// Registers an author's acceptance of the saved native model as the recovery baseline.
    /// </summary>
    internal void RequestAcceptSavedChanges(Document document) => _acceptance.Request(document);

    /// <summary>Takes a pending acceptance request for this document's incarnation and
    /// forgets the recovery it settles.</summary>
    private void TakeAcceptRequest(Document document, string incarnation)
    {
        // The final gate of this incarnation's recovery, if one is recorded. The acceptance store
        // judges the request against it and against whether the document is still open.
        SavedRecoveryGate? held = FinalOf(document, incarnation);
        SavedChangesAcceptanceTake take = _acceptance.Take(document, incarnation, held, IsOpen);
        // Only an Accepted take forgets the recovery, so the next RecoverSavedCheckpoint finds
        // none for this incarnation and reads it anew with the acceptance in force.
        if (take == SavedChangesAcceptanceTake.Accepted) ForgetSavedRecovery(document, incarnation);
        // A None take is silent. An Accepted take logs at information level, and any other outcome
        // logs a warning with the pause reason.
        if (take != SavedChangesAcceptanceTake.None) LogAcceptance(take, held);
    }

    private void LogAcceptance(SavedChangesAcceptanceTake take, SavedRecoveryGate? held) =>
        _log.Write(take == SavedChangesAcceptanceTake.Accepted ? LogEventLevel.Information : LogEventLevel.Warning,
            "[recovery] accepting the model as it is now: {Take}; the pause was: {Reason}", take, held?.Reason);

    /// <summary>
    /// Used as the open-document test by the acceptance store. A closed document's object is no
    /// longer valid.
    /// </summary>
    private static bool IsOpen(Document document) => document.IsValidObject;
    private SavedRecoveryGate? FinalOf(Document document, string incarnation) =>
        SavedRecoveryOf(document, incarnation)?.Final;

    private void ForgetSavedRecovery(Document document, string incarnation) =>
        _savedRecoveries.RemoveAll(saved => saved.Document.Equals(document) && saved.Recovery.Incarnation == incarnation);

    private bool PersonAccepted(Document document, string incarnation) =>
        _acceptance.IsAccepted(document, incarnation);

    /// <summary>
    /// Computes the document's current incarnation and hands the store a deferred read of the
    /// stored checkpoint, so storage is read only if the store asks for it.
    /// </summary>
    internal AcceptedCheckpoint? AcceptedModelToRecord(Document document)
    {
        string incarnation = RevitDocumentWriteGuard.NativeEvidenceIncarnation(document);
        return _acceptance.ToRecord(document, incarnation, FinalOf(document, incarnation),
            () => AcceptedCheckpointStorage.ReadStored(document));
    }

    /// <summary>
    /// Records the acceptance against the document's current incarnation, which is computed again
    /// here rather than carried over from AcceptedModelToRecord.
    /// </summary>
    internal void AcceptedModelRecorded(Document document) =>
        _acceptance.Recorded(document, RevitDocumentWriteGuard.NativeEvidenceIncarnation(document));

    /// <summary>
    /// Resends what the sender retained, arms a reconcile sweep and raises the drain.
    /// </summary>
    public void RequestReconcile()
    {
        // The order matters: retained sends go out first, then the sweep is armed, then the drain
        // is raised. If no event is bound the raise does nothing, but the armed sweep still runs
        // on the next Execute.
        App.CurrentSender?.ResendRetained();
        _inbox.RequestSweep();
        _event?.Raise();
        App.WakeRevitMessageLoop();
    }

    /// <summary>
    /// A curtain panel swap shows up as an edit of the panel; it is rerouted to the add
    /// or delete queue so it reaches the structured add/delete decoding.
    /// </summary>
    private bool RerouteCurtainPanelSwap(Document document, Document source, long elementId)
    {
        (CurtainPanelSwapChange kind, ElementBindingIdentity? identity) =
            RevitCurtainGridCells.ReadPanelSwap(
                document, _ledger, _coordinator.BoundKind, elementId);
        // Returns true only when the capture was moved to another queue. The drain then marks the
        // id as succeeded and skips its field read. A retirement with no identity falls to the
        // default branch and is read as an ordinary modification.
        switch (kind)
        {
            case CurtainPanelSwapChange.NativeMoves:
                // A native move is posted as an add, and the replay flag is false because the edit
                // came from a modification event.
                _pendingAddedIds.Enqueue(new PendingAdded(source, elementId, false));
                return true;
            case CurtainPanelSwapChange.Retirement when identity is not null:
                // A retirement is posted as a delete carrying the server key and the swapped door
                // identity. The delete is also held in the coordinator until its post concludes.
                _pendingDeletedIds.Enqueue(new PendingDeleted(
                    source, elementId, identity.ServerKey, SwappedDoorIdentity: identity));
                _coordinator.HumanDeletes.HoldCaptured(elementId, identity.ServerKey);
                return true;
            default:
                return false;
        }
    }

    internal IReadOnlyCollection<string> RefreshDependencyHolds(
        Document document, string documentKey)
    {
        // Records the key first, so holds found by later captures for this document are published
        // to the coordinator.
        DocumentDependencies state = DependenciesFor(document);
        state.DocumentKey = documentKey;
        // The holds before the refresh, used to find which names are newly held.
        IReadOnlyCollection<string> previous = state.Guard.Held;
        IReadOnlyCollection<string> held = RefreshDependencies(state, documentKey, "preflight");
        // Holds are published before the availability check, so the coordinator sees the latest
        // holds even when the method then throws.
        _coordinator.SetDependencyHolds(documentKey, held);
        string? unavailable = state.Guard.Unavailable;
        // When the guard reports evidence as unavailable, the caller gets an
        // InvalidOperationException instead of a hold set.
        if (unavailable is not null)
        {
            _log.Warning("[reverse] Native dependency evidence is unavailable: {Reason}", unavailable);
            throw new InvalidOperationException(unavailable);
        }
        // Example: previously held {A, B}, now {B, C, D}, so added is {C, D}. At most twelve names
        // are logged, although the count covers all of them.
        string[] added = held.Except(previous, StringComparer.Ordinal).ToArray();
        if (added.Length > 0)
        {
            _log.Warning(
                "[reverse] Native dependency changes hold {Count} more managed " +
                "elements for qualified reimport or review: {Names}", added.Length,
                string.Join(", ", added.Take(12)));
        }
        return held;
    }

    /// <summary>Re-synchronizes only Lanlafen AI's own writes without resolving holds.</summary>
    internal void ReindexDependenciesAfterFennoRaWrites(
        Document document, string documentKey)
    {
        // The same refresh as the preflight, but an unavailable result does not throw and newly
        // held names are not logged.
        DocumentDependencies state = DependenciesFor(document);
        state.DocumentKey = documentKey;
        _coordinator.SetDependencyHolds(
            documentKey, RefreshDependencies(state, documentKey, "post-write"));
    }

    private IReadOnlyCollection<string> RefreshDependencies(
        DocumentDependencies state, string documentKey, string phase)
    {
        // The stopwatch is created only when verbose opening outcomes are on. Otherwise no timing
        // trace is written.
        Stopwatch? timer = RevitCreatorSupport.OpeningOutcomes.Verbose ? Stopwatch.StartNew() : null;
        // The generation is read once, so the refresh and its trace report the same value.
        long? generation = _dependencyChangeGeneration;
        IReadOnlyCollection<string> held = state.Guard.Refresh(
            state.Document, OwnedManagedElements(documentKey), _coordinator.LatestSnapshot,
            generation);
        if (timer is not null) TraceDependencyRefresh(state, documentKey, phase, generation, timer);
        // The reports run after the refresh, because each one reads the results the refresh just
        // left in the guard.
        ReportCensusDivergence(state, phase);
        ReportUnresolved(state);
        ReportHeldUntilReverted(state);
        return held;
    }
    /// <summary>
    /// Reports elements held until a person's edit is undone, and those released.
    /// </summary>
    private IReadOnlyCollection<string> ReportHeldUntilReverted(DocumentDependencies state)
    {
        // Takes the guard's pending changes, so each held-or-released transition is reported only
        // once.
        HeldUntilRevertedChanges outcome = state.Guard.TakeHeldUntilRevertedChanges();
        if (outcome.IsEmpty) return Array.Empty<string>();
        foreach ((string name, IReadOnlyList<ChangedTie> ties) in outcome.Held)
            _log.Warning("[reverse] {Name} is held until the person's edit is undone: " +
                "it changed {Ties}, which the design has no field for", name,
                string.Join(", ", ties.Select(tie => $"{tie.Tie} ({tie.Role})")));
        if (outcome.Released.Count > 0)
            _log.Information("[reverse] released {Names}: the person's edit that held them " +
                "is undone, or they are gone", string.Join(", ", outcome.Released));
        _coordinator.ReportHeldUntilReverted(outcome);
        // The released names are returned so a hand-off can tell releases caused by an undo apart
        // from ones caused by a post.
        return outcome.Released;
    }

    // Logs transitions only.
    private void ReportUnresolved(DocumentDependencies state)
    {
        IReadOnlyList<string> unresolved = state.Guard.Unresolved;
        // Uses an ordinal, order-sensitive comparison. A list that went from non-empty to empty is
        // stored, but nothing is logged.
        if (unresolved.SequenceEqual(state.ReportedUnresolved, StringComparer.Ordinal)) return;
        state.ReportedUnresolved = unresolved;
        if (unresolved.Count > 0) _log.Information(
            "[reverse] Native content Lanlafen AI observes without resolving ({Count}; none of it pauses changes): {Unresolved}",
            unresolved.Count, string.Join("; ", unresolved.Take(12)));
    }
    private void ReportCensusDivergence(DocumentDependencies state, string phase)
    {
        // The guard records a divergence only when its census and a full read disagreed. Once
        // logged, the full read's result stands.
        if (state.Guard.LastCrossCheckDifference is not { } difference) return;
        _log.Error("[apply] dependency census diverged from a full read ({Phase}): {Difference}; the full read is used",
            phase, difference);
    }
    private void TraceDependencyRefresh(DocumentDependencies state, string documentKey, string phase, long? generation,
        Stopwatch timer)
    {
        _log.Information(
            "[apply] dependencies pid={ProcessId} document={DocumentKey} phase={Phase} generation={Generation} " +
            "reads={Reads} complete={Complete} elapsedMs={ElapsedMs} fullRead={FullRead}",
            Environment.ProcessId, documentKey, phase, generation, state.Guard.LastRelationshipReadCount,
            state.Guard.Unavailable is null, timer.Elapsed.TotalMilliseconds,
            state.Guard.LastFullReadReason ?? "no");
    }

    private Dictionary<long, string> OwnedManagedElements(string documentKey)
    {
        // The ownership test is snapshotted once, so every record is judged against the same
        // ownership state.
        Func<long, bool> isOwned = _coordinator.CreateOwnershipSnapshot(documentKey);
        Dictionary<long, string> owned = new();
        foreach ((string name, AppliedBaselineRecord record) in _coordinator.SnapshotAppliedFingerprints())
            if (record.ElementId > 0 && isOwned(record.ElementId)) owned.TryAdd(record.ElementId, name);
        return owned;
    }

    /// <summary>
    /// Keeps the dependency census current with a person's change.
    /// </summary>
    private void CaptureDependencyChanges(Document document, IEnumerable<ElementId> changedIds)
    {
        DocumentDependencies state = DependenciesFor(document);
        // Feeds the changed ids to the guard. Holds are published only once the document has a
        // key.
        state.Guard.Observe(changedIds.Select(id => id.Value));
        if (state.DocumentKey is { } key) _coordinator.SetDependencyHolds(key, state.Guard.Held);
    }

    /// <summary>
    /// Keeps an observed Lanlafen AI write from becoming new native-only evidence.
    /// </summary>
    private void CaptureOwnDependencyChanges(
        Document document, UndoOperation operation, ICollection<ElementId> added,
        ICollection<ElementId> modified, ICollection<ElementId> deleted)
    {
        RevitManagedDependencyGuard guard = DependenciesFor(document).Guard;
        // Before Subscribe there is no generation to record an own change against, so the guard
        // drops its relationships and the next refresh rebuilds them.
        if (!_dependencyChangeGeneration.HasValue)
        {
            guard.InvalidateRelationships();
            return;
        }
        // The final flag is true only for a committed transaction, so undo and redo of the
        // add-in's own writes are marked as such.
        guard.ObserveOwnChange(document, _dependencyChangeGeneration.Value,
            added.Select(id => id.Value).ToList(), modified.Select(id => id.Value).ToList(),
            deleted.Select(id => id.Value).ToList(), operation == UndoOperation.TransactionCommitted);
    }

    internal long DependencyCaptureOf(Document document)
    {
        // The capture position the guard has reached. A drain reads it before dequeuing and hands
        // off holds only up to that point.
        return DependenciesFor(document).Guard.LatestCapture;
    }

    /// <summary>
    /// Hands held dependency edits over to a post, or releases them when nothing is posted.
    /// </summary>
    internal DependencyEditPost? HandOffDependencyHolds(
        Document document, long throughCapture, bool posting)
    {
        // The refresh runs only when the document has a key and the guard holds edits up to this
        // capture. Otherwise the hand-off works from the current census.
        DocumentDependencies state = DependenciesFor(document);
        string? documentKey = state.DocumentKey;
        if (documentKey is not null && state.Guard.HasEditsThrough(throughCapture))
            RefreshDependencies(state, documentKey, "hand-off");
        // The order matters: hand off first, then report releases caused by undo, flush findings,
        // and publish the remaining holds before posting or releasing.
        IReadOnlyCollection<string> released = state.Guard.HandOff(throughCapture);
        IReadOnlyCollection<string> revertedReleased = ReportHeldUntilReverted(state);
        FlushFindings?.Invoke();
        PublishDependencyHolds(state);
        // When posting, the handed names stay held for the post's conclusion. Otherwise they are
        // released at once.
        return posting
            ? HandToThePost(released)
            : ReleaseWithNothingPosted(released, revertedReleased, state.Guard.Held);
    }

    private DependencyEditPost? HandToThePost(IReadOnlyCollection<string> released)
    {
        return _coordinator.HoldDependencyEditsForPost(released);
    }

    /// <summary>
    /// No human edit went out: names handed over and no longer held are released.
    /// </summary>
    private DependencyEditPost? ReleaseWithNothingPosted(
        IReadOnlyCollection<string> handed, IReadOnlyCollection<string> revertedReleased,
        IReadOnlyCollection<string> stillHeld)
    {
        // Example: handed {A, B, C}, still held {C}, released by undo {B}. Released is then {A,
        // B}, only A is logged as a dependency release, and the release event fires.
        string[] released = handed.Except(stillHeld, StringComparer.Ordinal).ToArray();
        string[] dependencies = released.Except(revertedReleased, StringComparer.Ordinal).ToArray();
        if (dependencies.Length > 0)
            _log.Information(
                "[reverse] released {Names}: a person's change reached them, and their readers found nothing to post",
                string.Join(", ", dependencies));
        // The event also fires when only undo releases happened, since those names are no longer
        // held either.
        if (released.Length > 0 || revertedReleased.Count > 0) DependencyHoldsReleased?.Invoke();
        return null;
    }

    private void PublishDependencyHolds(DocumentDependencies state)
    {
        if (state.DocumentKey is { } key) _coordinator.SetDependencyHolds(key, state.Guard.Held);
    }
    /// <summary>
    /// The handoff offered to a batch post: only when every id of the pass was handled
    /// and every queue is empty.
    /// </summary>
    private Func<bool, DependencyEditPost?>? DependencyHandOff(
        Document? document, long capturedThrough, bool everyIdHandled)
    {
        // Returns null unless the drain has a document, every id of the pass was handled and all
        // queues are empty. A partial pass therefore never releases holds that its unread captures
        // might still affect.
        return document is not null && everyIdHandled && EveryCaptureDequeued()
            ? posting => HandOffDependencyHolds(document, capturedThrough, posting)
            : null;
    }

    private bool EveryCaptureDequeued() =>
        _pendingElementIds.IsEmpty && _pendingAddedIds.IsEmpty && _pendingDeletedIds.IsEmpty;

    private DocumentDependencies DependenciesFor(Document document)
    {
        // Pruning on each lookup keeps closed documents from piling up. Equals finds the entry for
        // the same document.
        _dependencyDocuments.RemoveAll(state => !state.Document.IsValidObject);
        DocumentDependencies? state = _dependencyDocuments.Find(candidate => candidate.Document.Equals(document));
        if (state is not null) return state;
        state = new(document);
        _dependencyDocuments.Add(state);
        return state;
    }

    /// <summary>
    /// Drains captured ids into ONE canonical HumanEdit batch and sends it. Returns true
    /// only when every dequeued id was read and enqueued.
    /// </summary>
    private bool Drain(
        Document? document,
        string? documentIdentity,
        ReverseSession session,
        CancellationToken token,
        PassDeadline passDeadline,
        bool canWrite)
    {
        // Read before anything is dequeued, so this pass hands off only the captures the guard had
        // seen when the pass began.
        long capturedThrough = document is null ? 0 : DependencyCaptureOf(document);
        // Diverged element reads are looked up only when there is a document. Without one the pass
        // runs with none.
        HumanEditPass pass = new(_baseline, documentIdentity, session.LevelNames, document is null
            ? null : RevitReverseReadBaselines.DivergedElementReadsOf(document, _coordinator, _ledger));
        CaptureSources sources = new(document, _log);
        bool allThisPassHandled = true;
        int processed = 0;
        List<ModifiedElementCapture> rawModified = new();
        Dictionary<long, Document> sourceOf = new();
        // Every dequeued capture counts toward the per-pass id limit, including captures from
        // other documents that are dropped. Those drops are counted for the discard warning.
        while (processed < App.MaxReverseIdsPerPass && _pendingElementIds.TryDequeue(out PendingModified capture))
        {
            processed++;
            // A capture from another document never reaches the drain's reads: its
            // ElementIds are addresses in that document's own id space.
            if (!sources.Matches(capture.Source)) continue;
            rawModified.Add(capture.Capture);
            // Keyed by element id, so a later capture of the same element overwrites the source
            // recorded for it.
            sourceOf[capture.Capture.ElementId] = capture.Source;
        }
        // A burst of steps captures the SAME element once per step; read it once.
        var modifiedDeduped = ModifiedElementCapture.OncePerElement(rawModified);

        int modifiedIndex = 0;
        List<PendingModified> modifiedToRetry = new();
        List<PendingAdded> addsToRetry = new();
        List<PendingDeleted> deletesToRetry = new();
        List<ModifiedElementCapture> modifiedInBatch = new();
        List<(PendingAdded PendingAdd, ElementSpec Spec, string Key, int Index)> addsInBatch = new();
        List<(PendingAdded PendingAdd, string Name, double Elevation, int Index)> levelAddsInBatch = new();
        List<(PendingDeleted PendingDelete, ConstraintPlan Plan)> revokesInBatch = new();
        List<PendingDeleted> deletesInBatch = new();
        List<PendingDeleted> levelDeletesInBatch = new();
        // Decides which outer catch handles an exception: before the batch is enqueued the
        // captures are re-queued, afterwards they are not.
        bool enqueuedAny = false;
        try
        {
            for (; modifiedIndex < modifiedDeduped.Count; modifiedIndex++)
            {
                if (token.IsCancellationRequested || passDeadline.Expired(_clock.Now))
                {
                    // On cancellation or deadline, the unread captures go back with their sources.
                    // The index is set to the end so the outer catch puts back nothing a second
                    // time.
                    _pendingElementIds.PutBack(
                        modifiedDeduped.Skip(modifiedIndex)
                            .Select(modified => new PendingModified(
                                sourceOf[modified.ElementId], modified)).ToList());
                    modifiedIndex = modifiedDeduped.Count; break;
                }
                var modified = modifiedDeduped[modifiedIndex];
                try
                {
                    // Reviving an unpinned grid is a forward concern, so a revival also asks for a
                    // forward pass while the capture continues to be read.
                    if (RevitGridCreator.ReviveUnpinnedGrid(
                        document, documentIdentity, modified.ElementId, _coordinator))
                        App.RequestForwardApplyIfPending?.Invoke();
                    if (document is not null
                        && RerouteCurtainPanelSwap(document, sourceOf[modified.ElementId], modified.ElementId))
                    {
                        _retries.Succeeded(modified.ElementId); continue;
                    }
                    IReadOnlyList<ChangedField> changed = ResolveTrackedChanges(document, modified);
                    if (changed.Count == 0)
                    {
                        // No tracked fields means nothing to post. The id is marked succeeded,
                        // which drops it from the retry counts.
                        _log.Verbose("[reverse] drain: id={Id} -> no tracked fields (untracked, or not in doc '{Doc}')", modified.ElementId, document?.Title ?? "(none)"); _retries.Succeeded(modified.ElementId); continue;
                    }
                    // The room edit is used only when the element at that id still has the
                    // UniqueId it had when captured, so a recycled id never carries another
                    // element's room edit.
                    ObservedRoomEdit? roomEdit = document?.GetElement(new ElementId(modified.ElementId)) is { } editedElement
                        && editedElement.UniqueId == modified.RoomEdit?.UniqueId
                            ? modified.RoomEdit
                            : null;
                    // Overrides that all equal their baseline add nothing, and the id is marked
                    // succeeded without entering the batch.
                    if (pass.AddFieldOverrides(changed, modified.ElementId, roomEdit) == 0)
                    {
                        _log.Verbose("[reverse] drain: id={Id} -> every field matches its baseline; nothing moved", modified.ElementId); _retries.Succeeded(modified.ElementId); continue;
                    }
                    // The id is marked succeeded only after the batch has been enqueued, so a
                    // failed enqueue can still count it as a failure.
                    modifiedInBatch.Add(modified);
                }
                catch (Exception failure)
                {
                    // One failed element leaves the pass partial, which withholds the dependency
                    // hand-off, and the capture is re-queued until its retries run out.
                    allThisPassHandled = false;
                    PendingModified failed = new(sourceOf[modified.ElementId], modified);
                    FailedAfterDequeue(failure, "modified", modified.ElementId, documentIdentity,
                        () => modifiedToRetry.Add(failed));
                }
            }
            // With no document the add loop does not run, so pending adds stay queued for a later
            // pass.
            if (document is null && !_pendingAddedIds.IsEmpty)
                _log.Warning("[reverse] added-drain skipped: no active document (pendingAdd={Add})", _pendingAddedIds.Count);
            List<(Element Element, bool ArrivedByUndoOrRedo)> addedThisPass = new();
            IReadOnlyDictionary<string, Level>? levels = null;
            ElevatorDesignFacts? elevators = null;
            // The add loop stops at the shared id limit, on cancellation or at the deadline.
            // Whatever is still queued then waits for the next pass.
            while (document is not null && processed < App.MaxReverseIdsPerPass
                && !token.IsCancellationRequested
                && !passDeadline.Expired(_clock.Now)
                && _pendingAddedIds.TryDequeue(out PendingAdded pendingAdded))
            {
                // A foreign-document add counts toward the limit and is dropped.
                if (!sources.Matches(pendingAdded.Source))
                {
                    processed++;
                    continue;
                }
                long id = pendingAdded.ElementId;
                try
                {
                    FamilyReplacementCapture? replacement = pendingAdded.Replacement;
                    // An incomplete replacement must be resolved before its adds can be read. If
                    // it cannot be written or resolved, the add is kept for retry and the loop
                    // stops, so later adds stay queued behind it.
                    if (replacement is not null && !replacement.Complete)
                    {
                        if (!canWrite || !ResolveFamilyReplacements(
                            document, replacement, token, passDeadline, ref processed))
                        {
                            addsToRetry.Add(pendingAdded);
                            break;
                        }
                    }
                    // An add the replacement paired with a deleted owned element, or held back, is
                    // not posted as a new element.
                    if (pendingAdded.Replacement is { } claimedReplacement
                        && (claimedReplacement.Matches.ContainsKey(id)
                            || claimedReplacement.HeldAdded.Contains(id)))
                    {
                        _retries.Succeeded(id);
                        continue;
                    }
                    // Checked again because resolving a replacement advances the processed count
                    // and may use up the budget or the deadline.
                    if (processed >= App.MaxReverseIdsPerPass || token.IsCancellationRequested
                        || passDeadline.Expired(_clock.Now))
                    { addsToRetry.Add(pendingAdded); break; }
                    processed++;
                    Element? el = document.GetElement(new ElementId(id));
                    // An element that no longer exists has nothing to read, and the id is marked
                    // succeeded.
                    if (el is null) { _log.Verbose("[reverse] added-drain: id={Id} -> element gone", id); _retries.Succeeded(id); continue; }
                    addedThisPass.Add((el, pendingAdded.ArrivedByUndoOrRedo));
                    // The levels map and elevator facts are built on the first add that needs them
                    // and then shared by every later add in this pass.
                    ElementSpec? spec = RevitReverseAddReader.TryRead(
                        document, el, string.Empty, elementId => _ledger.Resolve(elementId, _ => null), levels ??= RevitReverseAddReader.LevelsByName(document), _trackedFieldReader.Findings, elevators ??= ElevatorDesignFacts.From(_coordinator.LatestSnapshot));
                    _log.Write(spec is not null ? LogEventLevel.Debug : LogEventLevel.Verbose,
                        "[reverse] added-drain: id={Id} category={Category} type={Type} spec={HasSpec}", id, el.Category?.Name, el.GetType().Name, spec is not null);
                    // An element with no spec is not a tracked kind, so it is marked succeeded and
                    // not posted.
                    if (spec is null) { _retries.Succeeded(id); continue; }
                    // The name is derived from the kind, the read name and the element id, so two
                    // adds never share a name.
                    spec = spec with { Name = ReverseAddNaming.NameFor(spec.Kind, spec.Name, id) };
                    // The item count before the add is this item's index in the batch. The add
                    // claim uses it to find the item in the reply.
                    int addIndex = pass.Items.Count;
                    pass.AddElementAdded(session.LevelNames.Apply(spec), spec);
                    // Level adds are recorded in the level ledger after the enqueue, while other
                    // adds are recorded in the binding ledger.
                    if (el is Level addedLevel)
                    {
                        levelAddsInBatch.Add((pendingAdded, spec.Name,
                            RevitLevelElevation.ProjectMeters(addedLevel), addIndex));
                    }
                    else
                    {
                        addsInBatch.Add((pendingAdded, spec, el.UniqueId, addIndex));
                    }
                }
                catch (Exception failure)
                {
                    allThisPassHandled = false;
                    // The document is copied into a non-null local so the given-up callback can
                    // use it.
                    Document readDocument = document;
                    FailedAfterDequeue(failure, "added", id, documentIdentity, () => addsToRetry.Add(pendingAdded),
                        () =>
                        {
                            // Runs only when the capture is given up and its replacement is
                            // unfinished. The remaining additions are held, the delete captures of
                            // the held deletions are released, and a terminal hold is reported.
                            if (pendingAdded.Replacement is not { Complete: false } unfinished) return;
                            unfinished.HoldRemaining();
                            foreach (long heldId in unfinished.HeldDeleted)
                                ReleaseDeleteCapture(heldId);
                            ReportReplacementHold(readDocument, "The family replacement capture could not be read after repeated attempts. Its unverified additions remain unbound and its owned deletions stay absent; repair the source before retrying.");
                        },
                        givenUpConsequence: pendingAdded.Replacement is { Complete: false }
                            ? "Unverified replacement additions remain unbound; owned deletions stay absent and require source repair."
                            : null);
                }
            }
            // Identity stamps copied onto new elements are cleared even if an unrelated
            // edit in the same batch fails to decode.
            if (document is not null && canWrite)
                ClearCopiedStamps(document, addedThisPass);

            // Evaluated once. If the pass is already cancelled or out of time, no delete is
            // dequeued. Otherwise the delete loop runs to the end of the queue without checking
            // the deadline or the id limit again.
            bool passHandled = !token.IsCancellationRequested
                && !passDeadline.Expired(_clock.Now);
            while (passHandled
                && _pendingDeletedIds.TryDequeue(out PendingDeleted capture))
            {
                long deletedId = capture.ElementId;
                if (!sources.Matches(capture.Source))
                {
                    // A foreign delete is dropped, and its held delete capture is released.
                    ReleaseDeleteCapture(deletedId);
                    continue;
                }
                if (capture.Replacement is { Complete: false })
                {
                    // A delete whose replacement is unresolved waits for the add side to finish
                    // the pairing.
                    deletesToRetry.Add(capture); continue;
                }
                if (capture.Replacement?.HeldDeleted.Contains(deletedId) is true)
                {
                    // A held deletion is not posted, and its capture is released.
                    ReleaseDeleteCapture(deletedId); _retries.Succeeded(deletedId); continue;
                }
                if (capture.Replacement?.ReplacedDeleted.Contains(deletedId) is true)
                {
                    // A replaced deletion passes its identity on to the replacement, so no delete
                    // is posted for it.
                    _retries.Succeeded(deletedId); continue;
                }
                try
                {
                    // The order of precedence is a constraint plan first, then a known story, then
                    // an element binding key.
                    ConstraintPlan? plan = _constraintLedger?.Resolve(deletedId);
                    if (plan is not null)
                    {
                        pass.AddConstraintDeleted(plan);
                        revokesInBatch.Add((capture, plan));
                    }
                    else if (capture.Story is not null)
                    {
                        levelDeletesInBatch.Add(capture);
                    }
                    else
                    {
                        // The identity was captured at the change event; re-resolving here
                        // could find a different element once the id is reused.
                        string? deletedKey = capture.CapturedKey ?? _ledger.Resolve(deletedId, _ => null);
                        if (deletedKey is { Length: > 0 })
                        {
                            // The swapped-door path runs only when an element still sits at the
                            // deleted id.
                            if (capture.SwappedDoorIdentity is { } doorIdentity
                                && document?.GetElement(new ElementId(deletedId)) is { } deletedElement)
                            {
                                // An element that is not a curtain cell panel means the swap no
                                // longer applies, so the captured delete is cancelled instead of
                                // posted.
                                if (deletedElement is not FamilyInstance swappedPanel
                                    || !RevitCurtainGridCells.IsCellPanel(swappedPanel))
                                {
                                    _coordinator.HumanDeletes.CancelCaptured(deletedId);
                                    _retries.Succeeded(deletedId);
                                    continue;
                                }
                                // Clearing the door identity is a write, so a read-only drain
                                // keeps the delete for retry.
                                if (!canWrite)
                                {
                                    deletesToRetry.Add(capture); continue;
                                }
                                // A panel whose door identity cannot be cleared throws, and the
                                // capture goes through the failure path instead of being posted.
                                if (!RevitElementIdentityStamp.ClearRemovedCurtainDoor(
                                    document!, swappedPanel, doorIdentity, _log))
                                    throw new InvalidOperationException(
                                        "The removed curtain door's identity could not be cleared from its panel.");
                            }
                            pass.AddElementDeleted(deletedKey, deletedId);
                            deletesInBatch.Add(capture);
                        }
                        else
                        {
                            // No key means the element was never bound, so nothing is posted and
                            // its capture is released.
                            ReleaseDeleteCapture(deletedId); _retries.Succeeded(deletedId);
                        }
                    }
                }
                catch (Exception failure)
                {
                    allThisPassHandled = false;
                    FailedAfterDequeue(failure, "deleted", deletedId, documentIdentity,
                        () => deletesToRetry.Add(capture),
                        () => ReleaseDeleteCapture(deletedId));
                }
            }
            // Level deletes are added after all element deletes, so they come later in the batch.
            foreach (PendingDeleted levelDelete in levelDeletesInBatch)
                pass.AddLevelDeleted(new DeletedLevel(
                    levelDelete.ElementId, levelDelete.Story!.Value));

            // Builds one claim per add, pointing at its batch index. The last flag marks level
            // adds.
            IReadOnlyList<ReverseAddClaim> addClaims =
            [
                .. addsInBatch.Select(add => new ReverseAddClaim(
                    add.Index, add.Spec.Name, add.PendingAdd.ElementId, false)),
                .. levelAddsInBatch.Select(add => new ReverseAddClaim(
                    add.Index, add.Name, add.PendingAdd.ElementId, true)),
            ];
            // Hand-off is offered only when this pass handled everything. A false return means
            // nothing was sent, and every capture read into the batch fails and is re-queued.
            if (!EnqueueBatch(session, documentIdentity, pass, null, null, null,
                addClaims, DependencyHandOff(document, capturedThrough, allThisPassHandled)))
            {
                FailBatch(null);
                return false;
            }
            // From here on the batch is out, so an exception falls to the later catch and no
            // capture is re-queued or posted again.
            enqueuedAny = true;
            foreach ((PendingAdded pendingAdd, ElementSpec spec, string key, _) in addsInBatch)
            {
                // A new element is bound under its read name and IFC GlobalId, then registered as
                // a reverse adoption with its UniqueId.
                _ledger.RecordCreated(
                    pendingAdd.ElementId,
                    ElementBindingIdentity.From(spec.Name, spec.IfcGlobalId));
                _coordinator.RegisterReverseAdopt(spec.Name, pendingAdd.ElementId, key);
                _retries.Succeeded(pendingAdd.ElementId);
            }
            foreach ((PendingDeleted pendingDelete, ConstraintPlan plan) in revokesInBatch)
            {
                // A revoke marks the constraint as pending revocation, forgets its element and
                // releases the delete capture.
                _constraintLedger!.MarkPendingRevoke(plan.Key);
                _constraintLedger.Forget(pendingDelete.ElementId);
                ReleaseDeleteCapture(pendingDelete.ElementId);
                _retries.Succeeded(pendingDelete.ElementId);
            }
            foreach (PendingDeleted delete in deletesInBatch)
            {
                // Only a swapped-door delete forgets its ledger binding here.
                if (delete.SwappedDoorIdentity is not null && delete.CapturedKey is { } deleteKey)
                    _ledger.Forget(delete.ElementId, deleteKey);
                ReleaseDeleteCapture(delete.ElementId);
                _retries.Succeeded(delete.ElementId);
            }
            foreach ((PendingAdded pendingAdd, string name, double elevation, _) in levelAddsInBatch)
            {
                _levelIdentities.RecordHumanAdded(pendingAdd.ElementId, name, elevation);
                _retries.Succeeded(pendingAdd.ElementId);
            }
            foreach (PendingDeleted levelDelete in levelDeletesInBatch)
            {
                _levelIdentities.Forget(levelDelete.ElementId);
                ReleaseDeleteCapture(levelDelete.ElementId);
                _retries.Succeeded(levelDelete.ElementId);
            }
            foreach (ModifiedElementCapture modifiedCapture in modifiedInBatch)
            {
                _retries.Succeeded(modifiedCapture.ElementId);
            }
            // False means some id failed this pass, and FailedAfterDequeue has already re-queued
            // or given it up.
            return allThisPassHandled;
        }
        catch (Exception ex) when (!enqueuedAny)
        {
            // An exception outside the per-element catches must not strand the remaining
            // dequeued ids: they go back to their queues.
            _pendingElementIds.PutBack(modifiedDeduped.Skip(modifiedIndex)
                .Select(modified => new PendingModified(sourceOf[modified.ElementId], modified)).ToList());
            FailBatch(ex);
            return false;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[reverse] the bookkeeping after an enqueued human edit batch failed; the batch itself is sent");
            return false;
        }
        finally
        {
            // Always runs. The retry lists, including those filled by FailBatch, go back to their
            // queues, and any discards are warned about once.
            _pendingElementIds.PutBack(modifiedToRetry);
            _pendingAddedIds.PutBack(addsToRetry);
            _pendingDeletedIds.PutBack(deletesToRetry);
            sources.WarnWhenDiscarded();
        }

        // Every capture read into the batch counts a failed pass and is re-queued.
        void FailBatch(Exception? failure)
        {
            foreach (ModifiedElementCapture batchModified in modifiedInBatch)
            {
                PendingModified held = new(sourceOf[batchModified.ElementId], batchModified);
                FailedAfterDequeue(failure, "modified", batchModified.ElementId, documentIdentity,
                    () => modifiedToRetry.Add(held));
            }
            foreach (PendingAdded batchAdd in addsInBatch.Select(add => add.PendingAdd)
                .Concat(levelAddsInBatch.Select(add => add.PendingAdd)))
            {
                FailedAfterDequeue(failure, "added", batchAdd.ElementId, documentIdentity,
                    () => addsToRetry.Add(batchAdd));
            }
            foreach (PendingDeleted batchDelete in deletesInBatch.Concat(levelDeletesInBatch)
                .Concat(revokesInBatch.Select(revoke => revoke.PendingDelete)))
            {
                FailedAfterDequeue(failure, "deleted", batchDelete.ElementId, documentIdentity,
                    () => deletesToRetry.Add(batchDelete),
                    () => ReleaseDeleteCapture(batchDelete.ElementId));
            }
            modifiedInBatch.Clear();
            addsInBatch.Clear();
            levelAddsInBatch.Clear();
            deletesInBatch.Clear();
            levelDeletesInBatch.Clear();
            revokesInBatch.Clear();
        }
    }

    /// <summary>
    /// Drains the captured edits of the active document before the payload unloads;
    /// captures no surviving document can read are dropped and counted.
    /// </summary>
    internal void DrainBeforeQuit()
    {
        // Nothing captured means nothing to drain or report.
        if (CapturedBacklog == 0) return;
        if (App.CurrentDocument is { IsValidObject: true } current)
        {
            // The active document is still readable, so it is drained with writing allowed.
            DrainWhileReadable(current, "quit", true, LostWithTheUnloadedPayload);
            return;
        }
        // With no readable document, a source filter built for a null document matches nothing, so
        // every capture is dropped and held delete captures are released. The count that is logged
        // is the number dropped.
        CaptureSources none = new(null, _log);
        int held = KeepOnly(_pendingElementIds, capture => none.Matches(capture.Source))
            + KeepOnly(_pendingAddedIds, capture => none.Matches(capture.Source))
            + KeepOnly(_pendingDeletedIds, capture => none.Matches(capture.Source),
                capture => ReleaseDeleteCapture(capture.ElementId));
        _log.Warning(
            "[reverse] quit: {Count} captured id(s) belong to documents already closed " +
            "and cannot be read or posted. A field edit of an owned element is re-read " +
            "by the next session's reconcile sweep of a saved file; an add, a delete " +
            "or a constraint revoke is LOST (#2009)", held);
    }

    /// <summary>Posts the captured edits of a document being torn down while it is
    /// still readable, pass by pass while the backlog shrinks, within a short budget.</summary>
    private void DrainWhileReadable(Document document, string trigger, bool canWrite, string whatIsLost)
    {
        // A closed gate posts nothing. The captures stay queued, and the warning says what will
        // become of them.
        ReverseSession? session = _session();
        if (!GatesOpen(document, session, out ReverseChannelGate gate))
        {
            _log.Warning(
                "[reverse] {Trigger}: {Count} captured human edit(s) are not posted: {Reason}. {WhatIsLost}",
                trigger, CapturedBacklog, ReverseChannelGates.Reason(gate), whatIsLost);
            return;
        }
        string? documentKey = RevitDocumentKeys.KeyFor(document, _log);
        _trackedFieldReader.SetActiveDocument(document);
        // The session is stamped with this document's binding and level names before any pass
        // runs.
        session = StampedFor(session, document);
        PassDeadline deadline = _coordinator.DeadlineIn(QuitDrainBudget);
        // No cancellation token is used, so only the budget or an empty backlog ends the loop.
        while (!deadline.Expired(_clock.Now) && !NothingCaptured)
        {
            int before = CapturedBacklog;
            Drain(document, documentKey, session, CancellationToken.None, deadline, canWrite);
            // Example: a backlog of 10 that is still 10 after a pass, because retries were
            // re-queued, ends the loop at once instead of spinning until the budget runs out.
            if (CapturedBacklog >= before) break; // no progress: leave the rest held
        }
        if (CapturedBacklog > 0)
        {
            _log.Warning("[reverse] {Trigger}: {Count} captured human edit(s) could not be posted " +
                "before the drain ran out of time or stopped making progress. {WhatIsLost}", trigger, CapturedBacklog, whatIsLost);
        }
    }

    /// <summary>
    /// Owned-field reconcile in bounded slices: re-read the owned elements' tracked
    /// fields and post those that diverge from their recorded baseline.
    /// </summary>
    private bool ReconcileOwnedFields(Document document, string? documentIdentity, ReverseSession session, CancellationToken token, PassDeadline deadline)
    {
        _trackedFieldReader.SetActiveDocument(document);
        // The lap's id list is snapshotted once per lap. It holds the owned element ids, the
        // project information element and the known level ids, so elements bound mid-lap wait for
        // the next lap.
        if (_ownedFieldsLapIds is null)
        {
            _ownedFieldsLapIds = OwnedFieldsLap.Ids(
                _ledger.OwnedElementIds().Append(document.ProjectInformation.Id.Value),
                _levelIdentities.KnownIds);
        }
        List<long> ownedFieldsLapIds = _ownedFieldsLapIds;
        try
        {
            while (!_ownedFieldsCursor.Complete)
            {
                // On cancellation or deadline the cursor keeps its position, so the next pass
                // resumes after the last slice it posted.
                if (token.IsCancellationRequested
                    || deadline.Expired(_clock.Now)) return false;
                IReadOnlyList<long> slice = _ownedFieldsCursor.NextSlice(ownedFieldsLapIds, OwnedFieldsSliceSize);
                // Each slice gets its own pass and batch, so a failed slice does not discard the
                // slices already posted.
                HumanEditPass pass = new(_baseline, documentIdentity, session.LevelNames, RevitReverseReadBaselines.DivergedElementReadsOf(document, _coordinator, _ledger));
                int stoodDown = 0;
                foreach (long elementId in slice)
                {
                    ElementBindingIdentity? ownedIdentity = _ledger.IdentityForElement(elementId);
                    // Elements the coordinator excludes from this lap are counted and not read.
                    if (ownedIdentity is not null && _coordinator.ReconcileLapSkips(ownedIdentity.SourceName)) { stoodDown++; continue; }
                    try
                    {
                        IReadOnlyList<ChangedField> changed = _trackedFieldReader.ReadChanges(elementId);
                        pass.AddFieldOverrides(changed, elementId, null);
                    }
                    catch (Exception ex)
                    {
                        // One unreadable element is logged and skipped, and the lap carries on.
                        _log.Warning(ex, "[reverse] reconcile: owned element {Id} cannot be read or posted; the lap skips it", elementId);
                    }
                }
                if (stoodDown > 0) _log.Information("[reverse] reconcile: skipped {Count} owned element(s) a reopen found diverged and a judgment found showing Lanlafen AI's last write (the forward pass writes the design next) or with no record of it (held until a person chooses a version)", stoodDown);
                // A batch that cannot be prepared aborts the whole lap, which the catch restarts
                // from scratch.
                if (!EnqueueBatch(session, documentIdentity, pass))
                    throw new InvalidOperationException(
                        $"The reconcile batch of {pass.Items.Count} element(s) could not be prepared; the lap restarts.");
                // Stamping runs only after the slice's batch was enqueued.
                StampFirstSight(document, slice);
            }
        }
        catch (Exception ex)
        {
            // The snapshot, the cursor and the lap are reset together, so the next pass starts a
            // fresh lap over a new snapshot.
            _ownedFieldsLapIds = null; _ownedFieldsCursor.Reset(); _lap.Abandoned();
            _log.Warning(ex, "[reverse] owned-field reconcile failed mid-sweep (non-fatal); the next pass restarts it");
            return false;
        }
        // A completed lap clears its snapshot and cursor, so the next owed lap takes a new one.
        _ownedFieldsLapIds = null;
        _ownedFieldsCursor.Reset();
        return true;
    }

    private IReadOnlyList<ChangedField> ResolveTrackedChanges(Document? document, ModifiedElementCapture capture)
    {
        // The second argument is true only for an undo or redo capture whose host type was among
        // the restored layers. It is false for a capture without undone ids or without a document.
        return _trackedFieldReader.ReadChanges(capture.ElementId,
            capture.UndoneIds is { } undoneIds && document is not null
                && UndoRestoredLayers(document, capture.ElementId, undoneIds));
    }

    /// <summary>
    /// A layered host type counts as restored when it is itself layered. A host instance counts
    /// when its type's id was among the ids the undo or redo modified. Any other element returns
    /// false.
    /// </summary>
    private static bool UndoRestoredLayers(
        Document document, long elementId, IReadOnlySet<long> undoneIds) =>
        document.GetElement(new ElementId(elementId)) switch
        {
            HostObjAttributes type => RevitHostTypeStructureReader.IsLayeredHostType(type),
            HostObject host => undoneIds.Contains(host.GetTypeId().Value),
            _ => false,
        };

    /// <summary>
    /// First-sight host-type stamping for the slice's host elements: every type is read
    /// before any host is stamped.
    /// </summary>
    private void StampFirstSight(Document document, IReadOnlyList<long> slice)
    {
        // The read-type cache is shared by every host in the slice, so a type shared by many hosts
        // is read once.
        List<FirstSightStamp> planned = new();
        Dictionary<ElementId, LiveHostTypeStructure> readTypes = new();
        foreach (long hostId in slice)
        {
            if (document.GetElement(new ElementId(hostId)) is not HostObject host) continue;
            ILayeredHostCommand? outgoingCommand =
                _ledger.IdentityForElement(hostId) is not { } hostIdentity
                    ? null
                    : _coordinator.LastWrittenCommand(hostIdentity.SourceName) as ILayeredHostCommand;
            FirstSightStamp? stamp = RevitHostTypeProvenance.PlanFirstSight(
                host, outgoingCommand, readTypes);
            if (stamp is not null) planned.Add(stamp);
        }
        // Everything must have read before any host is stamped — an early
        // write would move a later unread type's element set mid-pass.
        RevitHostTypeProvenance.StampFirstSight(document, planned, _log);
    }

    /// <summary>
    /// Reports a human edit that lands on Lanlafen AI-created elements, named by their
    /// source elements.
    /// </summary>
    private void PublishAffectedEditNotice(ReverseSession session, HumanEditPass pass)
    {
        // Nothing is reported unless the session's document is a valid Document.
        if (session.SessionDocument is not Document document || !document.IsValidObject) return;
        string[] names = AffectedSourceNames(pass);
        // The notice names the distinct source names, at most twelve, of the elements the pass
        // affects.
        if (names.Length > 0)
            App.ReportAffectedNativeEdit?.Invoke(document, session.SessionId, names);
    }

    /// <summary>
    /// Each element key in the pass is resolved to its bound source name. Unbound keys drop out,
    /// and duplicates are removed by ordinal comparison.
    /// </summary>
    private string[] AffectedSourceNames(HumanEditPass pass) =>
        ReverseTranslator.ElementKeysOf(pass.ItemsAsRead)
            .Select(key =>
                _ledger.IdentityForServerKey(key)?.SourceName)
            .OfType<string>().Distinct(StringComparer.Ordinal).Take(12).ToArray();
    public void Execute(UIApplication app)
    {
        _log.Debug("[reverse] Execute enter: pendingMod={Mod} pendingAdd={Add} pendingDel={Del}", _pendingElementIds.Count, _pendingAddedIds.Count, _pendingDeletedIds.Count);
        OperationGuard? guard = App.CurrentGuard;
        // With no guard the pass runs under a token that is never cancelled, and EndOperation is
        // skipped.
        CancellationToken token = guard?.BeginOperation(Channel) ?? CancellationToken.None;
        // A single deadline covers both the reconcile step and the drain, so a long lap leaves
        // less time for the queues.
        PassDeadline deadline = _coordinator.DeadlineIn(App.MaxApplyPassDuration);
        string? drainedDocumentKey = null;
        try
        {
            // The app's current document is preferred, and the active UI document is the fallback.
            Document? document = App.CurrentDocument ?? app.ActiveUIDocument?.Document;
            ReverseSession? session = _session();

            ReverseChannelGate gateState;
            // A closed gate marks the lap as stalled. Only a wire-schema hold asks for a
            // continuation, because the other gates need a new event to open.
            if (!GatesOpen(document, session, out gateState))
            {
                HoldAtTheGate(gateState, session);
                SweepCannotRunNow();
                if (gateState == ReverseChannelGate.HeldForWireSchema) RequestContinuationOrDefer(guard);
                return;
            }
            // The key stays null when the document yields none. The sweep request and the baseline
            // notice then depend on it being set.
            drainedDocumentKey = RevitDocumentKeys.KeyFor(document!, _log);
            // True only when captures were queued as this pass began.
            _drainingHumanCaptures = !NothingCaptured;
            _inbox.Apply(drainedDocumentKey);
            _trackedFieldReader.SetActiveDocument(document!);
            session = StampedFor(session, document!);
            if (drainedDocumentKey is not null)
                RequestFirstSweepIfNeeded(drainedDocumentKey);
            // Read before the step runs, so the drain's lap bookkeeping happens only on passes
            // that began with no lap owed.
            bool lapWasOwed = _lap.Owed(_inbox.Requested);
            bool moreOwnedFieldWork = RunReconcileStep(
                document, drainedDocumentKey, session, token, deadline);
            int capturedBefore = CapturedBacklog;
            bool modifiedDrained = Drain(document, drainedDocumentKey, session, token, deadline, true);
            // Tells the lap how the backlog changed across a drain that ran without a lap.
            if (!lapWasOwed) _lap.DrainedWithoutALap(
                capturedBefore, CapturedBacklog, _inbox.Armed, token.IsCancellationRequested);
            // Reported only when the drain handled every id, the queues are empty and this
            // document has already completed a sweep.
            if (modifiedDrained && drainedDocumentKey is not null && NothingCaptured
                && _baseline.HasCompletedASweep(drainedDocumentKey))
            {
                _baseline.HumanChangesDrained(drainedDocumentKey);
            }
            // A pass that reached here counts as complete and advanced in the failed-pass guard.
            _failedPasses.RecordPass(incomplete: false, advanced: true);
            FlushFindings?.Invoke();
            // Raises another pass when captures remain for the document or the lap has more work.
            if (ReverseDrainContinuation.Needed(_pendingElementIds.Count, _pendingAddedIds.Count,
                _pendingDeletedIds.Count, document != null, moreOwnedFieldWork))
                RequestContinuationOrDefer(guard);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[reverse] Execute failed");
            SweepCannotRunNow();
            // Every failure records an incomplete pass. At the limit the drain stops raising
            // itself, so a pass that keeps failing cannot loop forever.
            SweepStallOutcome outcome = _failedPasses.RecordPass(incomplete: true, advanced: false);
            if (outcome.JustReachedLimit)
            {
                _log.Warning(
                    "[reverse] {Count} passes in a row failed; the channel stops re-raising itself until a new event (a document change, a reconnect) runs it, holding {Backlog} captured id(s)",
                    FailedPassReRaiseLimit, CapturedBacklog);
            }
            else if (outcome.StillInProgress && !NothingCaptured)
            {
                ReRaise("retry after a failed pass");
            }
        }
        finally
        {
            // Always runs. It clears the draining flag, ends the guard's operation, may release a
            // forward pass waiting on the sweep, and notifies listeners.
            _drainingHumanCaptures = false;
            guard?.EndOperation();
            ResumeAForwardPassHeldForTheSweep(drainedDocumentKey);
            NotifyCapturedHumanEditsChanged();
        }
    }

    /// <summary>Raises the external event again so the next drain pass runs.</summary>
    private void ReRaise(string why)
    {
        _log.Debug("[reverse] {Why}: requesting the next pass", why);
        // A waker takes over the raise itself. Without one, the event is raised directly and the
        // message loop is woken so it runs.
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
        // With no event bound the raise returns null and is logged as a warning.
        ExternalEventRequest? raised = _event?.Raise();
        _log.Write(RaiseLogLevel(raised), "[reverse] continuation raise -> {Raised}",
            raised?.ToString() ?? "(no event bound)");
    }

    /// <summary>
    /// A raise that was neither accepted nor denied — no event bound, pending or timed
    /// out — is logged as a warning.
    /// </summary>
    private static LogEventLevel RaiseLogLevel(ExternalEventRequest? raised)
        => raised is ExternalEventRequest.Accepted or ExternalEventRequest.Denied
            ? LogEventLevel.Debug
            : LogEventLevel.Warning;

    /// <summary>
    /// Records the lap as stalled when this Execute held it on a gate.
    /// </summary>
    private void SweepCannotRunNow()
    {
        // Records the stall against the inbox's current arming.
        _lap.MarkStalled(_inbox.Armed);
    }

    private void ResumeAForwardPassHeldForTheSweep(string? documentIdentity)
    {
        // SweepSettled fires when no sweep is coming, when the document has no key, or when the
        // baseline has no sweep pending for it. Otherwise a forward pass waiting on the sweep
        // keeps waiting for a later pass.
        if (!SweepWillSettle
            || documentIdentity is null
            || !_baseline.SweepPending(documentIdentity))
            SweepSettled?.Invoke();
    }

    private bool GatesOpen(Document? document, [NotNullWhen(true)] ReverseSession? session, out ReverseChannelGate gate)
    {
        DocumentBinding binding = ProjectBinding.ReadDocumentBinding(document);
        bool heldForWireSchema = App.CurrentGuard?.IsHeldForWireSchema ?? false;
        bool hasSessionAndSender = session is not null && App.CurrentSender is not null;
        Document? sessionDocument = session?.SessionDocument as Document;
        // The gate is decided from the document's binding, any wire-schema hold, whether there is
        // a session and a sender, both project ids, and whether the session belongs to another
        // document.
        gate = ReverseChannelGates.Decide(binding, heldForWireSchema, hasSessionAndSender,
            App.CurrentBinding?.ProjectId, session?.ProjectId,
            sessionDocument is not null && document is not null
                && !RevitDocumentKeys.IsSameDocument(sessionDocument, document, _log));
        // The refusal warning is logged once per refusal; any other gate re-arms it.
        _refusedHoldWarned &= gate is ReverseChannelGate.Disconnected
            or ReverseChannelGate.ClaimNotHeld or ReverseChannelGate.ConnectedToCentral;
        // Open also requires a session, which lets the caller use it as non-null.
        return gate == ReverseChannelGate.Open && session is not null;
    }

    private void HoldAtTheGate(ReverseChannelGate gate, ReverseSession? session)
    {
        // The three refusal gates warn once while captures wait. The wire-schema hold logs each
        // pass at information level. NoSession and AnotherDocument warn every pass while captures
        // wait. AnotherProject warns every pass even with nothing captured.
        switch (gate)
        {
            case ReverseChannelGate.Disconnected:
                if (CapturedBacklog > 0 && !_refusedHoldWarned)
                {
                    _refusedHoldWarned = true;
                    _log.Warning("[reverse] Execute HOLD: the user disconnected this document from its Lanlafen AI project — posting nothing; holding {Add} added / {Mod} modified / {Del} deleted edit(s) for a reconnect to that project (an import into a new project carries them instead)",
                        _pendingAddedIds.Count, _pendingElementIds.Count, _pendingDeletedIds.Count);
                }
                break;
            case ReverseChannelGate.ClaimNotHeld:
                if (CapturedBacklog > 0 && !_refusedHoldWarned)
                {
                    _refusedHoldWarned = true;
                    _log.Warning("[reverse] Execute HOLD: the server has not shown this file to be its design's (a copy of another file, or a claim not answered yet) — posting nothing; holding {Add} added / {Mod} modified / {Del} deleted edit(s) in this file until its claim is held (a new Lanlafen AI project's import carries them instead)",
                        _pendingAddedIds.Count, _pendingElementIds.Count, _pendingDeletedIds.Count);
                }
                break;
            case ReverseChannelGate.ConnectedToCentral:
                if (CapturedBacklog > 0 && !_refusedHoldWarned)
                {
                    _refusedHoldWarned = true;
                    _log.Warning("[reverse] Execute HOLD: this document is connected to its central model, which Lanlafen AI does not work on — posting nothing; holding {Add} added / {Mod} modified / {Del} deleted edit(s)",
                        _pendingAddedIds.Count, _pendingElementIds.Count, _pendingDeletedIds.Count);
                }
                break;
            case ReverseChannelGate.HeldForWireSchema:
                _log.Information("[reverse] Execute HOLD: awaiting a matching grants frame — holding {Add} added / {Mod} modified / {Del} deleted edit(s), reconcile armed={Reconcile}",
                    _pendingAddedIds.Count, _pendingElementIds.Count, _pendingDeletedIds.Count, _lap.Owed(_inbox.Requested));
                break;
            case ReverseChannelGate.NoSession:
                if (CapturedBacklog > 0)
                    _log.Warning("[reverse] Execute HOLD: hasSession={HasSession} hasSender={HasSender} — holding {Add} added / {Mod} modified / {Del} deleted edit(s) until a session posts them",
                        session is not null, App.CurrentSender is not null,
                        _pendingAddedIds.Count, _pendingElementIds.Count, _pendingDeletedIds.Count);
                break;
            case ReverseChannelGate.AnotherProject:
                _log.Warning("[reverse] Execute HOLD: this document is bound to project {Owned} but the live session is on {SessionProject} — holding {Add} added / {Mod} modified / {Del} deleted edit(s) until the two agree, rather than posting them into the wrong project",
                    App.CurrentBinding?.ProjectId, session?.ProjectId,
                    _pendingAddedIds.Count, _pendingElementIds.Count, _pendingDeletedIds.Count);
                break;
            case ReverseChannelGate.AnotherDocument:
                if (CapturedBacklog > 0)
                    _log.Warning("[reverse] Execute HOLD: the live session belongs to another document — holding {Add} added / {Mod} modified / {Del} deleted edit(s) rather than reading them out of this one and posting them to the session's design",
                        _pendingAddedIds.Count, _pendingElementIds.Count, _pendingDeletedIds.Count);
                break;
        }
    }

    /// <summary>
    /// Runs one step of an owed reconcile lap; returns whether more lap work remains.
    /// A new lap or a different document restarts the snapshot and the cursor together.
    /// </summary>
    private bool RunReconcileStep(Document? document, string? documentIdentity, ReverseSession session,
        CancellationToken token, PassDeadline deadline)
    {
        // With no lap owed there is no work, and any stall mark is cleared.
        if (!_lap.Owed(_inbox.Requested))
        {
            _lap.ClearStalled();
            return false;
        }
        // The lap is still owed but cannot run without a document and key, so returning true keeps
        // continuations coming.
        if (document is null || documentIdentity is null) return true;
        // A new lap or a different document restarts the snapshot and the cursor together, and the
        // arm this lap completes against is read here.
        if (_lap.BeginStep(_inbox.Armed) || !ReferenceEquals(document, _ownedFieldsLapDocument))
        {
            _ownedFieldsLapDocument = document;
            _ownedFieldsLapIds = null;
            _ownedFieldsCursor.Reset();
            _lapEpoch = _baseline.LatestSweepArm(documentIdentity);
        }
        // Compared after the step to decide whether the cursor moved.
        int positionBefore = _ownedFieldsCursor.Position;
        bool completed = ReconcileOwnedFields(document, documentIdentity, session, token, deadline);
        if (completed)
        {
            // Completion is recorded against the arm read at the start of the lap, not the latest
            // one.
            _baseline.SweepCompleted(documentIdentity, _lapEpoch);
            _lap.Completed();
        }
        else if (token.IsCancellationRequested)
        {
            // Cancellation returns at once without counting a stall pass.
            return false;
        }
        bool stillOwed = _lap.Owed(_inbox.Requested);
        // Example: a lap owed for three passes with the cursor unmoved reaches the limit and
        // warns. StillInProgress is then false, so the lap is marked stalled and no continuation
        // is raised for it.
        SweepStallOutcome outcome = _ownedFieldsStallGuard.RecordPass(stillOwed,
            completed || _ownedFieldsCursor.Position != positionBefore);
        if (outcome.JustReachedLimit)
        {
            _log.Warning("[reverse] owned-field reconcile made no progress for {Count} consecutive passes — pausing its re-raise until a new event (a reconnect, a document change) revives it; a forward pass waiting for this sweep now proceeds, and what it writes posts whole later",
                OwnedFieldsStallPassLimit);
        }
        if (stillOwed && !outcome.StillInProgress) _lap.MarkStalled(_inbox.Armed);
        else _lap.ClearStalled();
        return outcome.StillInProgress;
    }

    /// <summary>
    /// Qualifies the native changes saved in a reopened document against its accepted
    /// checkpoint and decides how forward seeding may proceed.
    /// </summary>
    internal SavedRecoveryGate RecoverSavedCheckpoint(Document document, string documentKey, string projectId,
        RevitTrackedFieldReader reader, bool observedDocumentOpened)
    {
        // The incarnation is computed once and used for every lookup in this recovery.
        string incarnation = RevitDocumentWriteGuard.NativeEvidenceIncarnation(document);
        _coordinator.HumanDeletes.SetRecoveredScope(documentKey);
        // Recoveries of closed documents are pruned before this document's state is consulted.
        _savedRecoveries.RemoveAll(saved => !saved.Document.IsValidObject);
        // A pending acceptance is taken before the prior-incarnation check, so an accepted earlier
        // recovery is forgotten first.
        TakeAcceptRequest(document, incarnation);
        // A recovery from an earlier incarnation that still blocks this one keeps the new
        // incarnation unsettled.
        if (BlockedByAPriorIncarnation(document, incarnation))
            return SavedCheckpointRecovery.UnsettledPriorIncarnation;
        return RecoverIncarnation(document, documentKey, projectId, reader, observedDocumentOpened, incarnation,
            SavedRecoveryOf(document, incarnation));
    }

    private SavedRecoveryGate RecoverIncarnation(Document document, string documentKey, string projectId,
        RevitTrackedFieldReader reader, bool observedDocumentOpened, string incarnation,
        SavedCheckpointRecovery? recovery)
    {
        try
        {
            // A recorded recovery is reused, and a fresh one is read only when none exists. A
            // failure fails the recovery with its message and keeps forward seeding on hold.
            recovery ??= ReadSavedRecovery(document, documentKey, projectId, reader, observedDocumentOpened, incarnation);
            return NextSavedRecoveryStep(document, documentKey, projectId, recovery);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[recovery] saved native delta could not be qualified; forward seeding remains on hold");
            return SavedCheckpointRecovery.Fail(recovery ?? SavedRecoveryOf(document, incarnation), ex.Message);
        }
    }

    private bool BlockedByAPriorIncarnation(Document document, string incarnation) =>
        _savedRecoveries.Exists(saved => saved.Document.Equals(document) && saved.Recovery.Blocks(incarnation));

    /// <summary>
    /// Find returns the default tuple when nothing matches, so its Recovery is null.
    /// </summary>
    private SavedCheckpointRecovery? SavedRecoveryOf(Document document, string incarnation) =>
        _savedRecoveries.Find(saved => saved.Document.Equals(document) && saved.Recovery.Incarnation == incarnation).Recovery;

    private SavedCheckpointRecovery ReadSavedRecovery(Document document, string documentKey, string projectId,
        RevitTrackedFieldReader reader, bool observedDocumentOpened, string incarnation)
    {
        (NativeCheckpointRecoveryRead read, SavedCheckpointRecovery recovery) =
            RevitAcceptedCheckpointCoordinator.ReadSavedRecovery(document, documentKey, projectId, reader,
                _baseline, observedDocumentOpened, PersonAccepted(document, incarnation), incarnation);
        // Registered immediately, so the recovery is recorded before it settles or reads any
        // further.
        _savedRecoveries.Add((document, recovery));
        if (read.Plan.State == CheckpointRecoveryState.Retired)
            _log.Information("[recovery] the saved checkpoint is a design this file left for project {Project}: it is retired, and the new design owns nothing here until it adopts the model (its import) or creates its own elements", projectId);
        // With no checkpoint, the recovery settles on whether checkpoint schema data is present,
        // and a refusal text is computed only when it is needed.
        if (recovery.Checkpoint is null)
        {
            bool carriesCheckpointSchema = document.ProjectInformation.GetEntitySchemaGuids()
                .Any(AcceptedCheckpointStorage.SchemaGuids.Contains);
            recovery.SettleWithoutCheckpoint(carriesCheckpointSchema, () => MissingCheckpointRefusal(document));
            return recovery;
        }
        LogRecoveryRead(document, read);
        // Owned elements missing from the reopened file are held as recovered deletes.
        HoldMissingOwned(document, documentKey, recovery);
        return recovery;
    }

    private void LogRecoveryRead(Document document, NativeCheckpointRecoveryRead read)
    {
        _log.Information("[recovery] saved checkpoint read {State}: changed [{Changed}], deleted [{Deleted}], {Added} added, judged by their stamps [{Distrusted}]{Reason}",
            read.Plan.State,
            string.Join(", ", read.Plan.Changed.Select(entry => entry.SourceName)),
            string.Join(", ", read.Plan.Deleted.Select(entry => entry.SourceName)),
            read.Plan.AddedNativeUniqueIds.Count,
            string.Join(", ", read.Plan.Distrusted.Select(entry => entry.SourceName)),
            read.Plan.Reason is null ? "" : ": " + read.Plan.Reason);
        foreach (string uniqueId in read.Plan.HoldNativeUniqueIds.Take(LoggedHoldElements))
        {
            // Ids with the category-material prefix name a category's material, not an element, so
            // they are not looked up.
            _log.Information("[recovery] the hold is about {UniqueId}: {Element}", uniqueId,
                uniqueId.StartsWith("category-material:", StringComparison.Ordinal)
                    ? "a category's material (Object Styles)"
                    : DescribeDependency(document.GetElement(uniqueId)));
        }
        // Example: 27 held ids log 20 descriptions and then one line for the 7 more.
        if (read.Plan.HoldNativeUniqueIds.Count > LoggedHoldElements)
            _log.Information("[recovery] the hold is about {More} more elements",
                read.Plan.HoldNativeUniqueIds.Count - LoggedHoldElements);
        foreach (string uniqueId in read.Plan.AddedViews)
            _log.Information("[recovery] view {UniqueId} was added after acceptance; its readings judge nothing: {Element}",
                uniqueId, DescribeDependency(document.GetElement(uniqueId)));
        foreach (string uniqueId in read.Plan.RemovedViews)
            _log.Information("[recovery] view {UniqueId} was removed after acceptance (deleted, or nothing protected shows in it now); its accepted readings judge nothing: {Element}",
                uniqueId, DescribeDependency(document.GetElement(uniqueId)));
    }

    private static string DescribeDependency(Element? dependency) =>
        dependency is not null
            ? $"ElementId={dependency.Id.Value} {dependency.Category?.Name ?? dependency.GetType().Name} '{dependency.Name}'"
            : "gone";

    private void HoldMissingOwned(Document document, string documentKey, SavedCheckpointRecovery recovery)
    {
        // Each owned entry whose element is gone has its server key held, scoped to this
        // document's key.
        foreach (string serverKey in recovery.MissingOwnedServerKeys(uniqueId => document.GetElement(uniqueId) is not null))
            _coordinator.HumanDeletes.HoldRecovered(serverKey, documentKey);
    }

    private SavedRecoveryGate NextSavedRecoveryStep(Document document, string documentKey, string projectId,
        SavedCheckpointRecovery recovery)
    {
        // Delta is null until the first Next, so the regenerated list is logged only on the first
        // step.
        bool firstStep = recovery.Delta is null;
        SavedRecoveryStep step = recovery.Next(RevitDocumentWriteGuard.NativeRevision(document), _coordinator.LatestSnapshot);
        if (firstStep && recovery.Delta is { Regenerated.Count: > 0 } delta)
            _log.Information("[recovery] regenerated by Revit, read unchanged, nothing posted: [{Regenerated}]",
                string.Join(", ", delta.Regenerated.Select(entry => entry.SourceName)));
        return step.Action switch
        {
            SavedRecoveryAction.AdoptReflected => AdoptReflectedRecovery(document, documentKey, recovery),
            SavedRecoveryAction.Submit => SubmitSavedRecovery(document, documentKey, projectId, recovery),
            _ => step.Gate,
        };
    }

    private SavedRecoveryGate AdoptReflectedRecovery(Document document, string documentKey, SavedCheckpointRecovery recovery)
    {
        // The model already shows the recovered deletes, so their recovered holds are released.
        foreach (NativeCheckpointEntry entry in recovery.Delta.Deleted)
            _coordinator.HumanDeletes.ReleaseRecovered(entry.ServerKey, documentKey);
        // The model already holds the recovered changes: over their last-write records they settle
        // as a delivered post of them would, so the reconcile sweep does not post them a second time.
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted =
            AppliedBaselineStorage.Read(document, reason => throw new InvalidOperationException(reason));
        var reflected = new List<IHumanEdit>();
        foreach (SavedCheckpointChange change in recovery.Delta.Changes)
        {
            // The last-write record is loaded only for changes whose element still exists. The
            // edit is built either way, with a null element id for a missing element.
            long? elementId = document.GetElement(change.Entry.NativeUniqueId)?.Id.Value;
            if (elementId is { } id)
                RevitAcceptedCheckpointCoordinator.LoadLastWriteRecord(document, documentKey, _baseline, persisted, change.Entry, id);
            reflected.Add(new FieldOverridesHumanEdit
            {
                ElementGuid = change.Entry.ServerKey,
                ElementId = elementId,
                Overrides = [.. change.PostedFields.Select(field => new FieldOverrideItem { Field = field.Key, Value = field.Value })],
            });
        }
        // Enqueued and marked delivered in the same step, so the baseline treats the changes as
        // already posted.
        if (reflected.Count > 0) _baseline.HumanEditDelivered(_baseline.HumanEditEnqueued(documentKey, reflected));
        RegisterRecoveredAdditions(document, recovery.Delta);
        // Additions are registered before the recovery settles, so a missing or changed addition
        // throws before the settle.
        return recovery.SettleReflected();
    }

    private SavedRecoveryGate SubmitSavedRecovery(Document document, string documentKey, string projectId,
        SavedCheckpointRecovery recovery)
    {
        ReverseSession? live = RecoverySessionFor(document, projectId);
        // Without a live session for this project and document the recovery waits for one.
        if (live is null) return recovery.AwaitSession();
        ReverseSession session = StampedFor(live, document);
        SavedRecoverySubmission submission = PrepareSavedRecovery(document, documentKey, session, recovery);
        // A preparation that yields no pass returns its hold gate.
        if (submission.Pass is not { } pass) return submission.Hold;
        string operationId = recovery.BeginSubmission(_baseline, documentKey, pass);
        // The session's base hash is replaced by the precondition's, and the conclusion is routed
        // back to this recovery by operation id.
        bool enqueued = EnqueueBatch(session with { BaseHash = submission.Precondition.BaseHash }, documentKey, pass,
            submission.Precondition, outcome => ConcludeSavedRecovery(operationId, recovery, outcome), operationId);
        return recovery.Submitted(enqueued);
    }

    private SavedRecoverySubmission PrepareSavedRecovery(Document document, string documentKey, ReverseSession session,
        SavedCheckpointRecovery recovery)
    {
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted =
            AppliedBaselineStorage.Read(document, reason => throw new InvalidOperationException(reason));
        SavedRecoverySubmission submission = recovery.Prepare(session.SourceProjectId, _baseline, session.LevelNames,
            (entry, elementId) => RevitAcceptedCheckpointCoordinator.LoadLastWriteRecord(
                document, documentKey, _baseline, persisted, entry, elementId),
            documentKey);
        // Unreadable wall-opening origins are only warned about here. The preparation keeps native
        // geometry for them.
        foreach (SavedCheckpointChange change in recovery.Delta.Changes.Where(candidate => candidate.OriginUnreadable))
            _log.Warning("[recovery] wall opening {Key} origin is unreadable: no trusted authored/native pair; preserving native geometry and posting other readable fields",
                change.Entry.ServerKey);
        return submission;
    }

    private void ConcludeSavedRecovery(string operationId, SavedCheckpointRecovery recovery, HumanEditConclusion outcome)
    {
        _log.Information("[recovery] saved native recovery operation {OperationId} concluded {Conclusion} (receipt {Branch} revision {Revision})",
            operationId, outcome.Conclusion, outcome.Receipt?.BranchId ?? "none", outcome.Receipt?.ContentRevision);
        recovery.Conclude(outcome);
        // A concluded recovery may unblock forward seeding, so a pending forward pass is
        // requested.
        App.RequestForwardApplyIfPending?.Invoke();
    }

    private ReverseSession? RecoverySessionFor(Document document, string projectId)
    {
        ReverseSession? session = _session();
        // Recovery posts require both a session and a sender.
        if (session is null || App.CurrentSender is null) return null;
        // The session must be for the recovery's project and must belong to this document.
        if (session.ProjectId != projectId || !RevitSessionDocument.Matches(session, document)) return null;
        return session;
    }

    private void RegisterRecoveredAdditions(Document document, SavedCheckpointDelta delta)
    {
        foreach (SavedCheckpointAddition addition in delta.Additions)
        {
            // A missing addition or one whose IFC GlobalId changed throws before it is registered.
            // Earlier additions in the loop stay registered.
            Element element = document.GetElement(addition.NativeUniqueId)
                ?? throw new InvalidOperationException("The recovered native addition is no longer present.");
            ElementSpec spec = addition.Spec;
            if (RevitIfcExporter.GlobalIdFor(element) != spec.IfcGlobalId)
                throw new InvalidOperationException("The recovered native addition changed its stable identity.");
            _ledger.RecordCreated(element.Id.Value, ElementBindingIdentity.From(spec.Name, spec.IfcGlobalId));
            _coordinator.RegisterReverseAdopt(spec.Name, element.Id.Value, element.UniqueId);
        }
    }

    internal static string? MissingCheckpointRefusal(Document document)
    {
        // Family documents and invalid documents are refused outright.
        if (!document.IsValidObject || document.IsFamilyDocument)
            return "Saved-checkpoint recovery requires a valid project document.";
        // Persisted applied baselines without a checkpoint are refused.
        if (AppliedBaselineStorage.Read(document, reason => throw new InvalidOperationException(reason)).Count > 0)
            return "This document has accepted native bindings but no complete checkpoint. Measure and adopt its current state before applying changes.";
        // Returns null, meaning no refusal, only when no element carries ownership evidence.
        if (!ContainsOwnershipEvidence(document)) return null;
        return "This document contains existing Lanlafen AI ownership evidence without a complete checkpoint. Measure and adopt its current state; missing elements must not be recreated.";
    }

    private static bool ContainsOwnershipEvidence(Document document)
    {
        using FilteredElementCollector collector = new(document);
        using LogicalOrFilter everyElement = new(new ElementIsElementTypeFilter(), new ElementIsElementTypeFilter(true));
        // The filter keeps both element types and non-types, so every element in the document is
        // tested.
        return collector.WherePasses(everyElement).Any(CarriesOwnershipEvidence);
    }

    private static bool CarriesOwnershipEvidence(Element element)
    {
        // Either the identity schema or a non-blank source-name stamp counts as evidence, and so
        // does a maintained adopted level.
        if (element.GetEntitySchemaGuids().Contains(FennoRaElementIdentity.SchemaGuid)
            || !string.IsNullOrWhiteSpace(RevitElementIdentityStamp.ReadSourceName(element)))
            return true;
        return element is Level level && FennoRaAdoptedLevel.IsMaintained(level);
    }

    private void ReleaseDeleteCapture(long elementId)
    {
        // The same id is released from both the element-delete and the story-delete holds.
        _coordinator.HumanDeletes.ReleaseCaptured(elementId);
        _levelIdentities.DeletedStories.ReleaseCaptured(elementId);
    }

    /// <summary>
    /// Pairs the additions of an owned family's replacement with the deleted owned
    /// element and adopts each accepted replacement under the retained identity.
    /// </summary>
    private bool ResolveFamilyReplacements(
        Document document, FamilyReplacementCapture capture, CancellationToken token,
        PassDeadline deadline, ref int processed)
    {
        // The replacement advances under the shared id limit and the pass deadline.
        return capture.Advance(App.MaxReverseIdsPerPass, ref processed,
            () => token.IsCancellationRequested || deadline.Expired(_clock.Now),
            id => document.GetElement(new ElementId(id)) is FamilyInstance candidate
                && candidate.Location is LocationPoint
                    ? RevitElementIdentityStamp.ReadSourceName(candidate)
                    : null,
            replacement =>
            {
                Element? instance = document.GetElement(new ElementId(replacement.AddedId));
                // The document key is required. Without it, or once the added element is gone, the
                // replacement is rejected.
                string? key = RevitDocumentKeys.KeyFor(document, _log);
                return instance is not null
                    && key is not null
                    && _coordinator.ReplaceOwnedFamily(key, replacement, instance.UniqueId, _ledger,
                        originalUniqueId => RevitFamilyReplacementStamp.Apply(
                            document, instance, replacement.Identity, originalUniqueId, _log));
            },
            (replacement, accepted) =>
            {
                if (accepted)
                {
                    // An accepted replacement's new element is queued for a field read under the
                    // retained identity.
                    _pendingElementIds.Enqueue(new PendingModified(
                        document, new ModifiedElementCapture(replacement.AddedId, null, null)));
                    _log.Information("[reverse] owned family {Name} replaced {PreviousId} with {ElementId}; identity retained", replacement.Identity.SourceName, replacement.DeletedId, replacement.AddedId);
                    return;
                }
                // A rejected replacement releases the deleted element's capture and reports a
                // terminal hold.
                ReleaseDeleteCapture(replacement.DeletedId);
                ReportReplacementHold(document, $"The replacement of {replacement.Identity.SourceName} could not be verified. The new native element stays unbound and the deleted owned element stays absent; repair the source before retrying.");
            });
    }

    private void ReportReplacementHold(Document document, string reason)
    {
        _log.Warning("[reverse] {Reason}", reason);
        RevitDocumentWriteGuard.ReportNativeOperationHold(document, new(
            NativeOperationHoldReason.RetainedMembershipReviewTerminal, reason, null));
    }

    /// <summary>Clears copied placement identity even if an unrelated edit in the
    /// same batch fails the strict decoder.</summary>
    private void ClearCopiedStamps(Document document, List<(Element Element, bool ArrivedByUndoOrRedo)> addedThisPass)
    {
        try
        {
            // A failure here is logged instead of thrown, so the batch still posts.
            RevitElementIdentityStamp.ClearCopiedStamps(document, addedThisPass, _log);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "[reverse] clearing the identity stamps copied onto {Count} added element(s) failed", addedThisPass.Count);
        }
    }

    /// <summary>
    /// Re-queues a dequeued capture when reading or decoding it fails, so a transient
    /// Revit-side condition does not lose the edit. After three failed passes in a row
    /// the capture is given up and the reconcile sweep is armed.
    /// </summary>
    private void FailedAfterDequeue(
        Exception? failure,
        string queue,
        long elementId,
        string? documentIdentity,
        Action requeue,
        Action? givenUp = null,
        string? givenUpConsequence = null)
    {
        // While the retry counter allows it, the capture is re-queued and the document stays
        // undrained this pass.
        if (_retries.Failed(elementId))
        {
            requeue();
            _log.Warning(failure,
                "[reverse] {Queue} id={Id} failed after it was dequeued; it is re-queued and the document stays undrained this pass",
                queue, elementId);
            return;
        }
        // When retries run out, the given-up action runs, then the sweep is requested and applied
        // to this document so a field edit is read again.
        givenUp?.Invoke();
        _inbox.RequestSweep();
        _inbox.Apply(documentIdentity);
        _log.Warning(failure,
            "[reverse] GAVE UP on {Queue} id={Id} after {Limit} failed passes in a row; the reconcile sweep is armed, which re-reads a field edit, but nothing re-posts an add, a delete or a constraint revoke: {Consequence}",
            queue, elementId, 3,
            givenUpConsequence ?? (queue == "modified"
                ? "this field edit waits for the sweep"
                : "this edit is LOST"));
    }

    /// <summary>The session stamped with THIS document's project binding and usable
    /// level names.</summary>
    private ReverseSession StampedFor(ReverseSession session, Document document)
        => session with
        {
            SourceProjectId = ProjectBinding.ReadDocumentBinding(document).BoundProjectId,
            LevelNames = LevelNamesOf(document)
        };

    /// <summary>
    /// The usable level names: this document's own level candidates plus the levels
    /// the latest snapshot provisions.
    /// </summary>
    private ReverseLevelNames LevelNamesOf(Document? document)
    {
        // Without a document or a snapshot no level names are usable.
        if (document is null || _coordinator.LatestSnapshot is not { } snapshot)
            return ReverseLevelNames.None;
        // Cached levels are invalidated first, so the candidates reflect the document now.
        RevitCreatorSupport.InvalidateLevels();
        return ReverseLevelNames.Build(
            RevitCreatorSupport.LevelCandidatesOf(document),
            ForwardTranslator.LevelsToProvision(snapshot));
    }

    /// <summary>
    /// Prepares a drained batch and hands it to <see cref="App.CurrentSender"/>.
    /// </summary>
    /// <returns>
    /// Whether the batch was prepared and handed to the sender (an empty batch counts).
    /// </returns>
    private bool EnqueueBatch(
        ReverseSession session, string? documentIdentity, HumanEditPass pass,
        SavedCheckpointPrecondition? recoveryPrecondition = null,
        Action<HumanEditConclusion>? onConcluded = null,
        string? recoveryOperationId = null,
        IReadOnlyList<ReverseAddClaim>? addClaims = null,
        Func<bool, DependencyEditPost?>? handOffDependencyHolds = null)
    {
        // A null claim list is treated as empty.
        addClaims ??= Array.Empty<ReverseAddClaim>();
        foreach (ChangedField wallOpeningOrigin in pass.UnreadableWallOpeningOrigins)
            _log.Warning("[reverse] wall opening {Key} id={Id} origin is unreadable: no matching authored/native baseline; preserving live geometry and posting other readable fields", wallOpeningOrigin.ElementGuid, wallOpeningOrigin.ElementId);
        HumanEditBatchEvent? evt = pass.BuildEvent();
        // An empty pass sends nothing, releases any handed-over holds and counts as success.
        if (evt is null)
        {
            // Nothing to post: what was handed over is released.
            handOffDependencyHolds?.Invoke(false);
            return true;
        }
        // An ordinary batch publishes the affected-edit notice, while a recovery batch carries its
        // precondition instead.
        if (recoveryPrecondition is null)
            PublishAffectedEditNotice(session, pass);
        else
            evt = evt with { Payload = evt.Payload with { RecoveryPrecondition = recoveryPrecondition } };
        // These values are read before the send, so the reply log and the conclusion callback see
        // this pass's values.
        string elements = pass.Elements;
        string kind = pass.Kind;
        int items = pass.Items.Count;
        IReadOnlyList<string> deletedKeys = pass.DeletedKeys;
        IReadOnlyList<string> deletedStories = pass.DeletedStories;
        IEnumerable<string> affectedNames = ReverseTranslator.ElementKeysOf(pass.ItemsAsRead)
            .Select(key => _ledger.IdentityForServerKey(key)?.SourceName)
            .OfType<string>();
        // Fields queued for posting are held in the coordinator by source name and element id.
        foreach (FieldOverridesHumanEdit fieldEdit in pass.ItemsAsRead.OfType<FieldOverridesHumanEdit>())
        {
            if (fieldEdit.Overrides.Count > 0
                && fieldEdit.ElementId is { } elementId
                && _ledger.IdentityForServerKey(fieldEdit.ElementGuid) is { } identity)
                _coordinator.HoldForQueuedHumanFields(identity.SourceName, elementId,
                    [.. fieldEdit.Overrides.Select(field => field.Field)]);
        }
        IReadOnlyList<string> divergedKeys = _coordinator.DivergedKeysHeldForAPersonsEdit(affectedNames);
        DependencyEditPost? dependencyPost = null;
        // The callback is omitted when there is nothing to conclude: no deletes, deleted stories,
        // diverged keys, add claims, recovery callback or hand-off.
        Action<HumanEditConclusion>? onSettled =
            deletedKeys.Count == 0 && deletedStories.Count == 0 && divergedKeys.Count == 0
            && addClaims.Count == 0 && onConcluded is null && handOffDependencyHolds is null
                ? null
                : outcome =>
                {
                    SettleAddClaims(pass.Description, outcome, addClaims);
                    foreach (string deletedKey in deletedKeys)
                        _coordinator.HumanDeletes.Conclude(deletedKey, outcome);
                    foreach (string deletedStory in deletedStories)
                        _levelIdentities.DeletedStories.Conclude(deletedStory, outcome);
                    foreach (string divergedKey in divergedKeys)
                        _coordinator.DivergedPostConcluded(divergedKey, outcome);
                    // dependencyPost is assigned after preparation and read only when the batch
                    // concludes.
                    if (dependencyPost is not null)
                        _coordinator.DependencyEditPostConcluded(dependencyPost, outcome);
                    onConcluded?.Invoke(outcome);
                };
        SendItem item;
        try
        {
            item = session.Client.PrepareHumanEdit<HumanEditBatchEvent>(
                session.SessionId, session.SessionToken, evt, session.BaseHash, session.SourceProjectId,
                pass.Description, pass.RecoverableBySweep, pass.ElementKeys,
                reply => LogPosted(kind, items, elements, reply),
                onSettled, recoveryOperationId);
        }
        catch (Exception ex)
        {
            // A batch that fails to prepare holds nothing and hands off nothing, so the caller's
            // captures can be retried.
            _log.Error(ex, "[reverse] {Description} could not be prepared, so it is NOT sent", pass.Description);
            return false;
        }
        // The baseline ticket is taken only when there is a document key.
        HumanEditTicket? ticket = documentIdentity is null
            ? null
            : _baseline.HumanEditEnqueued(documentIdentity, pass.ItemsAsRead);
        foreach (string deletedKey in deletedKeys)
            _coordinator.HumanDeletes.Hold(deletedKey);
        foreach (string deletedStory in deletedStories)
            _levelIdentities.DeletedStories.Hold(deletedStory);
        // Hand-off happens after the holds, just before the enqueue, so the post carries the
        // handed names.
        dependencyPost = handOffDependencyHolds?.Invoke(true);
        App.CurrentSender.Enqueue(item with { Ticket = ticket });
        return true;
    }

    /// <summary>
    /// Judges a concluded batch's add claims: adds the server holds nowhere have their
    /// claims rolled back; adds the reply does not mention keep theirs.
    /// </summary>
    private void SettleAddClaims(string description, HumanEditConclusion outcome,
        IReadOnlyList<ReverseAddClaim> addClaims)
    {
        // No claims means nothing to judge.
        if (addClaims.Count == 0) return;
        ReverseAddClaims.Verdict verdict = ReverseAddClaims.Judge(outcome, addClaims);
        if (verdict.NotHeld.Count > 0)
        {
            _log.Warning("[reverse] {Description} concluded {Conclusion}: the server holds {Count} of its add(s) nowhere — rolling back their claims, the person's elements stay in Revit, unowned: [{Names}]",
                description, outcome.Conclusion, verdict.NotHeld.Count,
                string.Join(", ", verdict.NotHeld.Select(claim => claim.Name)));
            // Claims the server holds nowhere are handed to the inbox to be rolled back.
            _inbox.AddClaimsNotHeld(verdict.NotHeld);
        }
        // Adds the reply does not mention keep their claims.
        if (verdict.Unknown > 0)
            _log.Warning("[reverse] {Description} was delivered, but its reply does not say what became of {Count} add(s) (past the reply's cap, or no batch reply): their claims stand",
                description, verdict.Unknown);
    }

    private void LogPosted(string kind, int items, string elements, HumanEditReply reply)
    {
        _log.Information("[reverse] posted {Kind:l} items={Items} elements=[{Elements}] status={Status}",
            kind, items, elements, reply.Status);
        foreach (var t in reply.Told)
            _log.Information("[reverse] human edit batch item {Index} ({Element}): {Outcome} — {Reason}",
                t.Index, t.Element, t.Outcome, t.Reason);
        // Logs the count only when the reply reports omitted items.
        if (reply.Applied?.ToldOmittedCount is > 0 and long omitted)
            _log.Information("[reverse] human edit batch: {Count} more declined or skipped item(s) are past the reply's cap and not listed", omitted);
    }

    /// <summary>
    /// Discards the captures another document reported than the current one: their
    /// ElementIds are recycled per document and cannot be addressed in the new one.
    /// </summary>
    internal void DiscardPendingIds(string reason)
    {
        // Room observations are reset before dropping, since their element ids belong to the old
        // document.
        RevitRecoveredRoomObservations.Reset(_coordinator);
        CaptureSources activeOnly = new(App.CurrentDocument, _log);
        (int adds, int modified, int deleted) = DropCaptures(activeOnly.Matches);
        // When nothing was dropped, retries are kept and no notice is sent.
        if (adds + modified + deleted == 0) return;
        _log.Warning(
            "[reverse] DISCARDING {Add} added / {Mod} modified / {Del} deleted id(s) another document reported than the session's new one — {Reason}. Revit recycles ElementIds, so reading them in the new document would write a human's edit onto an unrelated element. A field edit of an owned element among them is re-read by a later reconcile sweep of its own document; an add, a delete or a constraint revoke is LOST",
            adds, modified, deleted, reason);
        // Retry counts are cleared, since ids from the old document no longer mean anything.
        _retries.Clear();
        // A drain is raised only when captures remain.
        if (!NothingCaptured) _event?.Raise();
        NotifyCapturedHumanEditsChanged();
    }

    /// <summary>
    /// Drops the captured human edits a reconnecting document held for a different
    /// project: they name the previous design's elements.
    /// </summary>
    internal void DiscardHeldCapturesForANewProject(Document document, string projectId)
    {
        RevitRecoveredRoomObservations.Reset(_coordinator);
        CaptureSources reconnected = new(document, _log);
        (int adds, int modified, int deleted) =
            DropCaptures(source => !reconnected.Matches(source));
        // Reset even when nothing is dropped, so a later refusal warns again.
        _refusedHoldWarned = false;
        if (adds + modified + deleted == 0) return; // nothing was captured — nothing to discard
        _retries.Clear();
        _log.Information(
            "[reverse] '{Title}' is reconnecting to project {Project}, " +
            "not the one it was disconnected from — discarding the {Add} added / " +
            "{Mod} modified / {Del} deleted edit(s) held while it was disconnected " +
            "instead of posting them: they name the previous design's elements, and " +
            "importing the Revit model into the new project carries every one of them",
            document.Title, projectId, adds, modified, deleted);
        NotifyCapturedHumanEditsChanged();
    }

    /// <summary>Keeps the captures <paramref name="keepSource"/> accepts, in order,
    /// and releases what it rejects. Returns how many were discarded per queue.</summary>
    private (int Adds, int Modified, int Deleted) DropCaptures(Func<Document, bool> keepSource)
    {
        // The discard counts are returned in the order adds, modified, deleted.
        int modified = KeepOnly(_pendingElementIds, capture => keepSource(capture.Source));
        int added = KeepOnly(_pendingAddedIds, capture => keepSource(capture.Source));
        // Dropped deletes also release their held delete captures.
        int deleted = KeepOnly(_pendingDeletedIds, capture => keepSource(capture.Source),
            dropped => ReleaseDeleteCapture(dropped.ElementId));
        return (added, modified, deleted);
    }

    private static int KeepOnly<T>(CaptureQueue<T> queue, Func<T, bool> keep,
        Action<T>? dropped = null)
    {
        // Takes everything out and puts the survivors back in their relative order.
        IReadOnlyList<T> all = queue.TakeAll();
        List<T> kept = new(all.Count);
        foreach (T capture in all)
        {
            if (keep(capture)) kept.Add(capture);
            else dropped?.Invoke(capture);
        }
        queue.PutBack(kept);
        return all.Count - kept.Count;
    }

    /// <summary>
    /// Drains the closing document's captured native ids while it can still be read,
    /// when it is the current document.
    /// </summary>
    internal void DrainBeforeTheDocumentCloses(Document closing)
    {
        try
        {
            // Only the current document with captures waiting is drained.
            if (CapturedBacklog > 0
                && RevitDocumentKeys.IsSameDocument(closing, App.CurrentDocument, _log))
            {
                // Writing is not allowed, so stamp clearing, swapped-door deletes and unfinished
                // replacements are left for retry and then reported as lost.
                DrainWhileReadable(closing, "the current document is closing",
                    false, LostOnceTheDocumentCloses);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[reverse] draining the closing session document's captured edits failed; {Count} are held",
                CapturedBacklog);
        }
    }

    /// <summary>
    /// Queues named elements for a field read without a captured change event.
    /// </summary>
    public void RequestElementReads(Document document, IEnumerable<long> elementIds)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(elementIds);
        int requested = 0;
        foreach (long id in elementIds)
        {
            // Each id is queued as a plain modification with no undo ids or room edit.
            _pendingElementIds.Enqueue(new PendingModified(document, new ModifiedElementCapture(id, null, null)));
            requested++;
        }
        // An empty list raises nothing.
        if (requested == 0) return;
        _event?.Raise();
        App.WakeRevitMessageLoop();
    }

    public bool RequestFirstSweepIfNeeded(string documentIdentity)
    {
        // No session, an earlier sweep or an already owed lap means no first sweep is armed.
        if (_session() is null || _baseline.HasCompletedASweep(documentIdentity) || _lap.Owed(_inbox.Requested))
            return false;

        _log.Information(
            "[reverse] document {Document} has not been swept: arming its first owned-field reconcile lap (nothing is recorded as a baseline until a lap has covered the document)",
            documentIdentity);
        // Arming and then applying to this document makes the lap owed on the next Execute.
        _inbox.RequestSweep();
        _inbox.Apply(documentIdentity);
        return true;
    }

    public void RequestDrainContinuation()
    {
        _event?.Raise();
        App.WakeRevitMessageLoop();
    }

    public EventHandler<DocumentChangedEventArgs> Subscribe(IRevitEvents events)
    {
        ArgumentNullException.ThrowIfNull(events);
        RevitRecoveredRoomObservations.Reset(_coordinator);
        events.DocumentChanged += OnDocumentChangedEvent;
        // Starts the generation at 0 on the first call. A later call adds one instead.
        _dependencyChangeGeneration = _dependencyChangeGeneration.GetValueOrDefault(-1) + 1;
        _log.Information("Subscribed to DocumentChanged for reverse listener (#4)");
        // The handler is returned so the caller can unsubscribe it.
        return OnDocumentChangedEvent;
    }

    private void OnDocumentChangedEvent(object? sender, DocumentChangedEventArgs e) => OnDocumentChanged(e);

    /// <summary>Captures one document change's elements for the drain.</summary>
    internal void OnDocumentChanged(DocumentChangedEventArgs e)
    {
        // Incremented before any filtering, so every event after Subscribe advances the
        // generation. The addition is checked and throws on overflow rather than wrapping.
        if (_dependencyChangeGeneration is { } generation)
            _dependencyChangeGeneration = checked(generation + 1);
        Document? readableDocument = null;
        try
        {
            Document doc = e.GetDocument();
            readableDocument = doc;
            string[] txNames = e.GetTransactionNames().ToArray();
            UndoOperation op = e.Operation;
            bool replayKind = op is UndoOperation.TransactionUndone or UndoOperation.TransactionRedone;
            // One read per event keeps every test below on the same truth.
            bool forwardApplyActive = _forwardApplyActive();
            bool fennoRaChange = RevitDocumentWriteGuard.IsFennoRaChange(doc, op);
            RevitFloorPlanRefusals.ObserveChange(doc, fennoRaChange,
                () => e.GetModifiedElementIds().Select(id => id.Value));
            RevitRecoveredRoomObservations? recovery = RevitRecoveredRoomObservations.Active(
                _coordinator, doc);
            // Fast path: an own change with no room recovery, no forward apply and no verbose
            // logging only drops dependency relationships, and nothing is queued.
            if (recovery is null && fennoRaChange && !forwardApplyActive
                && !_log.IsEnabled(LogEventLevel.Verbose))
            {
                DependenciesFor(doc).Guard.InvalidateRelationships();
                return;
            }
            ICollection<ElementId> modified = e.GetModifiedElementIds();
            ICollection<ElementId> added = e.GetAddedElementIds();
            ICollection<ElementId> deleted = e.GetDeletedElementIds();
            // Added and deleted ids leave the room recovery.
            recovery?.Forget(added);
            recovery?.Forget(deleted);
            // Human changes are logged at information level. Own changes are logged only at
            // verbose level.
            if (!fennoRaChange || _log.IsEnabled(LogEventLevel.Verbose))
                _log.Write(fennoRaChange ? LogEventLevel.Verbose : LogEventLevel.Information,
                    "[reverse] DocumentChanged: op={Op} txns=[{Txns}] modified={Modified} added={Added} deleted={Deleted}",
                    op, string.Join(", ", txNames), modified.Count, added.Count, deleted.Count);
            // Own writes are never queued. They update roof glazing, room recovery and
            // dependencies, and are recorded as forward echoes while a forward apply runs outside
            // authored family documents.
            if (fennoRaChange)
            {
                RevitRoofGlazing.ForgetDeletedRoofs(
                    doc, deleted.Select(id => id.Value));
                if (recovery is not null)
                    foreach (ElementId changedId in modified)
                        recovery.Changed(changedId, op, false);
                CaptureOwnDependencyChanges(doc, op, added, modified, deleted);

                if (forwardApplyActive && !RevitDocumentWriteGuard.IsAuthoredFamilyDocument(doc))
                    _forwardEchoes.Observe(txNames,
                        modified.Concat(added).Concat(deleted).Select(id => id.Value));
                return;
            }

            // Human changes update the dependency census before anything is queued.
            CaptureDependencyChanges(doc, modified.Concat(added).Concat(deleted));

            // Undoing or redoing the project stamp moves the file's binding only, so it is not
            // captured as an edit.
            if (replayKind && ReverseTranslator.IsProjectStampUndoRedo(txNames, replayKind,
                    modified.Select(id => id.Value).ToArray(), added.Count, deleted.Count,
                    doc.ProjectInformation?.Id.Value ?? ElementId.InvalidElementId.Value))
            {
                _log.Information("[reverse] {Op} of Lanlafen AI's project stamp ({Txns}) moved the file's project binding, not the design — not a human edit",
                    op, string.Join(", ", txNames));
                return;
            }
            // The baseline is told about deletes, and about modified and added ids only when the
            // change is an undo or redo.
            CaptureForTheBaseline(doc, deleted,
                replayKind ? modified.Concat(added) : Array.Empty<ElementId>());
            // An event with no ids stops here, after the baseline step.
            if (modified.Count == 0 && added.Count == 0 && deleted.Count == 0)
                return;
            // Any human document change releases a seeding hold and asks for a forward pass.
            if (_coordinator.ReleaseSeedingHold())
                App.RequestForwardApplyIfPending?.Invoke();
            // Asks for a forward pass when identity repair reacts to these ids.
            if (_coordinator.ObserveIdentityRepairHumanChanges(
                RevitDocumentKeys.KeyFor(doc, _log),
                    modified.Concat(added).Concat(deleted).Select(id => id.Value), false))
                App.RequestForwardApplyIfPending?.Invoke();

            bool deletesInActiveDocument = deleted.Count > 0
                && RevitDocumentKeys.IsSameDocument(doc, App.CurrentDocument, _log);
            Dictionary<long, ElementBindingIdentity> replacementBindings = new();
            // A family replacement is detected only when one active-document event both adds and
            // deletes, and a deleted element is bound as a family. One capture is shared by every
            // add and delete of that event.
            if (deletesInActiveDocument && added.Count > 0)
            {
                foreach (ElementId id in deleted)
                {
                    ElementBindingIdentity? identity = _ledger.IdentityForElement(id.Value);
                    if (identity is not null && _coordinator.BoundKind(identity.SourceName) == "family")
                        replacementBindings[id.Value] = identity;
                }
            }
            FamilyReplacementCapture? replacement = replacementBindings.Count > 0
                ? new FamilyReplacementCapture(added.Select(id => id.Value).ToArray(), replacementBindings)
                : null;
            // Undo and redo carry the modified id set, which ResolveTrackedChanges uses for
            // layered host types.
            IReadOnlySet<long>? undoneIds = replayKind
                ? modified.Select(id => id.Value).ToHashSet()
                : null;
            bool modifiesInActiveDocument = modified.Count > 0
                && RevitDocumentKeys.IsSameDocument(doc, App.CurrentDocument, _log);
            // Roof glazing parents of changed ids in the active document are queued as
            // modifications, except parents that are already among the modified ids.
            if (RevitDocumentKeys.IsSameDocument(doc, App.CurrentDocument, _log))
            {
                foreach (long parentId in RevitRoofGlazing.ChangedParents(doc, _ledger,
                        modified.Concat(added).Concat(deleted).Select(id => id.Value))
                    .Except(modified.Select(id => id.Value)))
                    _pendingElementIds.Enqueue(new PendingModified(
                        doc, new ModifiedElementCapture(parentId, undoneIds, null)));
            }
            foreach (ElementId id in modified)
            {
                // A door swapped back in the active document becomes a delete carrying its
                // identity, and its delete is held.
                if (modifiesInActiveDocument
                    && RevitCurtainGridCells.SwappedBackDoorIdentity(
                        doc, _ledger, _coordinator.BoundKind, id.Value) is { } doorIdentity)
                {
                    _pendingDeletedIds.Enqueue(new PendingDeleted(
                        doc, id.Value, doorIdentity.ServerKey, SwappedDoorIdentity: doorIdentity));
                    _coordinator.HumanDeletes.HoldCaptured(id.Value, doorIdentity.ServerKey);
                    continue;
                }
                // Room recovery reports whether this modification affects a recovered room, and
                // that result goes along with the capture.
                _pendingElementIds.Enqueue(new PendingModified(doc, new ModifiedElementCapture(
                    id.Value, undoneIds, recovery?.Changed(id, op, modifiesInActiveDocument))));
            }
            foreach (ElementId id in added)
                _pendingAddedIds.Enqueue(new PendingAdded(doc, id.Value, replayKind, replacement));
            foreach (ElementId id in deleted)
            {
                // A known story is resolved first, and a binding key only when no story was found.
                // Both apply only in the active document, and otherwise the drain resolves the key
                // later.
                LevelIdentityEntry? story = deletesInActiveDocument
                    && _levelIdentities.TryResolve(id.Value, out LevelIdentityEntry knownStory)
                        ? knownStory
                        : null;
                string? capturedKey = story is null && deletesInActiveDocument
                    && _ledger.Resolve(id.Value, _ => null) is { Length: > 0 } resolved
                        ? resolved
                        : null;
                _pendingDeletedIds.Enqueue(new PendingDeleted(doc, id.Value, capturedKey, story, replacement));
                // Deletes with a key or story are held until their post concludes.
                if (capturedKey is not null)
                    _coordinator.HumanDeletes.HoldCaptured(id.Value, capturedKey);
                if (story is { } deletedStory)
                    _levelIdentities.DeletedStories.HoldCaptured(
                        id.Value, LevelIdentityLedger.DeleteKey(deletedStory));
            }

            // The drain is raised after the captures are queued, and the result is logged.
            ExternalEventRequest? raised = _event?.Raise();
            _log.Write(RaiseLogLevel(raised), "[reverse] capture raise -> {Raised}",
                raised?.ToString() ?? "(no event bound)");
            // The capture schedules a drain, so the message loop must keep running until it has run.
            App.WakeRevitMessageLoop();
        }
        catch (Exception ex)
        {
            // A capture failure resets room observations and refuses the document's native writes.
            RevitRecoveredRoomObservations.Reset(_coordinator);
            RevitDocumentWriteGuard.RefuseCaptureFailure(readableDocument, ex);
            _log.Error(ex, "DocumentChanged capture failed; native writes are held");
        }
        finally
        {
            // Runs on every exit, the early returns included.
            NotifyCapturedHumanEditsChanged();
        }
    }

    /// <summary>
    /// Tells the read baseline which elements a human change deleted or replayed.
    /// </summary>
    private void CaptureForTheBaseline(Document document, ICollection<ElementId> deleted,
        IEnumerable<ElementId> undoneOrRedone)
    {
        string? documentKey = RevitDocumentKeys.KeyFor(document, _log);
        // A document without a key is not reported.
        if (documentKey is null) return;
        int abandoned = _baseline.HumanChangeCaptured(documentKey,
            deleted.Select(id => id.Value).ToArray(),
            undoneOrRedone.Select(id => id.Value).ToArray());
        // A non-zero count means deferred reads of own writes were abandoned.
        if (abandoned > 0)
            _log.Information("[reverse] a human change abandoned {Count} deferred baseline read(s) of Lanlafen AI's writes: those elements post their whole read until a forward pass writes them again",
                abandoned);
    }

    public string GetName() => "Lanlafen AI DSL reverse listener";

    private void RequestContinuationOrDefer(OperationGuard? guard)
    {
        // Without a guard the re-raise happens at once.
        if (guard is null)
        {
            ReRaise("continue");
            return;
        }
        // The guard may defer the raise. A failure inside it is logged, and the remaining captures
        // wait for the next change.
        guard.RunOrDefer(Channel, () =>
        {
            try
            {
                ReRaise("continue");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[reverse] could not re-raise the drain; the rest waits for the next document change");
            }
        });
    }

    /// <summary>
    /// Judges whether a capture's document is the one this drain reads, and counts the captures it
    /// rejects.
    /// </summary>
    private sealed class CaptureSources(Document? document, ILogger log)
    {
        /// <summary>
        /// Keyed by reference, so each Document object is compared once per drain.
        /// </summary>
        private readonly Dictionary<Document, bool> _sameAsTheDrainsDocument = new(
            ReferenceEqualityComparer.Instance);
        private int _discarded;

        /// <summary>Whether <paramref name="source"/> is the document this drain reads —
        /// memoised per document.</summary>
        public bool Matches(Document source)
        {
            if (!_sameAsTheDrainsDocument.TryGetValue(source, out var same))
            {
                // A drain with no document matches no source.
                same = document is not null
                    && RevitDocumentKeys.IsSameDocument(source, document, log);
                _sameAsTheDrainsDocument[source] = same;
            }
            // Every non-matching call is counted, repeats included.
            if (!same) _discarded++;
            return same;
        }

        public void WarnWhenDiscarded()
        {
            // Logs and resets the count, so one warning covers each drain.
            if (_discarded <= 0) return;
            log.Warning(
                "[reverse] discarded {Count} captured id(s) another document reported " +
                "than the one this drain reads ({Document}): a family document, a " +
                "background project, or one already closed. Revit recycles ElementIds " +
                "per document, so reading them here would post unrelated elements. A " +
                "field edit among them is re-read only by a later reconcile sweep of its " +
                "own document; an add, a delete or a constraint revoke is LOST",
                _discarded, document?.Title ?? "(none)");
            _discarded = 0;
        }
    }
}
