/*
 * Brings bound elements up to date with the design, one name at a time. ApplyOneUpdate is the
 * per-name entry point. It first checks the binding's document and unique id, then takes one of
 * two paths: the covered path, where it reads the live element and lets ElementUpdatePlan choose
 * between leaving it, writing in place or rebuilding, or a direct _creator.Update whose outcome it
 * dispatches on. Each result lands in the pass's applied receipts, the defer lists, the suspended
 * set or the inapplicable-intent findings. Shared maps such as _applied and _lifecycle are touched
 * only under _gate, and binding values are copied out before any creator call runs outside the
 * lock. RepairBatchDependents and ApplyCreatesThisPassUnbound re-run restamped updates and
 * recreate lost bindings under a batch budget.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>
    /// Does nothing without a budget. It re-applies a restamped design command only when the name's
    /// current binding holds a different command. An unbound name counts as settled here and is
    /// left to the create step that follows.
    /// </summary>
    private void RepairBatchDependents(BatchBudget? budget, WalkKey key, Wire.ModelSnapshot model,
        long passGeneration, HashSet<string> priorBound, List<AppliedElement> applied, IReadOnlySet<string> designNames,
        HashSet<string> created, List<IElementCommand> defers, List<IElementCommand> updateDefers, HashSet<string> suspended,
        IReadOnlySet<string> restampedNames, string documentKey, bool divergedWritesWait,
        Func<string, bool> isLeaving, CancellationToken token, ref bool changed)
    {
        if (budget is null) return;
        // An empty restamped set yields an empty sequence, so DesignCommandsFor is not called.
        // With restampedNames {"W1"} and design commands W1 and W2, only W1 is visited.
        foreach (var command in restampedNames.Count == 0 ? [] : DesignCommandsFor(model).All.Where(command => restampedNames.Contains(command.SourceName)))
        {
            // Because this is a return rather than a break, a refused budget also skips the create
            // step below.
            if (!budget.MayRepair(this, token)) return;
            bool settled;
            // The lock covers only the comparison; ApplyOneUpdate takes _gate itself, so it must
            // be called after the lock is released.
            lock (_gate) settled = !_applied.TryGetValue(command.SourceName, out var bound) || bound.Command.Equals(command);
            if (!settled)
                ApplyOneUpdate(command.SourceName, command, model,
                    documentKey, divergedWritesWait, passGeneration, applied, suspended, designNames, defers, updateDefers, ref changed);
        }
        // The exhaustion predicate ignores the kind it is given and asks the budget again before
        // each create, and creates are confined to the budget's write scope.
        ApplyCreatesThisPassUnbound(key, model, passGeneration, priorBound, applied, designNames, created, defers, isLeaving,
            _ => !budget.MayRepair(this, token), ref changed, budget.WriteScope);
    }

    /// <summary>
    /// Recreates names that were bound at pass start and have receipts in applied but have lost
    /// their binding since, optionally limited to writeScope. It creates only commands from
    /// ElementsToCreateForPass whose names are in that unbound set.
    /// </summary>
    private void ApplyCreatesThisPassUnbound(WalkKey key, Wire.ModelSnapshot model, long passGeneration,
        HashSet<string> passStartBound, List<AppliedElement> applied, IReadOnlySet<string> designCreateNames,
        HashSet<string> createdThisPass, List<IElementCommand> transientDefers, Func<string, bool> isLeaving,
        Func<string, bool> passExhausted, ref bool guardStateChanged, IReadOnlySet<string>? writeScope = null)
    {
        HashSet<string> unbound;
        HashSet<string> alreadyBoundNames;
        HashSet<string> nonActionable;
        WalkKey completedWalk;
        lock (_gate)
        {
            // Example: receipts for A and B, passStartBound {A, B}, and only B still in _applied
            // gives unbound {A}. Repeated receipts for one name collapse into a single entry.
            unbound = applied
                .Select(receipt => receipt.SourceName)
                .Where(name => passStartBound.Contains(name) && !_applied.ContainsKey(name)
                               && (writeScope is null || writeScope.Contains(name)))
                .ToHashSet(StringComparer.Ordinal);
            // Leaving here, before createdThisPass is touched, means a pass with nothing unbound
            // changes no caller state.
            if (unbound.Count == 0) return;
            // The keys are copied so ElementsToCreateForPass can run outside the lock against a
            // fixed set.
            alreadyBoundNames = new(_applied.Keys, StringComparer.Ordinal);
            nonActionable = NonActionableNamesLocked(missingLevelWaitsAreWork: false);
            // Stamp the walk with the binding set version as it stands now.
            completedWalk = key with { BoundSetVersion = _boundSetVersion };
        }
        // Recreated receipts are added first, so the set handed to ApplyOneCreate already holds
        // names rebuilt earlier in the pass.
        createdThisPass.UnionWith(
            applied.Where(receipt => receipt.Op == ApplyOp.Recreated)
                .Select(receipt => receipt.SourceName));
        foreach (var command in ElementsToCreateForPass(completedWalk, model, alreadyBoundNames)
                     .Where(command => unbound.Contains(command.SourceName)))
        {
            // The budget is checked before each create; once it reports exhaustion, the remaining
            // commands are not attempted.
            if (passExhausted(command.Kind)) return;
            ApplyOneCreate(command, model, passGeneration, applied, nonActionable, designCreateNames,
                createdThisPass, transientDefers, isLeaving, ref guardStateChanged);
        }
    }

    /// <summary>
    /// Only a family create against a live family, or a duct run against a plain live MEP curve,
    /// yields a finding and a field list; any other pair yields nothing. Each listed field other
    /// than the finding's field is reported clean, then the finding itself is reported. With fields
    /// [A, B] and a finding on B, A is cleared and B is reported.
    /// </summary>
    private void ReportUnjudgedEvidence(string name, IElementCommand target, ElementLive live)
    {
        (InapplicableIntent? finding, string[] fields) = target switch
        {
            CreateFamilyCommand command when live is FamilyLive family
                => (UnreadableEvidenceCarriers.FindingOn(name, command.EvidenceStamps, family.EvidenceStamps,
                        "The family"), FamilyUnjudgedFields),
            CreateMepCurveCommand { Curve: MepCurveKind.Duct } command when live is MepCurveLive plain
                => (UncarriedSystemEvidence.UnjudgedOn(command, plain), DuctRunUnjudgedFields),
            _ => (null, (string[])[]),
        };
        // Both reports run under _gate. When _inapplicableIntents is null, nothing is reported.
        lock (_gate)
        {
            foreach (var otherField in fields.Where(field => field != finding?.Field))
                _inapplicableIntents?.ReportClean(name, otherField);
            if (finding is not null) _inapplicableIntents?.Report(finding);
        }
    }

    /// <summary>
    /// If ClassifyTransientDefer takes the name, only guardStateChanged is set. Otherwise the
    /// command joins updateDefers. It never does both.
    /// </summary>
    private void DeferUpdate(IElementCommand target, string name, long oldId, long passGeneration,
        HashSet<string> suspended, IReadOnlySet<string> designCreateNames, List<IElementCommand> updateDefers,
        List<AppliedElement> applied, ref bool guardStateChanged)
    {
        if (ClassifyTransientDefer(target, name, oldId, passGeneration, suspended, designCreateNames, applied))
            guardStateChanged = true;
        else
            updateDefers.Add(target);
    }

    /// <summary>
    /// Returning true means the dependent must not be written this pass. It returns false when the
    /// target names no host, when its host is not updating, or when it is its own host. It also
    /// returns false when the host's binding already holds exactly the host's new command.
    /// </summary>
    private bool WaitsForItsHostUpdate(string name, IElementCommand target,
        IReadOnlyDictionary<string, IElementCommand> updatingHostsByKey, long passGeneration, HashSet<string> suspended,
        IReadOnlySet<string> designCreateNames, List<IElementCommand> updateDefers, List<AppliedElement> applied, ref bool guardStateChanged)
    {
        var hostKey = target.HostSourceName;
        if (hostKey is null || !updatingHostsByKey.TryGetValue(hostKey, out var host) || host.SourceName == target.SourceName)
            return false;
        lock (_gate)
            if (_applied.TryGetValue(host.SourceName, out var boundHost) && Equals(boundHost.Command, host))
                return false;     // already re-keyed by this model — apply normally
        // A name already suspended is not deferred again, but still reports that it waits. An
        // unbound dependent is deferred with element id 0.
        if (!suspended.Contains(name))
            DeferUpdate(target, name, TryGetBoundElementId(name) ?? 0, passGeneration, suspended, designCreateNames, updateDefers, applied, ref guardStateChanged);
        return true;
    }

    // Every updating host by the key a dependent names it with, plus each command by its own name.
    private static Dictionary<string, IElementCommand> UpdatingHostsByKey(IEnumerable<IElementCommand> updating, Wire.ModelSnapshot model)
    {
        // The commands are copied to an array because they are enumerated twice.
        var commands = updating.ToArray();
        var byKey = WallPatchHostFrames.CommandsByHostKey(commands, model);
        // TryAdd leaves any entry already filed under a host key, so a command's own name never
        // overrides it.
        foreach (var command in commands) byKey.TryAdd(command.SourceName, command);
        return byKey;
    }

    /// <summary>
    /// Turns a refused replacement into its record. Deferred goes back to the defer path. Pinned,
    /// UnexpectedRemoval and Preservation become vetoes with a matching finding. CreateDidNotLand
    /// is handed to RecordUnfinishedReplacement. Every other refusal is recorded as a rejected
    /// attempt whose text is the refusal's enum name.
    /// </summary>
    private void RecordReplacement(
        string name, long oldId, IElementCommand target, ReplacementResult result,
        long passGeneration, HashSet<string> suspended, IReadOnlySet<string> designCreateNames,
        List<IElementCommand> transientDefers, List<IElementCommand> updateDefers,
        List<AppliedElement> applied, ref bool guardStateChanged)
    {
        switch (result.Refusal)
        {
            case ReplaceRefusal.Deferred:
                // A defer is not a refusal.
                DeferUpdate(target, name, oldId, passGeneration, suspended, designCreateNames, updateDefers, applied, ref guardStateChanged);
                break;
            case ReplaceRefusal.Pinned:
                VetoUpdate(name, target, oldId, PinnedElementInapplicableIntent(name, target.Kind), passGeneration, applied, ref guardStateChanged);
                break;
            case ReplaceRefusal.UnexpectedRemoval:
                VetoUpdate(name, target, oldId,
                    RebuildWouldLoseInapplicableIntent(name, target.Kind, result.UnexpectedRemovals.Select(id => new DependentElement(id, DependentKind.ModelElement, "", "")).ToList()),
                    passGeneration, applied, ref guardStateChanged);
                break;
            case ReplaceRefusal.Preservation:
                // With no preservation cause, a host reason gives a refused-update finding and no
                // reason gives an unread-element finding. NotOwned has its own finding, and any
                // other cause is carried into the would-not-preserve finding.
                VetoUpdate(name, target, oldId, result.PreservationCause switch
                {
                    ReplacementRefusal.None when result.HostReason is { } description => RefusedUpdateInapplicableIntent(name, target.Kind, description, revitRefused: false, refusedByFennoRa: false),
                    ReplacementRefusal.None => UnreadElementInapplicableIntent(name, target.Kind),
                    ReplacementRefusal.NotOwned => NotOwnedInapplicableIntent(name, target.Kind),
                    _ => RebuildWouldNotPreserveInapplicableIntent(name, target.Kind, result.PreservationCause),
                }, passGeneration, applied, ref guardStateChanged);
                break;
            case ReplaceRefusal.CreateDidNotLand:
                RecordUnfinishedReplacement(result.Creation, target, name, oldId, passGeneration, suspended,
                    designCreateNames, transientDefers, applied, ref guardStateChanged);
                break;
            case ReplaceRefusal.TypeNotRequested:
                RecordAttempt(name, target.Kind, oldId,
                    ApplyAttempt.Rejected(result.Refusal.ToString()),
                    passGeneration, applied, ref guardStateChanged,
                    StandInTypeRebuildInapplicableIntent(name, target.Kind, result.HostReason, result.StandInMissing), target);
                break;
            default:
                RecordAttempt(name, target.Kind, oldId,
                    ApplyAttempt.Rejected(result.Refusal.ToString()),
                    passGeneration, applied, ref guardStateChanged,
                    RefusedUpdateInapplicableIntent(name, target.Kind, result.HostReason, result.RevitRefused, false), target);
                break;
        }
    }

    /// <summary>
    /// Every veto is recorded as a NotOwned update outcome whatever the finding says; the finding
    /// travels in the last argument.
    /// </summary>
    private void VetoUpdate(string name, IElementCommand target, long oldId, InapplicableIntent finding,
        long passGeneration, List<AppliedElement> applied, ref bool guardStateChanged)
        => RecordAttempt(name, target.Kind, oldId,
            ApplyAttempt.FromUpdate(UpdateOutcome.NotOwned), passGeneration, applied, ref guardStateChanged, null, target, finding);

    // A member of a model group is not written on its own.
    private bool VetoModelGroupMemberWrite(string name, IElementCommand target, long oldId,
        long passGeneration, List<AppliedElement> applied, ref bool guardStateChanged)
    {
        // An element in no model group is not vetoed here, and the caller goes on to write it.
        var group = _creator.ModelGroupOf(oldId);
        if (group is null) return false;
        VetoUpdate(name, target, oldId, ModelGroupMemberInapplicableIntent(name, target.Kind, group, "update"),
            passGeneration, applied, ref guardStateChanged);
        return true;
    }

    // An element monitored from a linked model is not written.
    private bool VetoMonitoredElementWrite(string name, IElementCommand target, long oldId,
        long passGeneration, List<AppliedElement> applied, ref bool guardStateChanged)
    {
        // Returns false, allowing the write, when MonitoredElementRule does not block the
        // element's monitoring state.
        if (!MonitoredElementRule.Blocks(_creator.IsMonitoringLinkElement(oldId))) return false;
        VetoUpdate(name, target, oldId, MonitoredElementInapplicableIntent(name, target.Kind, "update"),
            passGeneration, applied, ref guardStateChanged);
        return true;
    }

    /// <summary>
    /// Rebinds a name to the element that replaced its old one. Bindings on the removed ids are
    /// dropped first, and only then is the new element bound. After that the lifecycle entry,
    /// held-out finding, absorbed findings, missing-family note and library row are cleared. The
    /// receipt records ApplyOp.Recreated with the old id and the given reason.
    /// </summary>
    private void BindReplacement(string name, long oldId, IElementCommand target, ReplacementResult result, List<AppliedElement> applied, string reason, KeptValues kept, HeldBack? heldBack = null)
    {
        UnbindCascade(result.RemovedIds, name, applied);          // the old element is gone — its bindings with it
        // The new element id and unique id come from the replacement's creation result.
        Bind(name, result.Creation.ElementId, target, result.Creation.UniqueId, false, heldBack);
        lock (_gate)
        {
            _lifecycle.Remove(name);
        }
        _inapplicableIntents?.ReportClean(name, HeldOutField);
        ClearAbsorbedFindings(name);
        ClearMissingFamilyIfAny(target);
        ClearLibraryRowOfPlaced(target);
        // Kept values are reported only when a set was passed.
        if (kept is not null) ReportKept(name, target.Kind, kept, ReverseReconcileReason.General);
        applied.Add(new AppliedElement(name, result.Creation.ElementId, target.Kind, ApplyOp.Recreated,
            oldId, CommandGeometry(target), false, reason));
    }

    // One document's ownership snapshot: whether an element id is bound in that document.
    public Func<long, bool> CreateOwnershipSnapshot(string documentKey)
    {
        // The snapshot is built under _gate, and its lookup lambda locks again on each call, so
        // Owns reads _applied as it stands when it is called.
        lock (_gate)
            return new BoundOwnershipSnapshot(documentKey, _applied,
                key => { lock (_gate) return _applied.GetValueOrDefault(key); },
                _creator.TryGetUniqueId).Owns;
    }

    // Bound ids of the active document, built once per pass.
    private bool IsDslBoundThisPass(long elementId)
    {
        lock (_gate)
        {
            // The set is built on the first call and reused while the field holds it. Because
            // DocumentMismatch needs both keys, a binding with either key missing counts as
            // belonging to the active document.
            _boundElementIdsThisPass ??= _applied.Values
                .Where(bound => !DocumentMismatch(bound.DocumentKey, _activeDocumentKey))
                .Select(bound => bound.ElementId)
                .ToHashSet();
            return _boundElementIdsThisPass.Contains(elementId);
        }
    }

    private void ApplyOneUpdate(
        string name, IElementCommand target, Wire.ModelSnapshot model, string? passDocumentKey, bool divergedWritesWait,
        long passGeneration, List<AppliedElement> applied, HashSet<string> suspended,
        IReadOnlySet<string> designCreateNames, List<IElementCommand> transientDefers,
        List<IElementCommand> updateDefers, ref bool guardStateChanged)
    {
        // A suspended name is skipped before any binding is read.
        if (suspended.Contains(name)) return;
        long elementId;
        IElementCommand targetCommand, lastWrittenCommand;
        string? boundDocumentKey;
        string? boundUniqueId;
        // The binding's values are copied under the lock so the creator calls below run without
        // holding _gate.
        lock (_gate)
        {
            if (!_applied.TryGetValue(name, out var bound)) return;     // the binding is gone
            elementId = bound.ElementId;
            targetCommand = bound.Command;
            lastWrittenCommand = bound.LastWritten;
            boundDocumentKey = bound.DocumentKey;
            boundUniqueId = bound.UniqueId;
        }
        // A mismatch needs both keys present and different. The name is always left unwritten
        // here, and it is settled as missing only when its document is no longer open.
        if (DocumentMismatch(boundDocumentKey, passDocumentKey))
        {
            // A binding in another document is only settled here once that document is closed.
            if (BindingDocumentClosed(boundDocumentKey))
                HandleStaleBinding(name, elementId, target, UpdateOutcome.ElementMissing,
                    boundDocumentKey, passDocumentKey, applied);
            return;
        }
        // The binding is document-confirmed and its element no longer carries the bound unique id.
        if (ProvablyStale(elementId, boundUniqueId, boundDocumentKey, passDocumentKey))
        {
            HandleStaleBinding(name, elementId, target, UpdateOutcome.ElementMissing,
                boundDocumentKey, passDocumentKey, applied);
            return;
        }
        // A binding that holds an accepted pending-deletion command is distrusted instead of
        // written.
        if (targetCommand is AcceptedPendingDeletionCommand)
        {
            DistrustBinding(name, false, DivergenceOrigin.PendingDeleteReintroduced);
            return;
        }
        // The update context comes from the last written command, not the new target.
        var context = UpdateContext.FromDesign(lastWrittenCommand);
        // For an unknown baseline, DivergedAttemptMayWrite may refuse the write or adjust the
        // context it is passed by reference.
        if (targetCommand is UnknownBaselineCommand && !DivergedAttemptMayWrite(name, divergedWritesWait, ref context)) return;
        if (HoldBehindAHeldRoot(name, target, lastWrittenCommand, elementId, model, passGeneration, suspended, applied, ref guardStateChanged)) return;
        // Legacy framing is centred only on elements that the monitoring rule does not block.
        if (!MonitoredElementRule.Blocks(_creator.IsMonitoringLinkElement(elementId)))
            _creator.CenterLegacyFraming(elementId, target, context);
        var read = _creator.ReadLive(elementId, target, context);
        // A covered read is settled by ApplyCoveredUpdate, and the direct Update below is skipped.
        if (read.IsCovered)
        {
            ApplyCoveredUpdate(
                name, target, read, context, elementId, boundUniqueId, boundDocumentKey, passDocumentKey,
                model, passGeneration, applied, suspended, designCreateNames, transientDefers, updateDefers,
                ref guardStateChanged);
            return;
        }
        // A monitored element is vetoed before any write. VetoMonitoredElementWrite re-checks the
        // rule itself.
        if (MonitoredElementRule.Blocks(_creator.IsMonitoringLinkElement(elementId))) { VetoMonitoredElementWrite(name, target, elementId, passGeneration, applied, ref guardStateChanged); return; }
        if (VetoModelGroupMemberWrite(name, target, elementId, passGeneration, applied, ref guardStateChanged)) return;
        UpdateBegins?.Invoke(elementId);
        // Listeners are told the element id before the write is attempted.
        var outcome = _creator.Update(elementId, target, context);
        if (outcome.Outcome == UpdateOutcome.Pinned)
        { WaitOrRefuseForPin(name, target, elementId, passGeneration, updateDefers, applied, ref guardStateChanged); return; }
        if (outcome.Outcome == UpdateOutcome.Deferred)
        {
            DeferUpdate(target, name, elementId, passGeneration, suspended, designCreateNames, updateDefers, applied, ref guardStateChanged);
            return;
        }
        // A missing element or a wrong element type means the binding no longer points at its
        // element.
        if (outcome.Outcome is UpdateOutcome.ElementMissing or UpdateOutcome.WrongElementType)
        {
            HandleStaleBinding(name, elementId, target, outcome.Outcome,
                boundDocumentKey, passDocumentKey, applied);
            return;
        }
        // The name is held for a later pass.
        if (outcome.Outcome == UpdateOutcome.AwaitsBoundary)
        {
            AwaitBoundary(name, target, elementId, passGeneration, applied, true, ref guardStateChanged);
            return;
        }
        // A failed write is recorded with the host's refusal details and announced through
        // WriteDidNotLand, with a flag set for walls.
        if (outcome.Outcome == UpdateOutcome.Failed)
        {
            RecordAttempt(name, target.Kind, elementId,
                ApplyAttempt.FromUpdate(outcome.Outcome),
                passGeneration, applied, ref guardStateChanged,
                RefusedUpdateInapplicableIntent(name, target.Kind, outcome.HostReason, outcome.RevitRefused, outcome.RefusedByFennoRa), target);
            WriteDidNotLand?.Invoke(new UnlandedWrite(elementId, null, target is CreateWallCommand));
        }
        else if (outcome.Outcome == UpdateOutcome.NotOwned)
        {
            RecordAttempt(name, target.Kind, elementId,
                ApplyAttempt.FromUpdate(outcome.Outcome),
                passGeneration, applied, ref guardStateChanged,
                null, target, target is CreateGridCommand ? GridHumanOwnedInapplicableIntent(name) : null);
        }
        else if (outcome.Outcome is UpdateOutcome.Updated or UpdateOutcome.Unchanged)
        {
            // Held fields are stored with the binding. A reverse reconcile is requested only when
            // some held field has a readable counterpart for this kind.
            BindUpdated(name, elementId, target, boundUniqueId, UpdatedOrUnchanged(outcome.Outcome), applied, LastWriteRecord.HeldBackOf(target, lastWrittenCommand, outcome.Held));
            if (outcome.Held != HeldFields.None && HeldReadFields.Of(target.Kind, outcome.Held).Count > 0)
                RequestReverseReconcile?.Invoke(ReverseReconcileReason.HandledHeldFields);
        }
        else ReplaceForUpdate(name, elementId, target, context, model, passGeneration, suspended, designCreateNames, transientDefers, updateDefers, applied, ref guardStateChanged, fields: NativeUpdateFields.Authorized(context, target)?.Where(field => (LastWriteRecord.HeldFieldOf(field) & outcome.Held) == 0).ToArray());
    }

    /// <summary>
    /// Keeps the same element id, so the receipt carries a default old id and reason, unlike
    /// BindReplacement.
    /// </summary>
    private void BindUpdated(string name, long oldId, IElementCommand target, string? boundUniqueId, ApplyOp op, List<AppliedElement> applied, HeldBack? heldBack = null)
    {
        Bind(name, oldId, target, boundUniqueId, false, heldBack);
        applied.Add(new AppliedElement(name, oldId, target.Kind, op, default, CommandGeometry(target), false, default));
        lock (_gate) { _lifecycle.Remove(name); }
        _inapplicableIntents?.ReportClean(name, HeldOutField);
    }

    private static ApplyOp UpdatedOrUnchanged(UpdateOutcome outcome)
        => outcome == UpdateOutcome.Updated ? ApplyOp.Updated : ApplyOp.Unchanged;

    /// <summary>
    /// Settles a covered read. Without a live value it vetoes or hands the not-read outcome to the
    /// in-place handler. With one, it reports evidence, decides a plan and vetoes the whole write
    /// if kept values could not be held. Otherwise it binds unchanged, writes in place or rebuilds.
    /// </summary>
    private void ApplyCoveredUpdate(
        string name, IElementCommand target, LiveReadResult read, UpdateContext context, long oldId,
        string? boundUniqueId, string? boundDocumentKey, string? passDocumentKey, Wire.ModelSnapshot model, long passGeneration,
        List<AppliedElement> applied, HashSet<string> suspended, IReadOnlySet<string> designCreateNames,
        List<IElementCommand> transientDefers, List<IElementCommand> updateDefers, ref bool guardStateChanged)
    {
        var live = read.Live;
        if (live is null)
        {
            switch (read.NotRead)
            {
                // A null or Failed not-read outcome becomes a veto, using the read's own refusal
                // when it has one.
                case null or UpdateOutcome.Failed:
                    VetoUpdate(name, target, oldId,
                        read.Refusal ?? UnreadElementInapplicableIntent(name, target.Kind),
                        passGeneration, applied, ref guardStateChanged);
                    break;
                default:
                    // Any other not-read outcome goes through the in-place handler with no kept
                    // values.
                    HandleInPlaceWriteOutcome(name, oldId, target,
                        read.NotRead.Value, KeptValues.None, boundUniqueId, boundDocumentKey, passDocumentKey,
                        passGeneration, applied, suspended, designCreateNames, updateDefers, ref guardStateChanged);
                    break;
            }
            return;
        }
        ReportUnjudgedEvidence(name, target, live);
        var plan = ElementUpdatePlan.Decide(target, context, live);
        var holdable = LastWriteRecord.HoldableBy(target.Kind);
        var carry = UnreadCarrySource(target, context);
        // && binds tighter than ||. The whole write is vetoed when unreadable kept fields have no
        // carry source, or when any kept or unreadable field has no holdable flag for this kind. A
        // single field outside holdable is enough.
        if (plan.Kept.Unreadable.Count > 0 && carry is null
            || plan.Kept.Fields.Concat(plan.Kept.Unreadable).Any(field => (LastWriteRecord.HeldFieldOf(field) & holdable) == 0))
        {
            VetoUpdate(name, target, oldId, HeldWholeInapplicableIntent(name, target.Kind),
                passGeneration, applied, ref guardStateChanged);
            ReportKept(name, target.Kind, plan.Kept, ReverseReconcileReason.KeptByAVeto);
            return;
        }
        // The cases are tried in order. The monitored and model-group vetoes run before the pin,
        // door and write cases, so a vetoed element is never written.
        switch (plan)
        {
            case AlreadyCurrent current:
                BindUpdated(name, oldId, target, boundUniqueId, ApplyOp.Unchanged, applied,
                    KeptHeldBack(name, target, context, current.Kept, live, HeldFields.None));
                ReportKept(name, target.Kind, current.Kept, ReverseReconcileReason.HandledHeldFields);
                break;
            // These when clauses have side effects. The monitored veto is tried first, and the
            // group veto runs only if it did not apply.
            case UpdateInPlace or Recreate
                when VetoMonitoredElementWrite(name, target, oldId, passGeneration, applied, ref guardStateChanged)
                     || VetoModelGroupMemberWrite(name, target, oldId, passGeneration, applied, ref guardStateChanged):
                break;
            // A pin blocks only when PinRule says the planned fields need it.
            case UpdateInPlace inPlace
                when live.Pinned && PinRule.Blocks(target, inPlace.Fields):
                WaitOrRefuseForPin(name, target, oldId, passGeneration, updateDefers, applied, ref guardStateChanged);
                break;
            // Only type changes are checked for a held door. When HoldDoorForItsOperation takes
            // the element, the write is skipped.
            case UpdateInPlace inPlace when inPlace.Fields.Contains(ElementField.Type)
                && HoldDoorForItsOperation(name, oldId, target, passGeneration, applied, ref guardStateChanged):
                break;
            case UpdateInPlace inPlace:
                var result = _creator.WriteInPlace(oldId, target, context, inPlace);
                // The last argument tells the handler whether the written fields included the
                // element type.
                HandleInPlaceWriteOutcome(name, oldId, target, result, inPlace.Kept,
                    boundUniqueId, boundDocumentKey, passDocumentKey, passGeneration,
                    applied, suspended, designCreateNames, updateDefers, ref guardStateChanged,
                    KeptHeldBack(name, target, context, inPlace.Kept, live, result.Held),
                    inPlace.Fields.Contains(ElementField.Type));
                break;
            // When no rebuilt command can keep the kept values, the rebuild is refused instead of
            // overwriting them.
            case Recreate recreate when
                ElementUpdatePlan.RebuiltKeeping(target, recreate.Kept, live) is null:
                RefuseRebuildOverAPersonsValue(name, target, oldId, recreate.Kept,
                    passGeneration, applied, ref guardStateChanged);
                break;
            case Recreate recreate:
                // The rebuild carries the command that keeps the kept values and their held-back
                // record, with the plan's reason rendered as a field name.
                ReplaceForUpdate(
                    name, oldId, target, context, model, passGeneration, suspended, designCreateNames,
                    transientDefers, updateDefers, applied, ref guardStateChanged,
                    rebuildReason: ElementUpdatePlan.FieldName(recreate.Reason, target.Kind),
                    kept: recreate.Kept,
                    fields: recreate.Fields,
                    rebuild: new RebuildCarrying(
                        ElementUpdatePlan.RebuiltKeeping(target, recreate.Kept, live),
                        KeptHeldBack(name, target, context, recreate.Kept, live, HeldFields.None)));
                break;
        }
    }

    // The binding's document is confirmed and its element carries no unique id, or a different one.
    private bool ProvablyStale(long elementId, string? boundUniqueId, string? boundDocumentKey, string? passDocumentKey)
        => boundUniqueId is not null && DocumentConfirmed(boundDocumentKey, passDocumentKey)
           && (_creator.TryGetUniqueId(elementId) is not { } currentUniqueId
               || !string.Equals(currentUniqueId, boundUniqueId, StringComparison.Ordinal));

    // BOTH keys present and EQUAL — either key absent is no comparison at all.
    private static bool DocumentConfirmed(string? boundDocumentKey, string? passDocumentKey)
        => boundDocumentKey is not null && passDocumentKey is not null
           && string.Equals(boundDocumentKey, passDocumentKey, StringComparison.Ordinal);

    // "Another document" needs KEYS IN CONTRADICTION, not absence of a match.
    private static bool DocumentMismatch(string? boundDocumentKey, string? passDocumentKey)
        => boundDocumentKey is not null && passDocumentKey is not null
           && !string.Equals(boundDocumentKey, passDocumentKey, StringComparison.Ordinal);

    /// <summary>The bound document is no longer among the known open documents.</summary>
    private bool BindingDocumentClosed(string? boundDocumentKey)
    {
        // A binding with no document key is never treated as closed.
        if (boundDocumentKey is null) return false;
        // While the open-document set is unknown (null), no document counts as closed.
        lock (_gate)
            return _openDocumentKeys is not null && !_openDocumentKeys.Contains(boundDocumentKey);
    }
}
