/*
 * Holds the state of a coordinator that writes design snapshots into the active Revit document,
 * along with the guarded entry points that control those writes. The mutable fields are read and
 * written under the single `_gate` lock, and each public property takes that lock for its read.
 * `SetActiveDocumentKey` and `SetActiveDocumentIdentity` switch the document and clear
 * per-document caches when the key changes. `BeginFreshDocument` wipes the bound state and raises
 * a quarantine barrier from the last observed project and revision. Commits and import acceptances
 * recheck document and project authority, and that their snapshot is still latest, under the lock
 * before running the caller's callback.
 */
using RevitAddin.Core.Wire;
using RevitAddin.Core.Wire.Elements;

namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>
    /// Set from the reason passed to BeginFreshDocument.
    /// </summary>
    private string? _freshDocumentReason;
    /// <summary>
    /// Document the quarantine is scoped to; null until the first non-null active key arrives after
    /// a fresh document, after which a different key clears the quarantine.
    /// </summary>
    private string? _quarantineDocumentKey;
    /// <summary>
    /// One-shot flag claimed by ClaimDisconnectedRefusalWarning; it is re-armed when the document
    /// changes or the binding stops refusing sync.
    /// </summary>
    private bool _disconnectedRefusalWarned;
    private int _staleSnapshotsRefused;
    private int _foreignSnapshotsRefused;
    private int _disconnectedSnapshotsRefused;
    /// <summary>
    /// Reset to zero when the document changes, on a fresh document, and when a mass delete is
    /// confirmed.
    /// </summary>
    private int _noNetChangePasses;
    private PassOutcome _lastPassOutcome;
    public const int NoNetChangePassLimit = 3;
    private BatchBudget _requiredBatchBudget;
    /// <summary>
    /// Dropped whenever the active binding changes, the document key changes, or a fresh document
    /// begins.
    /// </summary>
    private BatchEvidence? _batchEvidence;
    /// <summary>
    /// Incremented on each change of active document key.
    /// </summary>
    private long _batchDocumentVersion;
    private (DesignCommands Commands, DesignChangeDependents.Index Index)? _dependentsMemo;
    /// <summary>
    /// Shared empty map with an ordinal comparer, so callers can receive "no collisions" without
    /// allocating.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IElementCommand> NoCheckpointCollisions =
        new Dictionary<string, IElementCommand>(StringComparer.Ordinal);
    private string? _checkpointCollisionDocumentKey;
    private (ModelSnapshot Snapshot, IReadOnlyDictionary<string, IElementCommand> Collisions)? _checkpointCollisionMemo;
    private CoordinatedPlan? _coordinatedPlan;
    private int _coordinatedComponentCursor;
    private long _coordinatedCursorVersion;
    private string? _coordinatedBatchGap;

    private readonly IElementCreator _creator;
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    private readonly Action<string>? _log;
    private ModelSnapshot? _latest;
    private NativeUpdateState _updateState;
    private bool _lastNamedSnapshotHadModelGroupReceipts;
    private bool _seedingHeld;
    private (ModelSnapshot Snapshot, IReadOnlyDictionary<string, WireEntity> Index)? _refusalIndex;

    /// <summary>Runs <paramref name="commit"/> only while the exact same snapshot value remains latest.</summary>
    public T CommitCurrentSnapshot<T>(
        ModelSnapshot snapshot, string documentKey,
        CancellationToken token, Func<T> commit)
    {
        // Arguments are validated before the lock is taken, so bad input throws without contending
        // for it.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        ArgumentNullException.ThrowIfNull(commit);

        lock (_gate)
        {
            // Cancellation is checked only once the lock is held, so a cancel that lands while
            // waiting is still honoured before any check or write.
            token.ThrowIfCancellationRequested();
            RequireNativeAcceptanceAuthority(snapshot, documentKey);
            // The snapshot must still be the latest one; if a newer design was observed in the
            // meantime, the pass is reported incomplete instead of writing stale content.
            if (!IsLatestLocked(snapshot))
            {
                throw new NativePassIncompleteException(
                    "A newer design arrived while the pass was writing it.");
            }
            // The commit runs while the lock is still held, so no newer snapshot can be observed
            // between the latest-check and the write.
            return commit();
        }
    }

    /// <summary>Captures the import source and returns the closure that runs the acceptance.
    /// Capture and apply both prove the document has not moved since the capture. The accepted
    /// source is observed only after the acceptance has run.</summary>
    public Action<Action> CaptureImportAcceptance(
        ModelSnapshot model, string documentKey, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        // The snapshot's binding identity is validated once, outside the lock, before anything is
        // captured.
        ElementBindingIdentity.ValidateSnapshot(model);

        long captured;
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            RequireImportAcceptanceAuthority(model, documentKey);
            // The version is recorded under the lock together with the authority check, so the
            // closure can later detect any version bump in between.
            captured = _latestVersion;
        }
        // The returned closure repeats the cancellation and authority checks at apply time,
        // because the active document, binding or latest snapshot may have moved since capture.
        return accept =>
        {
            ArgumentNullException.ThrowIfNull(accept);
            lock (_gate)
            {
                token.ThrowIfCancellationRequested();
                RequireImportAcceptanceAuthority(model, documentKey);
                // A version change is tolerated only when the latest snapshot is this import's own
                // publication; for example, capture at version 5 followed by a mass-delete answer
                // bumping it to 6, with a latest snapshot of a different base hash, throws before
                // accept runs.
                if (captured != _latestVersion
                    && !IsTheImportsOwnPublication(_latest, model))
                    throw new InvalidOperationException(
                        "The import source changed while native adoption was being audited.");
                // Accept runs before the model is observed, so the source is only published after
                // the acceptance succeeded; if the model is not latest afterwards, the exception
                // arrives after accept has already run.
                accept();
                Observe(model);
                if (!IsLatestLocked(model))
                    throw new InvalidOperationException(
                        "The accepted import could not publish its verified source.");
            }
        };
    }

    /// <summary>True when <paramref name="imported"/> carries the same base hash, branch,
    /// content revision and operation as <c>observed</c>, the latest snapshot.</summary>
    private static bool IsTheImportsOwnPublication(ModelSnapshot? observed, ModelSnapshot imported) =>
        observed is not null && !string.IsNullOrEmpty(imported.BaseHash)
        && observed.BaseHash == imported.BaseHash
        && observed.BranchId == imported.BranchId
        && observed.ContentRevision == imported.ContentRevision
        && observed.OperationId == imported.OperationId;

    /// <summary>Capture and prepared apply both prove the captured document
    /// is still the exact active accepted project document.</summary>
    private void RequireNativeAcceptanceAuthority(ModelSnapshot snapshot, string documentKey)
    {
        // All three must hold: the key equals the active key ordinally (so a null active key
        // always fails), it does not mismatch the home document, and the active binding accepts
        // the snapshot's project.
        if (!string.Equals(documentKey, _activeDocumentKey, StringComparison.Ordinal)
            || DocumentMismatch(_homeDocumentKey, documentKey)
            || !BindingAccepts(_activeBinding, snapshot.ProjectId))
            throw new InvalidOperationException(
                "The native proposal no longer has current document and project authority.");
    }

    private void RequireImportAcceptanceAuthority(ModelSnapshot model, string documentKey)
    {
        // Import acceptance is native acceptance plus source checks: a branch, a base hash, a
        // non-negative content revision (a null revision also fails the pattern), and content that
        // is not quarantined.
        RequireNativeAcceptanceAuthority(model, documentKey);
        if (string.IsNullOrWhiteSpace(model.BranchId)
            || string.IsNullOrWhiteSpace(model.BaseHash)
            || model.ContentRevision is not >= 0
            || RefuseQuarantinedContent(model))
            throw new InvalidOperationException(
                "The import response does not have verified current branch and revision authority.");
        var observed = _latest;
        // Against the latest observed snapshot the import must be the same project and branch with
        // a revision no lower; for example, observed revision 7 hash A refuses an import at
        // revision 7 hash B or revision 6, but accepts revision 8. An observed null or negative
        // revision refuses any import.
        if (observed is not null
            && (observed.ProjectId != model.ProjectId
                || observed.BranchId != model.BranchId
                || observed.ContentRevision is not >= 0
                || observed.ContentRevision > model.ContentRevision
                || (observed.ContentRevision == model.ContentRevision
                    && observed.BaseHash != model.BaseHash)))
            throw new InvalidOperationException(
                "The import response does not have verified current branch and revision authority.");
    }

    public PassOutcome LastPassOutcome
    {
        get { lock (_gate) return _lastPassOutcome; }
    }

    /// <summary>
    /// Starts unstamped until a binding is supplied.
    /// </summary>
    private DocumentBinding _activeBinding = DocumentBinding.Unstamped;

    private readonly Dictionary<string, HeldRoot> _heldBehindRoot = new(StringComparer.Ordinal);

    private readonly HashSet<string> _refusedByRevit = new(StringComparer.Ordinal);

    private readonly HashSet<string> _checkpointCollisionGuids = new(StringComparer.Ordinal);
    private readonly HashSet<string> _reportedCheckpointCollisions = new(StringComparer.Ordinal);

    private readonly Dictionary<string, BoundElement> _applied = new(StringComparer.Ordinal);

    private readonly Dictionary<(long ElementId, string Class), HashSet<string>> _boundNamesByElement = new();
    /// <summary>
    /// The single lock guarding the coordinator's mutable state; C# lock is reentrant, so a
    /// callback run under it may call back into locked members on the same thread.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, ElementState> _lifecycle = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RefusedSituation> _refusals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _deferAges = new(StringComparer.Ordinal);
    internal const int AgedDeferPassThreshold = 3;

    private long _snapshotGeneration;
    private long _boundSetVersion;
    private bool _divergedWritesWaitForTheDrain;
    /// <summary>
    /// Version of the latest design; CaptureImportAcceptance records it at capture and compares it
    /// when the acceptance runs, and AnswerMassDelete increments it.
    /// </summary>
    private long _latestVersion;
    private (ModelSnapshot Snapshot, DesignCommands Commands)? _designMemo;
    private (WalkKey Key, IReadOnlyList<IElementCommand> Creates)? _createsMemo;
    private (WalkKey Key, UpdatePlan Plan)? _updatesMemo;
    private (WalkKey Key, IReadOnlyList<string> Deletes)? _deletesMemo;
    private MassDeleteHold? _massDeleteHold;
    private (SnapshotKey Key, DesiredPins Pins)? _pinnedMemo;
    private (SnapshotKey Key, IReadOnlyList<ForwardTranslator.DroppedEntity> Dropped)? _parseDropMemo;
    private HashSet<long>? _boundElementIdsThisPass;
    private readonly IClock _clock;
    private readonly IInputPending? _inputPending;
    private string? _activeDocumentKey;
    private DesiredPins _pinSyncedAsOf;
    private bool _hasActiveDocument;
    private PassDeadline _passDeadline;
    private bool _pinWorkPending;
    private ModelSnapshot? _requiredPassSnapshot;
    private long? _quarantinedDslRevision;
    private bool _barrierUp;
    private string? _quarantinedProjectKey;
    private string? _quarantinedBaseHash;
    private string? _lastObservedProjectKey;
    private string? _lastObservedBaseHash;
    private const string UnknownProjectKey = "";
    private readonly HashSet<string> _parseDropReported = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _absorbedReported = new(StringComparer.Ordinal);
    private readonly HashSet<string> _blockedOnAuthoredValue = new(StringComparer.Ordinal);
    private readonly Dictionary<string, OpeningSymbolSelection.DoorHold> _heldForDoorFamily = new(StringComparer.Ordinal);

    private readonly HashSet<string> _dirtyHeldDoorCauses = new(StringComparer.Ordinal);

    private readonly HashSet<string> _observedUnsupportedTypes = new(StringComparer.Ordinal);

    private readonly Dictionary<string, LastWriteVerdict> _divergedVerdicts = new(StringComparer.Ordinal);
    private readonly SortedSet<string> _divergedUnjudged = new(StringComparer.Ordinal);

    private readonly HumanDeleteHolds _deliveredDivergedPosts = new(false);
    private readonly HashSet<string> _divergedRecordsLostBehindAPostInFlight = new(StringComparer.Ordinal);

    private readonly Dictionary<string, PendingRailRetirement> _pendingRailRetirements = new(StringComparer.Ordinal);

    private readonly Dictionary<string, (long ElementId, string ObservedUniqueId)> _reverseAdopt = new(StringComparer.Ordinal);

    private readonly Dictionary<string, string> _restampsOwed = new(StringComparer.Ordinal);

    private ModelSnapshot? _curtainQualificationSnapshot;
    private const string UnknownSetter =
        "an edit in Revit or a value Lanlafen AI placed outside its record; the add-in cannot tell which";
    public const string SupersededField = "superseded";
    private ModelSnapshot? _deleteProofSnapshot;
    private IReadOnlyDictionary<string, IElementCommand>? _deleteProofCommands;
    // The pin and the phases: the pass writes them in their own steps, from the design's pins and
    // phases, never through an element command.
    private static readonly IReadOnlySet<string> FieldsNoElementCommandCarries =
        new HashSet<string>(PhasePlan.ReverseFieldNames.Append(ElementUpdatePlan.FieldName(ElementField.Pinned)), StringComparer.Ordinal);
    private IReadOnlyCollection<string>? _openDocumentKeys;
    private const string HumanDeletedField = "existence";
    private (ModelSnapshot Snapshot, IReadOnlyDictionary<string, IElementCommand> Commands, IReadOnlySet<string> PostParse)? _humanDeleteCommands;
    private const string ImportBindingField = "import_binding";
    private static readonly IReadOnlyDictionary<string, string> NoImportObservations =
        new Dictionary<string, string>(StringComparer.Ordinal);
    private string? _importObservationDocumentKey;
    private ModelSnapshot? _importObservationSnapshot;
    private string? _importObservationActiveDocumentKey;
    private static readonly IReadOnlyDictionary<string, ImportObservation> NoObservedNames =
        new Dictionary<string, ImportObservation>(StringComparer.Ordinal);
    private bool _importObservationNeedsReport;
    private ElementCostModel _elementCost = new();

    public const string HeldOutField = "create";
    public const string DeleteIntentField = "delete";
    public const string BindingField = "binding";
    public const string KeptField = "kept";
    public const string PreservationField = "preservation";
    public const string PreservationNotApplied = "(not applied)";

    private readonly Dictionary<string, BoundElement> _lastAppliedBeforeReset = new(StringComparer.Ordinal);

    private readonly Dictionary<string, long> _observedSourceRevisions = new(StringComparer.Ordinal);

    private readonly Dictionary<string, InapplicableIntent> _curtainQualificationRefusals = new(StringComparer.Ordinal);
    private readonly HashSet<string> _reportedCurtainQualifications = new(StringComparer.Ordinal);
    public HumanDeleteHolds HumanDeletes { get; } = new(true);
    private readonly Dictionary<string, RefusedDelete> _refusedDeleteBindings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> _dependencyHolds = new(StringComparer.Ordinal);
    private readonly List<DependencyEditPost> _dependencyEditPosts = new();
    public DestructiveHoldRequalification DestructiveHolds { get; } = new();

    /// <summary>Tuple-keyed (not string-concatenated) because an element
    /// and a parameter value are both free text that may contain the very
    /// separator a concatenation would use, so a key could collide.</summary>
    private readonly Dictionary<(string DocumentKey, string Step), (string Inputs, string Authorization)> _heldSteps = new();

    private readonly Dictionary<string, string> _humanDeleteRepairNames = new(StringComparer.Ordinal);
    public const string ObservedImportsField = "observed_imports";

    private const int ObservedImportExamples = 3;
    private IReadOnlyDictionary<string, string> _importObservationsByGuid = NoImportObservations;
    private IReadOnlyDictionary<string, ImportObservation> _importObservationNames = NoObservedNames;
    private IReadOnlyList<ObservedEntity> _observedImports = [];
    private readonly HashSet<string> _reportedImportObservations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LevelHolds> _levelHolds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _reportedMissingLevelHolds = new(StringComparer.Ordinal);
    private readonly HashSet<(string Family, string Type, string Source)> _failedLibraryRebinds = new();
    private readonly HashSet<LibraryRowKey> _libraryRowKeys = new();
    private IReadOnlyList<MeshHoleCut> _meshHoleCuts = [];
    private readonly HashSet<string> _reportedMeshHoleHolds = new(StringComparer.Ordinal);
    private static readonly IReadOnlyDictionary<string, InapplicableIntent> NoMeshHoleHolds =
        new Dictionary<string, InapplicableIntent>(StringComparer.Ordinal);
    private ModelSnapshot? _meshHoleSnapshot;
    private string? _meshHolesKeptClearedFor;

    private readonly HashSet<string> _nativeIfcGlobalIds = new(StringComparer.Ordinal);
    private string? _nativeIdentitiesDocumentKey;
    private bool _observedImportsAbsentReported;
    private string? _observedImportsClearedFor;
    private readonly Dictionary<(string DocumentKey, string Name), PhaseNames> _syncedPhases = [];

    private readonly HashSet<string> _roomsAwaitingBoundary = new(StringComparer.Ordinal);
    private readonly HashSet<string> _boundariesLanded = new(StringComparer.Ordinal);
    private TimeSpan _batchPreparationElapsed;
    private bool _nativePassOpen;
    private readonly Dictionary<string, string> _sourceBodyNames = new(StringComparer.Ordinal);
    private readonly HashSet<string> _reportedSourceBodies = new(StringComparer.Ordinal);
    private ModelSnapshot? _sourceBodySnapshot;
    private ModelSnapshot? _systemEvidenceSnapshot;
    private IReadOnlyDictionary<string, InapplicableIntent> _systemEvidence = new Dictionary<string, InapplicableIntent>();
    private static readonly string[] FamilyUnjudgedFields;
    private static readonly string[] DuctRunUnjudgedFields;
    private (long Version, WallRunHistory History)? _wallRuns;
    private ModelSnapshot? _designWaitingForPass;

    private (ModelSnapshot Model, string Doc, string Preferred)? _incompleteProposalHold;
    private (ModelSnapshot Snapshot, DesignPhases Phases)? _designPhases;
    private DesignPhases _phasesReconciledAsOf;
    private int _queuedChangeCount;

    /// <summary>
    /// Marked volatile, so each read sees the most recent write from any thread without taking the
    /// lock.
    /// </summary>
    private volatile bool _countsEachNewDesign;

    private (ModelSnapshot Model, LevelHolds Holds, HashSet<string> Held, IReadOnlyDictionary<string, string> Waits)? _levelHeldMemo;

    private ILibraryFamilyLoader? _libraryLoader;
    private System.Func<LibraryFamilyIndex>? _libraryIndex;
    private LibrarySubstitutes? _librarySubstitutes;

    private ModelSnapshot? _libraryRowKeysSnapshot;

    private bool _meshHolesKeptReported;

    private string? _homeDocumentKey;

    /// <summary>
    /// Only the creator is required; the clock falls back to the system clock, and human-delete
    /// source repairs are routed to ReportHumanDeleteRepair.
    /// </summary>
    public ForwardApplyCoordinator(
        IElementCreator creator,
        IInapplicableIntentSink? inapplicableIntents = null,
        IClock? clock = null,
        IInputPending? inputPending = null,
        Action<string>? log = null)
    {
        _creator = creator ?? throw new ArgumentNullException(nameof(creator));
        _inapplicableIntents = inapplicableIntents;
        _log = log;
        _clock = clock ?? new SystemClock();
        _inputPending = inputPending;
        HumanDeletes.SourceRepair = ReportHumanDeleteRepair;
    }

    /// <summary>
    /// The change report is made after the lock is released.
    /// </summary>
    public void SetActiveDocumentKey(string? documentKey)
    {
        bool changed;
        lock (_gate)
        {
            changed = SetActiveDocumentKeyLocked(documentKey);
        }
        ReportActiveDocumentChanged(changed);
    }

    /// <summary>
    /// Key and binding are set in one locked section, so a reader never sees the new key paired
    /// with the old binding.
    /// </summary>
    public void SetActiveDocumentIdentity(string? documentKey, DocumentBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        bool changed;
        lock (_gate)
        {
            changed = SetActiveDocumentKeyLocked(documentKey);
            SetActiveBindingLocked(binding, changed);
        }
        ReportActiveDocumentChanged(changed);
    }

    /// <summary>
    /// Applied only when the key is still the active one, and treated as no document change, so the
    /// refusal-warning flag survives unless the new binding stops refusing sync.
    /// </summary>
    public void RefreshActiveDocumentBinding(string? documentKey, DocumentBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        lock (_gate)
        {
            if (string.Equals(documentKey, _activeDocumentKey, StringComparison.Ordinal))
                SetActiveBindingLocked(binding, documentChanged: false);
        }
    }

    private void SetActiveBindingLocked(DocumentBinding binding, bool documentChanged)
    {
        // Batch evidence belongs to one binding, so any different binding discards it.
        if (binding != _activeBinding)
            _batchEvidence = null;
        if (documentChanged || !binding.RefusesSync)
            _disconnectedRefusalWarned = false;
        _activeBinding = binding;
    }

    private bool SetActiveDocumentKeyLocked(string? documentKey)
    {
        // The identity repair host is told about the key on every call, even when the key is
        // unchanged.
        IdentityRepairHost?.IdentityRepairs.SetActiveDocument(documentKey);
        var changed = !string.Equals(_activeDocumentKey, documentKey, StringComparison.Ordinal);
        // On a real change the cost model, batch evidence, update state, no-net-change count and
        // defer ages are all reset, and the batch document version advances so older batch state
        // no longer matches.
        if (changed)
        {
            _elementCost = new ElementCostModel();
            _batchEvidence = null;
            _batchDocumentVersion++;
            _updateState = NativeUpdateMachine.Next(_updateState, NativeUpdateEvent.Reset);
            _noNetChangePasses = 0;
            _deferAges.Clear();
        }
        // The key is stored even when unchanged, and the quarantine is rescoped on every call.
        _activeDocumentKey = documentKey;
        ScopeQuarantineToActiveDocument(documentKey);
        return changed;
    }

    private void ReportActiveDocumentChanged(bool documentChanged)
    {
        if (!documentChanged)
            return;
        // A document switch reports the forward-sync divergence finding as clean.
        _inapplicableIntents?.ReportClean("forward-sync", "divergence");
    }

    private void ScopeQuarantineToActiveDocument(string? documentKey)
    {
        // With no quarantined revision or base hash there is nothing to scope, and a null key
        // leaves the scope untouched.
        if (_quarantinedDslRevision is null && _quarantinedBaseHash is null)
            return;
        if (documentKey is null)
            return;
        // The first non-null key after a fresh document binds the quarantine to that document.
        if (_quarantineDocumentKey is null)
        {
            _quarantineDocumentKey = documentKey;
            return;
        }
        // Moving to any other document clears the quarantine.
        if (!string.Equals(_quarantineDocumentKey, documentKey, StringComparison.Ordinal))
            ClearQuarantine();
    }

    public string? ActiveProjectId
    {
        get { lock (_gate) return _activeBinding.BoundProjectId; }
    }

    public string? ActiveDocumentKey
    {
        get { lock (_gate) return _activeDocumentKey; }
    }

    public bool ForwardWritesRefused
    {
        get { lock (_gate) return _activeBinding.RefusesSync; }
    }

    public DocumentBinding ActiveBinding
    {
        get { lock (_gate) return _activeBinding; }
    }

    public bool ClaimDisconnectedRefusalWarning()
    {
        lock (_gate)
        {
            if (!_activeBinding.RefusesSync || _disconnectedRefusalWarned)
                return false;
            _disconnectedRefusalWarned = true;
            return true;
        }
    }

    public void BeginFreshDocument(string? reason, BindingLedger bindingLedger)
    {
        ArgumentNullException.ThrowIfNull(bindingLedger);
        // The ledger is reset before the lock is taken.
        bindingLedger.Reset();
        lock (_gate)
        {
            _batchEvidence = null;
            ClearCheckpointCollisionsLocked();
            // Quarantine is derived from the last observed project: if project "p" has revision 12
            // recorded, the revision becomes 12 and the base hash stays null; with no recorded
            // revision the last observed base hash is used instead, and the barrier rises only
            // when one of the two is non-null.
            _quarantinedProjectKey = _lastObservedProjectKey;
            _quarantinedDslRevision = _quarantinedProjectKey is { } projectKey
                && _observedSourceRevisions.TryGetValue(projectKey, out var revision)
                ? revision
                : null;
            _quarantinedBaseHash = _quarantinedDslRevision is null ? _lastObservedBaseHash : null;
            _barrierUp = _quarantinedDslRevision is not null || _quarantinedBaseHash is not null;
            _freshDocumentReason = reason;
            // The scope is cleared so the next non-null active key binds the new quarantine.
            _quarantineDocumentKey = null;
            IdentityRepairHost?.IdentityRepairs.Reset();
            _applied.Clear();
            ForgetDeleteFindingState();
            _boundNamesByElement.Clear();
            ForgetRoomsAwaitingBoundaryLocked();
            ForgetDivergedJudgmentsLocked();
            _divergedRecordsLostBehindAPostInFlight.Clear();
            ClearImportedObservationsLocked();
            _lastAppliedBeforeReset.Clear();
            // Clearing the latest snapshot means the next design observed is treated as new.
            _latest = null;
            _updateState = NativeUpdateMachine.Next(_updateState, NativeUpdateEvent.Reset);
            _lastNamedSnapshotHadModelGroupReceipts = false;
            ResetLifecycleLocked();
            _parseDropReported.Clear();
            _absorbedReported.Clear();
            _noNetChangePasses = 0;
            _pendingRailRetirements.Clear();
            _reverseAdopt.Clear();
            HumanDeletes.ClearDelivered();
            ClearDeliveredDependencyPostsLocked();
            // The generation advances so state tied to the old generation can be told apart.
            _snapshotGeneration++;
        }
    }

    public bool AwaitingFreshModel
    {
        get { lock (_gate) return _barrierUp; }
    }

    public long? QuarantinedSourceRevision
    {
        get { lock (_gate) return _quarantinedDslRevision; }
    }

    /// <summary>
    /// Only the first answer to a hold whose base hash matches is accepted; the default answer
    /// means "not yet answered", and later or mismatched answers return false.
    /// </summary>
    private bool AnswerMassDelete(string? baseHash, MassDeleteAnswer answer)
    {
        lock (_gate)
        {
            var hold = _massDeleteHold;
            if (hold is null
                || hold.Answer != default(MassDeleteAnswer)
                || !string.Equals(hold.BaseHash, baseHash, StringComparison.Ordinal))
                return false;
            _massDeleteHold = hold with { Answer = answer };
            // Bumping the version makes a pending import acceptance see a change unless the latest
            // snapshot is that import's own publication.
            _latestVersion++;
            if (answer == MassDeleteAnswer.Confirmed)
            {
                // A confirmed delete clears the no-net-change count and the mass-delete report;
                // any other answer reports the decline with the held name count and bound count.
                _noNetChangePasses = 0;
                _inapplicableIntents?.ReportClean("forward-sync", "mass_delete");
            }
            else
            {
                _inapplicableIntents?.Report(
                    MassDeleteInapplicableIntent.Declined(hold.Names.Count, hold.BoundCount));
            }
            return true;
        }
    }

    /// <summary>
    /// Runs with no cancellation and discards the out value.
    /// </summary>
    public IReadOnlyList<AppliedElement> Apply() =>
        Apply(CancellationToken.None, out _);

    /// <summary>
    /// The deadline is measured against the coordinator's clock.
    /// </summary>
    public PassDeadline DeadlineIn(TimeSpan? window) =>
        PassDeadline.After(_clock, window);

    public IReadOnlyList<AppliedElement> Apply(
        CancellationToken token, bool hasActiveDocument,
        PassDeadline deadline = default, bool pinWorkPending = false)
    {
        lock (_gate)
        {
            // Pass parameters are stored under the lock and any required pass snapshot is cleared
            // before the lock is released, then the token overload runs.
            _pinWorkPending = pinWorkPending;
            _hasActiveDocument = hasActiveDocument;
            _passDeadline = deadline;
            _requiredPassSnapshot = null;
        }
        return Apply(token, out _);
    }
}
