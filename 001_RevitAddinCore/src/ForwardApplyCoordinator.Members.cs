using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

// Members the ForwardApplyCoordinator pieces call that no piece held, written from their callers.
public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    // ---- the host's hooks (set by RevitForwardApplier.BindReverseReconcile) ----

    /// <summary>Asks the reverse channel to reconcile now; null until the host wires it.</summary>
    public Action<ReverseReconcileReason>? RequestReverseReconcile { get; set; }

    /// <summary>Hands a write the live read showed did not land to the reverse channel.</summary>
    public Action<UnlandedWrite>? WriteDidNotLand { get; set; }

    /// <summary>Told the element id before each native update, so its echo is not read as a person's edit.</summary>
    public Action<long>? UpdateBegins { get; set; }

    /// <summary>Judges a bound element against its last write (name, element id); null reads as no last write.</summary>
    public Func<string, long, LastWriteEvidence>? LastWriteEvidenceOf { get; set; }

    /// <summary>When true, every newly observed design records the queued change count at once.</summary>
    public bool CountsEachNewDesign
    {
        get => _countsEachNewDesign;
        set => _countsEachNewDesign = value;
    }

    // ---- walk counters: each counts one walk actually performed (a memo hit does not count) ----

    public int ModelWalkCount { get; private set; }
    public int DesignExpansionCount { get; private set; }
    public int PinMapWalkCount { get; private set; }
    public int RefusalIndexBuildCount { get; private set; }
    public int DependentsIndexBuildCount { get; private set; }

    // ---- identity repairs: the creator is the repair host when it can read and write stamps ----

    private IIdentityStampRepairHost? IdentityRepairHost => _creator as IIdentityStampRepairHost;

    private bool HasIdentityRepairWork => IdentityRepairHost?.IdentityRepairs.HasPendingWork == true;

    // ---- bindings ----

    /// <summary>The element id bound to a source name, or null when the name is unbound.</summary>
    public long? TryGetBoundElementId(string name)
    {
        lock (_gate) return _applied.TryGetValue(name, out var bound) ? bound.ElementId : null;
    }

    /// <summary>
    /// The bound source name a binding key stands for: the key itself when it is a bound name,
    /// else the bound name whose design uid is the key, else the key unchanged.
    /// </summary>
    private string BoundSourceNameLocked(string key)
    {
        if (_applied.ContainsKey(key)) return key;
        foreach (var (name, bound) in _applied)
        {
            if (string.Equals(bound.DesignUid, key, StringComparison.Ordinal)) return name;
        }
        return key;
    }

    /// <summary>Whether a pass began under a snapshot generation that a reset or a newer design has since replaced.</summary>
    private bool IsStalePass(long passGeneration)
    {
        lock (_gate) return passGeneration != _snapshotGeneration;
    }

    /// <summary>Whether a source name is bound to an element of the active document.</summary>
    private bool HasLiveElement(string name)
    {
        lock (_gate)
        {
            return _applied.TryGetValue(name, out var bound)
                && !DocumentMismatch(bound.DocumentKey, _activeDocumentKey);
        }
    }

    /// <summary>Drops every walk memo, so the next walk recomputes creates, updates, deletes and pins.</summary>
    private void InvalidateWalkMemosLocked()
    {
        _createsMemo = null;
        _updatesMemo = null;
        _deletesMemo = null;
        _pinnedMemo = null;
    }

    // ---- batches ----

    /// <summary>The items a scoped batch may write: all of them without a scope, else those the scope names, in order.</summary>
    private static IReadOnlyList<T> SelectBatchWrites<T>(BatchBudget? budget, IReadOnlyList<T> items, Func<T, string> nameOf)
    {
        if (budget?.WriteScope is not { } scope) return items;
        return items.Where(item => scope.Contains(nameOf(item))).ToList();
    }

    /// <summary>A batch that yields to input stops once the user is waiting; the batch has already changed something here.</summary>
    private bool BatchYields(BatchBudget budget) =>
        budget.YieldsToInput
        && _inputPending is not null
        && InputYieldPolicy.ShouldYield(_inputPending.UserInputWaiting(), hasChangedThisPass: true);

    /// <summary>Records how many changes a pass would queue, and hands the count back.</summary>
    private int RecordQueuedChangeCount(int count)
    {
        lock (_gate) _queuedChangeCount = count;
        return count;
    }

    // ---- who may be acted on now ----

    /// <summary>
    /// The names a pass must not act on now: every name whose lifecycle state is not actionable
    /// (refused, blocked, unsatisfiable, corrupt...) and every name held for a level the document
    /// does not have. When <paramref name="missingLevelWaitsAreWork"/> is true, a name waiting only
    /// for a missing level counts as work and is left actionable.
    /// </summary>
    private HashSet<string> NonActionableNamesLocked(bool missingLevelWaitsAreWork)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (name, state) in _lifecycle)
        {
            if (!ElementLifecycleMachine.IsActionable(state)) names.Add(name);
        }
        names.UnionWith(LevelHeldNamesLocked());
        if (missingLevelWaitsAreWork) names.ExceptWith(MissingLevelWaitsLocked().Keys);
        return names;
    }

    /// <summary>The rail retirements still in flight whose rail a pass may act on.</summary>
    private int ActionableRailRetirementCountLocked(IReadOnlySet<string> suspended) =>
        _pendingRailRetirements.Keys.Count(name => !suspended.Contains(name));

    /// <summary>The names the lifecycle holds blocked, plus the host's own blockers.</summary>
    private HashSet<string> BlockedNamesLocked(IEnumerable<string>? hostBlockers)
    {
        var names = new HashSet<string>(
            _lifecycle.Where(pair => pair.Value == ElementState.Blocked).Select(pair => pair.Key),
            StringComparer.Ordinal);
        if (hostBlockers is not null) names.UnionWith(hostBlockers);
        return names;
    }

    /// <summary>The standing refusals: recorded situations whose name the lifecycle still holds refused.</summary>
    private IEnumerable<KeyValuePair<string, RefusedSituation>> LiveRefusalsLocked() =>
        _refusals.Where(pair => _lifecycle.GetValueOrDefault(pair.Key) == ElementState.Refused);

    /// <summary>Whether a refused situation still holds: its fingerprint over the incoming design is unchanged.</summary>
    private static bool SituationHolds(IReadOnlyDictionary<string, WireEntity> byName, string name, string fingerprint, string hostName) =>
        string.Equals(RefusalFingerprint.Compute(byName, name, hostName), fingerprint, StringComparison.Ordinal);

    /// <summary>Names whose delete Revit refused and whose finding is held against the element.</summary>
    private HashSet<string> HeldDeleteNamesLocked() => new(_refusedDeleteBindings.Keys, StringComparer.Ordinal);

    /// <summary>Names whose diverged verdict says a person changed them since the last write.</summary>
    private HashSet<string> HeldForAPersonNamesLocked() =>
        new(_divergedVerdicts.Where(pair => pair.Value == LastWriteVerdict.ChangedSinceLastWrite).Select(pair => pair.Key),
            StringComparer.Ordinal);

    /// <summary>Whether a binding still carries a diverged verdict.</summary>
    private bool IsDivergedBindingLocked(string key) => _divergedVerdicts.ContainsKey(key);

    // ---- refused deletes ----

    /// <summary>Keeps a refused delete's receipt and finding, so a rollback that restores the element keeps its finding.</summary>
    private void RememberRefusedDelete(string name, long elementId, InapplicableIntent finding)
    {
        lock (_gate)
        {
            if (_applied.TryGetValue(name, out var bound) && bound.ElementId == elementId)
                _refusedDeleteBindings[name] = new RefusedDelete(bound, finding);
        }
    }

    /// <summary>Puts back the refused-delete receipts a rollback captured.</summary>
    private void RestoreDeleteFindingReceiptsLocked(IEnumerable<KeyValuePair<string, RefusedDelete>> receipts)
    {
        _refusedDeleteBindings.Clear();
        foreach (var (name, receipt) in receipts) _refusedDeleteBindings[name] = receipt;
    }

    /// <summary>Forgets every refused delete (a reset or a fresh document).</summary>
    private void ForgetDeleteFindingState()
    {
        _refusedDeleteBindings.Clear();
        _refusedByRevit.Clear();
    }

    /// <summary>Forgets the person's dependency edits and their holds (a reset or a fresh document).</summary>
    private void ClearDeliveredDependencyPostsLocked()
    {
        _dependencyEditPosts.Clear();
        _dependencyHolds.Clear();
    }

    // ---- rooms waiting for their boundary ----

    private void ForgetRoomsAwaitingBoundaryLocked()
    {
        _roomsAwaitingBoundary.Clear();
        _boundariesLanded.Clear();
    }

    /// <summary>A newly bound wall, curtain wall or separator may close a waiting room's boundary.</summary>
    private void NoteBindingForRoomsAwaitingBoundaryLocked(string name, IElementCommand baseline)
    {
        if (RoomPlacement.Bounds(baseline)) _boundariesLanded.Add(name);
    }

    /// <summary>Once a boundary element has landed, every room waiting for its boundary is released to try again.</summary>
    private void WakeRoomsWhoseBoundaryLandedLocked()
    {
        if (_boundariesLanded.Count == 0) return;
        foreach (var room in _roomsAwaitingBoundary) _lifecycle.Remove(room);
        _boundariesLanded.Clear();
    }

    // ---- findings (the vetoes' wording, in the style of NotOwnedInapplicableIntent) ----

    public static InapplicableIntent PinnedElementInapplicableIntent(string name, string kind) => new(
        name, HeldOutField,
        $"update {kind} '{name}'",
        "vetoed: the element is pinned in Revit (until it is unpinned or the model changes)",
        "Lanlafen AI does not rebuild a pinned element, so the update was skipped — unpin the element in Revit " +
        "and re-sync, or keep it pinned and the design's change stays unapplied",
        "high");

    public static InapplicableIntent MonitoredElementInapplicableIntent(string name, string kind, string action) => new(
        name, HeldOutField,
        $"{action} {kind} '{name}'",
        "vetoed: the element is monitored from a linked model",
        $"a monitored element follows its linked model, so Lanlafen AI did not {action} it — stop monitoring it in " +
        "Revit (Collaborate > Coordination Review) to let the design drive it",
        "high");

    public static InapplicableIntent ModelGroupMemberInapplicableIntent(string name, string kind, string group, string action) => new(
        name, HeldOutField,
        $"{action} {kind} '{name}'",
        $"vetoed: the element is a member of model group '{group}'",
        $"writing one member would edit every instance of group '{group}', so Lanlafen AI did not {action} it — " +
        "ungroup the element in Revit, or edit the group, and re-sync",
        "high");

    public static InapplicableIntent UnreadElementInapplicableIntent(string name, string kind) => new(
        name, HeldOutField,
        $"update {kind} '{name}'",
        "unchanged: the element could not be read back before its rebuild (held out until the next model change)",
        "Lanlafen AI rebuilds only an element whose current state it has read, so nothing of it is lost; the " +
        "update is retried on the next model change",
        "high");

    public static InapplicableIntent HeldWholeInapplicableIntent(string name, string kind) => new(
        name, HeldOutField,
        $"update {kind} '{name}'",
        "kept in place: a coordinated change it belongs to could not be applied whole",
        "the elements of one coordinated change are written together or not at all, and part of this one was " +
        "refused, so this element keeps its previous state until the whole change can land",
        "high");

    public static InapplicableIntent RebuildWouldLoseInapplicableIntent(string name, string kind, IReadOnlyList<DependentElement> lost) => new(
        name, PreservationField,
        $"update {kind} '{name}'",
        $"vetoed: the rebuild would also remove {lost.Count} other element(s)",
        "Revit reported that rebuilding this element removes element(s) " +
        string.Join(", ", lost.Select(element => element.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))) +
        " as well, so the rebuild rolled back and nothing was lost; the element keeps its previous state",
        "high");

    public static InapplicableIntent KeptDeleteInapplicableIntent(string name, string kind, string reason) => new(
        name, DeleteIntentField,
        $"delete {kind} '{name}'",
        "kept: the element stays in Revit",
        $"Lanlafen AI did not delete the element: {reason}; it stays owned and the removal is retried on the next model change",
        "high");

    // ---- receipts and unbinding ----

    /// <summary>The plan anchor a receipt records for where the command put its element; null when it has none.</summary>
    private static string? CommandGeometry(IElementCommand command) =>
        command.PrimaryAnchor is { } anchor
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{anchor.X:R},{anchor.Y:R}")
            : null;

    /// <summary>Drops a name's binding (its element is gone or no longer its own) and receipts the drop; the
    /// design still holds the name, so a later pass recreates it.</summary>
    private void DropPairing(string name, long elementId, string kind, ApplyOp op, List<AppliedElement> applied, string? reason)
    {
        lock (_gate) { UnbindLocked(name); }
        _inapplicableIntents?.ReportClean(name, KeptField);
        applied.Add(new AppliedElement(name, elementId, kind, op, null, RecreateReason: reason, WillRecreate: true));
    }

    /// <summary>Every other name bound to an element a replace removed loses its binding with it.</summary>
    private void UnbindCascade(IReadOnlyCollection<long> removedIds, string replacedName, List<AppliedElement> applied)
    {
        var dropped = new List<(string Name, long ElementId, string Kind)>();
        lock (_gate)
        {
            foreach (var (name, bound) in _applied.ToList())
            {
                if (name != replacedName && removedIds.Contains(bound.ElementId)
                    && !DocumentMismatch(bound.DocumentKey, _activeDocumentKey))
                    dropped.Add((name, bound.ElementId, bound.Command.Kind));
            }
        }
        foreach (var (name, elementId, kind) in dropped)
            DropPairing(name, elementId, kind, ApplyOp.UnboundMissing, applied, "removed with '" + replacedName + "'");
    }

    /// <summary>Of the pending writes of the latest design, how many no pass has attempted yet.</summary>
    private int NeverAttemptedCount()
    {
        ModelSnapshot? latest;
        lock (_gate) latest = _latest;
        if (latest is null) return 0;
        var pending = PendingNativeWrites(latest);
        lock (_gate)
        {
            return pending.Count(command => !_lifecycle.ContainsKey(command.SourceName)
                && !_deferAges.ContainsKey(command.SourceName));
        }
    }

    /// <summary>Bound names whose held-back fields (beyond <paramref name="allowed"/>) a person owns: no write touches them.</summary>
    private HashSet<string> UntouchableNamesLocked(HeldFields allowed) =>
        new(_applied.Where(pair => pair.Value.HeldBack is { } held && (held.Fields & ~allowed) != HeldFields.None)
                .Select(pair => pair.Key),
            StringComparer.Ordinal);

    // ---- curtain wall qualification ----

    /// <summary>The curtain walls of a design whose curved joints the source did not qualify, by name (memoized per snapshot).</summary>
    private IReadOnlyDictionary<string, InapplicableIntent> CurtainQualificationRefusalsLocked(ModelSnapshot? model)
    {
        if (model is null) return new Dictionary<string, InapplicableIntent>();
        if (!ReferenceEquals(model, _curtainQualificationSnapshot))
        {
            _curtainQualificationRefusals.Clear();
            foreach (var command in DesignCommandsFor(model).All)
            {
                if (CurtainWallQualification.Rejection(command) is { } refusal)
                    _curtainQualificationRefusals[command.SourceName] = refusal;
            }
            _curtainQualificationSnapshot = model;
        }
        return _curtainQualificationRefusals;
    }

    /// <summary>Reports each refused curtain wall once and cleans the ones the latest design no longer refuses.</summary>
    private void ReportCurtainQualifications(ModelSnapshot model)
    {
        lock (_gate)
        {
            if (!IsLatestLocked(model)) return;
            var refusals = CurtainQualificationRefusalsLocked(model);
            foreach (var name in _reportedCurtainQualifications.Except(refusals.Keys).ToArray())
            {
                _inapplicableIntents?.ReportClean(name, CurtainWallQualification.Field);
                _reportedCurtainQualifications.Remove(name);
            }
            foreach (var (name, refusal) in refusals)
            {
                _inapplicableIntents?.Report(refusal);
                _reportedCurtainQualifications.Add(name);
            }
        }
    }

    // ---- one element's attempt ----

    /// <summary>
    /// Moves a name through the lifecycle for one attempt's outcome. A success clears any
    /// deviation (healthy states are derived, never stored); a deviation is stored and, only on
    /// entering it, its finding reported and a held-out receipt recorded. A pass whose snapshot
    /// generation is stale records nothing.
    /// </summary>
    private void RecordAttempt(
        string name, string kind, long elementId, ApplyAttempt attempt, long passGeneration,
        List<AppliedElement> applied, ref bool guardStateChanged,
        InapplicableIntent? refusedFinding = null, IElementCommand? command = null,
        InapplicableIntent? notOwnedFinding = null)
    {
        LifecycleTransition transition;
        lock (_gate)
        {
            if (IsStalePass(passGeneration)) return;
            transition = ElementLifecycleMachine.Next(CurrentStateLocked(name), attempt);
            if (transition.State is ElementState.Applied or ElementState.Pending)
                _lifecycle.Remove(name);
            else
                _lifecycle[name] = transition.State;
            if (transition.State == ElementState.Refused && command?.HostSourceName is { } hostName && _latest is not null)
                RecordRefusedSituationLocked(name, hostName);
        }
        guardStateChanged |= transition.GuardStateMoved;
        var finding = transition.Report switch
        {
            LifecycleReport.Refused => refusedFinding ?? RefusedInapplicableIntent(name, kind),
            LifecycleReport.NotOwned => notOwnedFinding ?? NotOwnedInapplicableIntent(name, kind),
            _ => null,
        };
        if (finding is not null)
        {
            _inapplicableIntents?.Report(finding);
            applied.Add(new AppliedElement(name, elementId, kind, ApplyOp.HeldOut, null, HeldOutCause: finding.Reason));
        }
        else if (attempt.Result == AttemptResult.Ok)
        {
            applied.Add(new AppliedElement(name, elementId, kind, attempt.HostWritten ? ApplyOp.Updated : ApplyOp.Unchanged));
        }
    }

    /// <summary>
    /// A deferred write whose host this design can never produce is no transient wait: it is held
    /// out as unsatisfiable with the dangling-host finding, and true is returned. Any other defer
    /// is transient (false) and waits for a later pass.
    /// </summary>
    private bool ClassifyTransientDefer(IElementCommand target, string name, long elementId, long passGeneration,
        HashSet<string> suspended, IReadOnlySet<string> designCreateNames, List<AppliedElement> applied)
    {
        if (target.HostSourceName is not { } hostName || !IsUnresolvableHost(hostName, designCreateNames))
            return false;
        suspended.Add(name);
        EnterStateWithFinding(name, ElementState.Unsatisfiable, passGeneration,
            DanglingHostInapplicableIntent(name, target.Kind, hostName),
            new AppliedElement(name, elementId, target.Kind, ApplyOp.HeldOut, null),
            applied, target);
        return true;
    }

    /// <summary>
    /// What one create's result means for the name: a created element is bound and receipted
    /// (a room still unplaced waits for its boundary); a deferral either waits for a later pass
    /// (transient) or blocks on the user's input; a failure or a held-out refusal is recorded
    /// with its finding.
    /// </summary>
    private void ConsumeCreateResult(
        IElementCommand command, CreateResult result, ModelSnapshot model, long passGeneration,
        List<AppliedElement> applied, HashSet<string> suspended, IReadOnlySet<string> designCreateNames,
        HashSet<string> createdThisPass, List<IElementCommand> transientDefers, Func<string, bool> isLeaving,
        ref bool guardStateChanged)
    {
        var name = command.SourceName;
        switch (result.Status)
        {
            case CreateStatus.Created:
                Bind(name, result.ElementId, command, result.UniqueId ?? string.Empty,
                    adopted: result.AdoptedExisting, identitySnapshot: model);
                createdThisPass.Add(name);
                lock (_gate)
                {
                    _lifecycle.Remove(name);
                    if (result.AwaitsBoundary) _roomsAwaitingBoundary.Add(name);
                }
                _inapplicableIntents?.ReportClean(name, HeldOutField);
                if (result.AwaitsBoundary) _inapplicableIntents?.Report(RoomPlacement.AwaitsBoundaryFinding(name));
                applied.Add(new AppliedElement(name, result.ElementId, command.Kind, ApplyOp.Created, null,
                    CommandGeometry(command)));
                guardStateChanged = true;
                return;
            case CreateStatus.Deferred when !result.NeedsUserInput:
                if (!ClassifyTransientDefer(command, name, 0, passGeneration, suspended, designCreateNames, applied))
                    transientDefers.Add(command);
                else
                    guardStateChanged = true;
                return;
            default:
                // A create the same pass already re-stamped under this name left with its old identity;
                // there is nothing to build a second time.
                if (isLeaving(name)) return;
                lock (_gate)
                {
                    if (result.HeldForDoorOperation is { } hold) _heldForDoorFamily[name] = hold;
                    if (result.NeedsAuthoredValue) _blockedOnAuthoredValue.Add(name);
                }
                RecordAttempt(name, command.Kind, 0, ApplyAttempt.FromCreate(result), passGeneration, applied,
                    ref guardStateChanged, result.HeldOutFinding ?? RefusedInapplicableIntent(name, command.Kind), command);
                return;
        }
    }

    /// <summary>
    /// Walks the creates this pass still owes, from the first one not yet reached (a coordinated
    /// batch may have reached some by name), in creation order. True when the pass was interrupted
    /// (deadline, input, budget or cancellation) before the creates were done.
    /// </summary>
    private bool ApplyRemainingCreates(
        WallRunPacing pacing, IReadOnlyList<IElementCommand> toCreate, ref int createsReached,
        IReadOnlySet<string>? coordinatedCreatesReached, Func<string?, bool> passInterrupted, ModelSnapshot model,
        long passGeneration, string? passDocumentKey, CancellationToken token, List<AppliedElement> applied,
        HashSet<string> suspended, IReadOnlySet<string> designCreateNames, HashSet<string> createdThisPass,
        List<IElementCommand> transientDefers, Func<string, bool> isLeaving, ref bool attemptedAny,
        ref bool guardStateChanged)
    {
        for (; createsReached < toCreate.Count; createsReached++)
        {
            var command = toCreate[createsReached];
            if (coordinatedCreatesReached?.Contains(command.SourceName) == true) continue;
            if (token.IsCancellationRequested || passInterrupted(command.Kind) || pacing.Yields(command, token, this))
                return true;
            attemptedAny = true;
            ApplyOneCreate(command, model, passGeneration, applied, suspended, designCreateNames, createdThisPass,
                transientDefers, isLeaving, ref guardStateChanged);
        }
        return false;
    }

    // ---- deletes ----

    /// <summary>
    /// A delete the pass must not run now: a name not actionable, or one whose binding a person's
    /// edit holds (the element is kept; its gone-ness is settled by unbinding only when it is gone).
    /// </summary>
    private bool SkipHeldDelete(string name, HashSet<string> suspended, HashSet<string> unbindableWhenGone,
        string? passDocumentKey, List<AppliedElement> applied)
    {
        if (unbindableWhenGone.Contains(name))
        {
            DropHeldPairingIfGone(name, passDocumentKey ?? string.Empty, applied);
            return true;
        }
        return suspended.Contains(name);
    }

    /// <summary>
    /// Deletes one bound element the design removed. An applied delete unbinds the name (and any
    /// other name bound to a removed element); a deferral waits (a coordinated batch collects it in
    /// <paramref name="holeDefers"/>); a refusal keeps the element, its binding and a held
    /// finding, so a rollback that restores the element keeps the finding too.
    /// </summary>
    private void ApplyOneDelete(string name, string? passDocumentKey, long passGeneration, List<AppliedElement> applied,
        ref bool guardStateChanged, List<IElementCommand>? holeDefers)
    {
        BoundElement? bound;
        lock (_gate) _applied.TryGetValue(name, out bound);
        if (bound is null) return;
        var outcome = _creator.Delete(bound.ElementId, name);
        switch (outcome.Status)
        {
            case DeleteStatus.Applied:
                DropPairing(name, bound.ElementId, bound.Command.Kind, ApplyOp.Deleted, applied, null);
                applied[^1] = applied[^1] with { WillRecreate = false };
                UnbindCascade(outcome.RemovedIds, name, applied);
                lock (_gate) _lifecycle.Remove(name);
                _inapplicableIntents?.ReportClean(name, DeleteIntentField);
                guardStateChanged = true;
                return;
            case DeleteStatus.Deferred:
                holeDefers?.Add(bound.Command);
                return;
            default:
                var finding = outcome.UnauthorizedReason is { } reason
                    ? KeptDeleteInapplicableIntent(name, bound.Command.Kind, reason)
                    : RefusedDeleteInapplicableIntent(name, bound.Command.Kind);
                RecordAttempt(name, bound.Command.Kind, bound.ElementId, ApplyAttempt.FromDelete(outcome), passGeneration,
                    applied, ref guardStateChanged, finding, bound.Command);
                RememberRefusedDelete(name, bound.ElementId, finding);
                return;
        }
    }

    /// <summary>
    /// How a pass paces its run of creates: a scoped batch that yields between wall calls stops
    /// before the next wall once its deadline (on the batch's own clock) has passed and the batch
    /// has changed something, so one long wall run cannot hold the host; without a batch the
    /// pass's own interruption check governs.
    /// </summary>
    private sealed class WallRunPacing(BatchBudget? batch, PassDeadline deadline)
    {
        public bool Yields(IElementCommand next, CancellationToken token, ForwardApplyCoordinator coordinator) =>
            token.IsCancellationRequested
            || batch is { YieldsBetweenWallCalls: true, Changed: true } && next is CreateWallCommand
                && deadline.Expired(batch.DeadlineNow(coordinator));
    }

    /// <summary>
    /// One scoped batch over <paramref name="proposal"/>: at most <paramref name="maxWrites"/>
    /// native writes (within <paramref name="writeScope"/> when given) before the deadline, on the
    /// active document only while the proposal is still the latest design. False when the proposal
    /// was not the pass's accepted snapshot (nothing is written then).
    /// </summary>
    public bool TryApplyBatch(
        ModelSnapshot proposal, CancellationToken token, bool hasActiveDocument, PassDeadline deadline, int maxWrites,
        out IReadOnlyList<AppliedElement> applied, bool pinWorkPending = false, IReadOnlySet<string>? writeScope = null,
        bool amortizePreparation = false, bool yieldsToInput = false)
    {
        ArgumentNullException.ThrowIfNull(proposal);
        lock (_gate)
        {
            if (_activeDocumentKey is not { } documentKey || !IsLatestLocked(proposal))
            {
                applied = Array.Empty<AppliedElement>();
                return false;
            }
            _requiredBatchBudget = new BatchBudget(maxWrites, proposal, documentKey, _batchDocumentVersion,
                writeScope!, amortizePreparation, yieldsToInput);
            _requiredPassSnapshot = proposal;
            _pinWorkPending = pinWorkPending;
            _hasActiveDocument = hasActiveDocument;
            _passDeadline = deadline;
        }
        applied = Apply(token, out var accepted);
        return accepted;
    }

    // ---- waits and holds on the update path ----

    /// <summary>
    /// A pinned element is not rebuilt: the update is vetoed with the pinned finding. The veto is
    /// the wait: Vetoed is the state a native unpin revives (<see cref="ReviveVetoedGrid"/>).
    /// </summary>
    private void WaitOrRefuseForPin(string name, IElementCommand target, long elementId, long passGeneration,
        List<IElementCommand> updateDefers, List<AppliedElement> applied, ref bool guardStateChanged)
    {
        _ = updateDefers;
        VetoUpdate(name, target, elementId, PinnedElementInapplicableIntent(name, target.Kind), passGeneration,
            applied, ref guardStateChanged);
    }

    /// <summary>
    /// A room Revit could not place yet: it waits for the walls or separators around its seed. The
    /// name joins the rooms a landed boundary wakes; its finding is reported when asked.
    /// </summary>
    private void AwaitBoundary(string name, IElementCommand target, long elementId, long passGeneration,
        List<AppliedElement> applied, bool report, ref bool guardStateChanged)
    {
        lock (_gate)
        {
            if (IsStalePass(passGeneration)) return;
            guardStateChanged |= _roomsAwaitingBoundary.Add(name);
        }
        if (report) _inapplicableIntents?.Report(RoomPlacement.AwaitsBoundaryFinding(name));
        applied.Add(new AppliedElement(name, elementId, target.Kind, ApplyOp.Unchanged));
    }

    /// <summary>
    /// A binding whose last write can no longer be trusted (a pending deletion the design
    /// reintroduced, or a person's post) goes back to unjudged, so the next judgment reads it
    /// before anything is written; <paramref name="askTheReverseRead"/> requests that read now.
    /// </summary>
    private void DistrustBinding(string name, bool askTheReverseRead, DivergenceOrigin origin)
    {
        lock (_gate)
        {
            _divergedVerdicts.Remove(name);
            _divergedUnjudged.Add(name);
        }
        _log?.Invoke("[apply] binding '" + name + "' distrusted (" + origin + "); it waits for the next judgment");
        if (askTheReverseRead) RequestReverseReconcile?.Invoke(ReverseReconcileReason.General);
    }

    /// <summary>
    /// A door type change waits while the door is held for its operation (no loaded symbol offers
    /// the stated operation): nothing is written, the user's choice is asked for. True when held.
    /// </summary>
    private bool HoldDoorForItsOperation(string name, long elementId, IElementCommand target, long passGeneration,
        List<AppliedElement> applied, ref bool guardStateChanged)
    {
        lock (_gate)
        {
            if (!_heldForDoorFamily.ContainsKey(name)) return false;
        }
        RecordAttempt(name, target.Kind, elementId, ApplyAttempt.FromCreate(CreateResult.DeferredNeedsUserInput),
            passGeneration, applied, ref guardStateChanged, command: target);
        return true;
    }

    /// <summary>
    /// When every update is the same plan shift of what was built (and each command is exactly its
    /// built command translated by it), the elements are moved together in one call and their
    /// baselines advanced; the remaining updates (none) are returned. Null when the updates are no
    /// single rigid translation or the move did not land: each is then written on its own.
    /// </summary>
    private IReadOnlyList<(string Name, IElementCommand Command)>? TryApplyRigidTranslation(
        IReadOnlyDictionary<string, IElementCommand> prior,
        IReadOnlyList<(string Name, IElementCommand Command)> updates,
        List<AppliedElement> applied)
    {
        if (updates.Count < 2) return null;
        double? dx = null, dy = null;
        var ids = new List<long>();
        foreach (var (name, command) in updates)
        {
            if (!prior.TryGetValue(name, out var before)
                || before.PrimaryAnchor is not { } from || command.PrimaryAnchor is not { } to)
                return null;
            var (shiftX, shiftY) = (to.X - from.X, to.Y - from.Y);
            if (dx is null) (dx, dy) = (shiftX, shiftY);
            else if (Math.Abs(dx.Value - shiftX) > 1e-9 || Math.Abs(dy!.Value - shiftY) > 1e-9) return null;
            if (!Equals(before.TranslatedBy(shiftX, shiftY), command) || TryGetBoundElementId(name) is not { } id)
                return null;
            ids.Add(id);
        }
        if (dx is not { } moveX || dy is not { } moveY || (moveX == 0 && moveY == 0)) return null;
        if (_creator.MoveElements(ids, moveX, moveY) is not (UpdateOutcome.Applied or UpdateOutcome.Updated))
            return null;
        lock (_gate)
        {
            foreach (var (name, command) in updates)
            {
                if (_applied.TryGetValue(name, out var bound))
                    WriteBindingLocked(name, bound with { Command = command });
            }
        }
        for (var i = 0; i < updates.Count; i++)
            applied.Add(new AppliedElement(updates[i].Name, ids[i], updates[i].Command.Kind, ApplyOp.Updated, null,
                CommandGeometry(updates[i].Command)));
        return Array.Empty<(string Name, IElementCommand Command)>();
    }

    // ---- held behind a root ----

    /// <summary>
    /// Holds a dependent behind the root it waits for: it enters Blocked with the held-behind-root
    /// finding (once), and is remembered so the root's release frees it again.
    /// </summary>
    private void HoldBehindRoot(string name, IElementCommand command, long elementId, HeldRoot root,
        long passGeneration, List<AppliedElement> applied, ref bool guardStateChanged)
    {
        lock (_gate)
        {
            if (IsStalePass(passGeneration)) return;
            _heldBehindRoot[name] = root;
        }
        var finding = HeldBehindRootInapplicableIntent.Of(name, command.Kind, elementId != 0, root.Name, root.Kind,
            root.How, root.Cause, root.Via?.Name, root.Via?.Kind);
        if (EnterStateWithFinding(name, ElementState.Blocked, passGeneration, finding,
                new AppliedElement(name, elementId, command.Kind, ApplyOp.HeldOut, null), applied, command))
            guardStateChanged = true;
    }

    /// <summary>
    /// Whether a write must wait behind one of the roots the element stands on (a wall it is
    /// joined to, a room it bounds...) because that root is itself held, refused or kept in place.
    /// When it must, the element is suspended for the pass and held behind the first such root.
    /// </summary>
    private bool HoldBehindAHeldRoot(string name, IElementCommand target, IElementCommand? lastWritten, long elementId,
        ModelSnapshot model, long passGeneration, HashSet<string> suspended, List<AppliedElement> applied,
        ref bool guardStateChanged)
    {
        _ = lastWritten;
        var dependents = DependentsFor(DesignCommandsFor(model));
        HeldRoot? held = null;
        lock (_gate)
        {
            foreach (var row in dependents.RootsOf(name))
            {
                if (row.Root == name) continue;
                var rootBound = _applied.GetValueOrDefault(row.Root);
                var rootCommand = dependents.CommandOf(row.Root) ?? rootBound?.Command;
                if (rootCommand is null) continue;
                if (HoldCauseLocked(row.Root, rootBound, suspended, rootCommand) is { } cause)
                {
                    held = new HeldRoot(row.Root, rootCommand.Kind, row.Kind, cause);
                    break;
                }
            }
        }
        if (held is not { } root) return false;
        suspended.Add(name);
        HoldBehindRoot(name, target, elementId, root, passGeneration, applied, ref guardStateChanged);
        return true;
    }

    // ---- rebuilds ----

    /// <summary>
    /// Rebuilds an element whose change cannot be written in place: refused (a veto) when the
    /// rebuild would take tags, dimensions or elements the design does not own with it;
    /// otherwise replaced through the creator under the plan for the target, bound to the new
    /// element on success, and recorded by its refusal otherwise.
    /// </summary>
    private void ReplaceForUpdate(
        string name, long oldId, IElementCommand target, UpdateContext context, ModelSnapshot model,
        long passGeneration, HashSet<string> suspended, IReadOnlySet<string> designCreateNames,
        List<IElementCommand> transientDefers, List<IElementCommand> updateDefers,
        List<AppliedElement> applied, ref bool guardStateChanged,
        string? rebuildReason = null, KeptValues? kept = null, IReadOnlyList<ElementField>? fields = null,
        RebuildCarrying? rebuild = null)
    {
        _ = model;
        var guard = RebuildLossGuard.Decide(_creator.ReadDependents(oldId), id =>
        {
            lock (_gate) return _applied.Values.Any(bound => bound.ElementId == id);
        });
        if (guard.Losses.Count > 0)
        {
            VetoUpdate(name, target, oldId, RebuildWouldLoseInapplicableIntent(name, target.Kind, guard.Losses),
                passGeneration, applied, ref guardStateChanged);
            return;
        }
        var built = rebuild?.Built ?? target;
        var plan = ReplacePlan.For(built, guard.AllowedRemovals) with { AuthorizedFields = fields ?? Array.Empty<ElementField>() };
        UpdateBegins?.Invoke(oldId);
        var result = _creator.Replace(oldId, built, context, plan);
        if (result.Refusal == ReplaceRefusal.None)
        {
            BindReplacement(name, oldId, target, result, applied, rebuildReason ?? "rebuilt", kept!, rebuild?.HeldBack);
            guardStateChanged = true;
            return;
        }
        RecordReplacement(name, oldId, target, result, passGeneration, suspended, designCreateNames,
            transientDefers, updateDefers, applied, ref guardStateChanged);
    }

    /// <summary>
    /// A replace whose create half did not land: a transient deferral waits for a later pass (the
    /// old element still stands); anything else is recorded against the name with its finding.
    /// </summary>
    private void RecordUnfinishedReplacement(
        CreateResult creation, IElementCommand target, string name, long oldId, long passGeneration,
        HashSet<string> suspended, IReadOnlySet<string> designCreateNames, List<IElementCommand> transientDefers,
        List<AppliedElement> applied, ref bool guardStateChanged)
    {
        if (creation.Status == CreateStatus.Deferred && !creation.NeedsUserInput)
        {
            if (ClassifyTransientDefer(target, name, oldId, passGeneration, suspended, designCreateNames, applied))
                guardStateChanged = true;
            else
                transientDefers.Add(target);
            return;
        }
        RecordAttempt(name, target.Kind, oldId, ApplyAttempt.FromCreate(creation), passGeneration, applied,
            ref guardStateChanged, creation.HeldOutFinding ?? RefusedUpdateInapplicableIntent(name, target.Kind), target);
    }

    // ---- retirements ----

    /// <summary>
    /// A new design no longer owes the refused deletes of names it states again: their held
    /// findings are superseded and the receipts forgotten. True when any was retired.
    /// </summary>
    private bool RetireSupersededDeletesLocked(ModelSnapshot model)
    {
        if (_refusedDeleteBindings.Count == 0) return false;
        var present = DesignCommandsFor(model).Present;
        var retired = _refusedDeleteBindings.Keys.Where(present.Contains).ToList();
        foreach (var name in retired)
        {
            _refusedDeleteBindings.Remove(name);
            _inapplicableIntents?.ReportSuperseded(name, DeleteIntentField);
        }
        return retired.Count > 0;
    }

    /// <summary>
    /// Finishes the rail retirements a commit gate left in flight: a rail the re-create path has
    /// since bound to a new element is settled; otherwise the retired rail element is deleted now
    /// (while the pass is not interrupted). A suspended rail waits.
    /// </summary>
    private void DrainPendingRailRetirements(ModelSnapshot model, long passGeneration, HashSet<string> suspended,
        List<AppliedElement> applied, Func<string?, bool> passInterrupted, ref bool attemptedAny, ref bool guardStateChanged)
    {
        _ = model;
        List<(string Rail, PendingRailRetirement Retirement)> due;
        lock (_gate)
        {
            if (IsStalePass(passGeneration)) return;
            due = _pendingRailRetirements.Where(pair => !suspended.Contains(pair.Key))
                .Select(pair => (pair.Key, pair.Value)).ToList();
        }
        foreach (var (rail, retirement) in due)
        {
            bool settled;
            lock (_gate)
                settled = _applied.TryGetValue(rail, out var bound) && bound.ElementId != retirement.RailId;
            if (!settled)
            {
                if (passInterrupted("railing")) return;
                attemptedAny = true;
                if (_creator.Delete(retirement.RailId, rail).Status != DeleteStatus.Applied) continue;
                applied.Add(new AppliedElement(rail, retirement.RailId, "railing", ApplyOp.Deleted));
            }
            lock (_gate) _pendingRailRetirements.Remove(rail);
            guardStateChanged = true;
        }
    }

    // ---- reads the host (RevitForwardApplier) makes ----

    /// <summary>The latest accepted design, or null before the first one.</summary>
    public ModelSnapshot? LatestSnapshot
    {
        get { lock (_gate) return _latest; }
    }

    /// <summary>The kind of the command bound under a source name, or null when the name is unbound.</summary>
    public string? BoundKind(string sourceName)
    {
        lock (_gate) return _applied.TryGetValue(sourceName, out var bound) ? bound.Command.Kind : null;
    }

    /// <summary>The elements of one kind bound in a document, with their source names, in name order.</summary>
    public IReadOnlyList<(long ElementId, string SourceName)> BoundElementsOfKind(string kind, string? documentKey)
    {
        lock (_gate)
        {
            return _applied
                .Where(pair => pair.Value.Command.Kind == kind
                    && string.Equals(pair.Value.DocumentKey, documentKey, StringComparison.Ordinal))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => (pair.Value.ElementId, pair.Key))
                .ToList();
        }
    }

    /// <summary>The command last written to a bound element (its held-back record when one stands), or null.</summary>
    public IElementCommand? LastWrittenCommand(string sourceName)
    {
        lock (_gate) return _applied.TryGetValue(sourceName, out var bound) ? bound.LastWritten : null;
    }

    // ---- seeding from the document ----

    /// <summary>A refusal a persisted baseline carried into this session: the name, its kind and the host it was refused on.</summary>
    private sealed record SeededRefusal(string Name, string Kind, string HostName);

    /// <summary>
    /// Binds the design's elements that the document already holds (by IFC GlobalId) without
    /// writing anything: the whole design is reconciled first (renamed elements by their previous
    /// keys), and the caller's existing map is filled as each name binds; a persisted baseline
    /// whose fingerprint no longer matches the design seeds an unknown baseline, so the next pass
    /// judges the element before writing it.
    /// </summary>
    public IReadOnlyList<ReconciledBinding> SeedFromExisting(
        ModelSnapshot snapshot,
        IReadOnlyDictionary<string, long> existingByGuid,
        IReadOnlyDictionary<string, AppliedBaselineRecord> persistedBaselines,
        IReadOnlyDictionary<long, string> uniqueIdsByElementId,
        IReadOnlySet<long>? adoptedElementIds = null,
        IReadOnlySet<string>? ambiguousGuids = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(existingByGuid);
        ArgumentNullException.ThrowIfNull(persistedBaselines);
        ArgumentNullException.ThrowIfNull(uniqueIdsByElementId);
        var refusals = new List<SeededRefusal>();
        IReadOnlyList<ReconciledBinding> reconciled;
        lock (_gate)
        {
            if (_activeDocumentKey is { } documentKey)
                RecordNativeIdentitiesLocked(documentKey, existingByGuid.Keys, ambiguousGuids);
            reconciled = SeedFromExistingLocked(
                snapshot,
                new Dictionary<string, long>(existingByGuid, StringComparer.Ordinal),
                new Dictionary<string, AppliedBaselineRecord>(persistedBaselines, StringComparer.Ordinal),
                uniqueIdsByElementId,
                adoptedElementIds is null ? new HashSet<long>() : new HashSet<long>(adoptedElementIds),
                refusals,
                false);
        }
        ReportSeededRefusals(refusals);
        return reconciled;
    }

    private IReadOnlyList<ReconciledBinding> SeedFromExistingLocked(
        ModelSnapshot snapshot,
        Dictionary<string, long> existing,
        Dictionary<string, AppliedBaselineRecord> baselines,
        IReadOnlyDictionary<long, string> uniqueIdsByElementId,
        HashSet<long> adopted,
        List<SeededRefusal> seededRefusals,
        bool fromCheckpoint)
    {
        _ = fromCheckpoint;
        var reconciled = ForwardTranslator.ElementsToReconcile(snapshot, existing);
        foreach (var binding in reconciled)
        {
            var baseline = AppliedBaselineWrite.RecordOf(baselines, binding.SourceName, binding.ElementId);
            var command = baseline is null || CommandFingerprint.Matches(baseline.Fingerprint, binding.Command)
                ? binding.Command
                : new UnknownBaselineCommand(binding.SourceName, binding.Command.Kind, baseline.Fingerprint);
            Bind(binding.SourceName, binding.ElementId, command,
                uniqueIdsByElementId.GetValueOrDefault(binding.ElementId) ?? string.Empty,
                adopted: adopted.Contains(binding.ElementId) || baseline?.Adopted == true,
                identitySnapshot: snapshot);
            if (baseline is null) continue;
            if (baseline.Diverged) _divergedUnjudged.Add(binding.SourceName);
            if (baseline.StampPending) _restampsOwed[binding.SourceName] = binding.SourceName;
            if (baseline.Refused is { } refused)
            {
                _lifecycle[binding.SourceName] = ElementState.Refused;
                if (_latest is not null) RecordRefusedSituationLocked(binding.SourceName, refused.Host);
                seededRefusals.Add(new SeededRefusal(binding.SourceName, binding.Command.Kind, refused.Host));
            }
        }
        return reconciled;
    }

    /// <summary>Each refusal a baseline carried in is reported again, so the session states what it inherited.</summary>
    private void ReportSeededRefusals(IReadOnlyList<SeededRefusal> refusals)
    {
        foreach (var refusal in refusals)
            _inapplicableIntents?.Report(RefusedInapplicableIntent(refusal.Name, refusal.Kind));
    }
}
