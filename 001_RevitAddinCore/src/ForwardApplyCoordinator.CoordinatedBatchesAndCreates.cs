using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The forward apply pass and the state that names what that pass touched.
/// </summary>
public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    private bool ApplyCoordinatedWallBatch(
        BatchBudget budget,
        WalkKey key,
        ModelSnapshot model,
        System.Collections.Generic.Dictionary<string, BoundElement> bound,
        System.Collections.Generic.IReadOnlyList<IElementCommand> creates,
        System.Collections.Generic.HashSet<string> boundNames,
        long generation,
        string documentKey,
        bool divergedWritesWait,
        System.Collections.Generic.List<AppliedElement> applied,
        System.Collections.Generic.HashSet<string> suspended,
        System.Collections.Generic.IReadOnlySet<string> designNames,
        System.Collections.Generic.HashSet<string> created,
        System.Collections.Generic.List<IElementCommand> defers,
        System.Collections.Generic.List<IElementCommand> updateDefers,
        System.Func<string, bool> isLeaving,
        System.Threading.CancellationToken token,
        PassDeadline deadline,
        out System.Collections.Generic.IReadOnlySet<string> createsReached,
        out bool settled,
        ref bool changed)
    {
        // Without a budget nothing is planned.
        createsReached = null;
        settled = false;
        // With no budget or no component, the method answers false and createsReached stays null.
        if (budget == null) return false;
        var plan = CoordinatedPlanFor(key, model, bound, creates, boundNames);
        var component = NextCoordinatedComponent(plan, suspended);
        if (component == null) { return false; }
        // Names compare ordinally, matching the other name sets here.
        var reachedCreates = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        createsReached = reachedCreates;
        while (true)
        {
            // Where this component's receipts begin in applied.
            var batchOpens = applied.Count;
            // A component with no create, no delete and no suspended member may move
            // as one rigid translation.
            if (component.Creates.Count == 0 && component.Deletes.Count == 0
                && !component.Names.Any(suspended.Contains))
            {
                // Rigid translation is only attempted. The per-member writes below still run, each
                // skipped once its change has landed.
                TryApplyRigidTranslation(component.Prior, component.Updates, applied);
            }
            // A wall's joins edit before any create rides the component's one batch.
            foreach (var (name, update) in component.Updates.Where(
                         update => WallJoinReach.Of(update.Command) != null))
            {
                // Each budget check may return mid-batch. The receipts already added stay in
                // applied, and createsReached holds only the creates met so far.
                if (!budget.MayRepair(this, token)) return true;
                lock (_gate)
                {
                    // A member whose change already landed is skipped so the update is not written
                    // twice.
                    if (CoordinatedChangeLandedLocked(name, plan.Targets))
                        continue;
                }
                ApplyOneUpdate(
                    name,
                    update,
                    model,
                    documentKey,
                    divergedWritesWait,
                    generation,
                    applied,
                    suspended,
                    designNames,
                    defers,
                    updateDefers,
                    ref changed);
            }
            foreach (var create in component.Creates)
            {
                if (!budget.MayRepair(this, token)) return true;
                lock (_gate)
                {
                    // A create already recorded in _applied is skipped before it is marked
                    // reached, so it does not appear in createsReached.
                    if (_applied.ContainsKey(create.SourceName)) continue;
                }
                // Marked before the create: a refused attempt was reached as much as an applied one.
                reachedCreates.Add(create.SourceName);
                ApplyOneCreate(
                    create,
                    model,
                    generation,
                    applied,
                    suspended,
                    designNames,
                    created,
                    defers,
                    isLeaving,
                    ref changed);
            }
            // Every remaining update, those without a join reach.
            foreach (var (name, update) in component.Updates.Where(
                         update => WallJoinReach.Of(update.Command) == null))
            {
                if (!budget.MayRepair(this, token)) return true;
                lock (_gate)
                {
                    if (CoordinatedChangeLandedLocked(name, plan.Targets))
                        continue;
                }
                ApplyOneUpdate(
                    name,
                    update,
                    model,
                    documentKey,
                    divergedWritesWait,
                    generation,
                    applied,
                    suspended,
                    designNames,
                    defers,
                    updateDefers,
                    ref changed);
            }
            // Undrawn members' hole deletes ride the same batch.
            var holeDefers = new System.Collections.Generic.List<IElementCommand>();
            // Hole deletes defer into their own list, which is handed only to
            // SettleCoordinatedDefer.
            foreach (var name in component.Deletes)
            {
                if (!budget.MayRepair(this, token)) return true;
                // Suspended deletes are left for SettleCoordinatedDefer below.
                if (suspended.Contains(name)) continue;
                ApplyOneDelete(
                    name,
                    documentKey,
                    generation,
                    applied,
                    ref changed,
                    holeDefers);
            }
            bool createsGated;
            lock (_gate)
            {
                // When any member of the component now has an _applied entry, the creates for this
                // pass run again, filtered to the component's own names.
                createsGated = component.Names.Any(_applied.ContainsKey);
            }
            if (createsGated)
            {
                ApplyCreatesThisPassUnbound(
                    key,
                    model,
                    generation,
                    boundNames,
                    applied,
                    designNames,
                    created,
                    defers,
                    isLeaving,
                    name => component.Names.Contains(name),
                    ref changed);
            }
            // Cancelled mid-loop: no later readback uses the partial batch.
            if (!budget.MayRepair(this, token)) return true;
            var targets = plan.Targets;
            System.Collections.Generic.List<string> unlanded;
            System.Collections.Generic.List<string> heldUnlanded;
            lock (_gate)
            {
                // Ordinal ordering keeps the unlanded list, and every hold derived from it, the
                // same from pass to pass.
                unlanded = component.Names.Where(name => CoordinatedComponentWaitsOnLocked(
                    component,
                    name,
                    targets)).OrderBy(name => name, System.StringComparer.Ordinal).ToList();
                // Members already held behind a root go to WaitingWith apart from the seeds, so
                // they are never seeded a second time.
                heldUnlanded = unlanded.Where(_heldBehindRoot.ContainsKey).ToList();
            }
            var ties = plan.Ties;
            var waitingNames = new System.Collections.Generic.List<string>();
            waitingNames.AddRange(unlanded.Except(heldUnlanded));
            var waiting = ties.WaitingWith(
                waitingNames,
                heldUnlanded);
            // This branch is taken only when every unlanded member and every member waiting with
            // them is suspended. Any live waiter falls through to hold and settle.
            if (unlanded.All(suspended.Contains)
                && waiting.All(member => suspended.Contains(member.Name)))
            {
                // Only suspended members remain: move on to the next component
                // while the budget lasts.
                _coordinatedComponentCursor++;
                // The cursor has already advanced, so an exhausted budget resumes at the next
                // component. It returns with settled still false.
                if (budget.Exhausted(this, token, deadline, changed, applied, null)) return true;
                var next = NextCoordinatedComponent(plan, suspended);
                // This is the only place settled becomes true: every component was walked with
                // nothing but suspended members left.
                if (next == null) { settled = true; return true; }
                component = next;
                // The loop re-enters only through this branch. Every other path returns after a
                // single component.
                continue; // press the batch again; this one is committed
            }
            foreach (var name in unlanded)
            {
                // Only suspended unlanded members have their defers settled. The others are held
                // in the step below.
                if (suspended.Contains(name))
                    SettleCoordinatedDefer(
                        name,
                        defers,
                        updateDefers,
                        holeDefers,
                        generation,
                        applied,
                        ref changed);
            }
            // Any receipt of this component short of a created or updated one means
            // the change did not land in full.
            var taskOwedRetry = applied.Skip(batchOpens).Any(e => e.Op < ApplyOp.Created);
            HoldWhatWaitsWithTheUnlanded(
                unlanded,
                waiting,
                targets,
                bound,
                generation,
                applied,
                suspended,
                ref changed);
            // The gap note is only ever set here, never cleared.
            if (taskOwedRetry)
                _coordinatedBatchGap = "A coordinated wall change did not land in full; its native batch must roll back.";
            return true;
        }
    }
    /// <summary>
    /// Whether a component member is owed new bytes and has not landed them. An unlanded
    /// hosted member that the component does not stand on, and that is no slab opening
    /// under a covering roof, waits only while its host has not landed, provided it is new
    /// to the component or an opening.
    /// </summary>
    private bool CoordinatedComponentWaitsOnLocked(
        CoordinatedComponent component,
        string name,
        System.Collections.Generic.IReadOnlyDictionary<string, IElementCommand> targets)
    {
        if (CoordinatedChangeLandedLocked(name, targets)) return false;
        IElementCommand command = targets.GetValueOrDefault(name);
        // A hosted member waits on its host alone when four things hold: the component does not
        // stand on it, it is no slab opening under a covering roof, and it is either new to the
        // component or an opening. Every other unlanded member waits unconditionally.
        if (command is { HostSourceName: { } host }
            && !component.StoodOn.Contains(name)
            && command is not CreateSlabOpeningCommand { CoveringRoofSourceName: not null }
            && (!component.Prior.ContainsKey(name)
                || command is CreateOpeningCommand or CreateSlabOpeningCommand))
            return !CoordinatedChangeLandedLocked(host, targets);
        return true;
    }
    private bool CoordinatedChangeLandedLocked(
        string name,
        System.Collections.Generic.IReadOnlyDictionary<string, IElementCommand> targets)
    {
        // A name the design no longer targets counts as landed only once it has no _applied entry,
        // which is how a delete reads as landed.
        if (!targets.TryGetValue(name, out var command)) return !_applied.ContainsKey(name);
        // A targeted member lands when its recorded command equals the target and one of three
        // things is true: it carries no hold, its hold keeps no geometry, or the hold's last write
        // already equals the target.
        if (_applied.TryGetValue(name, out var entry) && Equals(entry.Command, command)
            && (entry.HeldBack is not { } held
                || !DesignChangeDependents.KeepsGeometry(held.Fields)
                || Equals(entry.LastWritten, command)))
        {
            // A geometry-keeping hold is a pin over the member's planned join; an
            // UNCHANGED join already reads the design end.
            return !DesignChangeDependents.RootChanged(entry.LastWritten, command)
                || WallJoinReach.Of(command) == null;
        }
        return false;
    }
    /// <summary>
    /// Holds each waiting member behind the unlanded root it was reached from, one
    /// HeldRoot per root, and vetoes the update of a root kept in place.
    /// </summary>
    private void HoldWhatWaitsWithTheUnlanded(
        System.Collections.Generic.IReadOnlyList<string> unlanded,
        System.Collections.Generic.IReadOnlyList<CoordinatedTies.Reached> waiting,
        System.Collections.Generic.IReadOnlyDictionary<string, IElementCommand> targets,
        System.Collections.Generic.Dictionary<string, BoundElement> prior,
        long generation,
        System.Collections.Generic.List<AppliedElement> applied,
        System.Collections.Generic.HashSet<string> suspended,
        ref bool changed)
    {
        var reachedByRoot = waiting.ToLookup(member => member.Seed, System.StringComparer.Ordinal);
        var reached = waiting.Select(member => member.Name).ToHashSet();
        // An unlanded name that another root reached is held under that root and is not made a
        // root itself.
        foreach (var from in unlanded.Where(name => !reached.Contains(name)))
        {
            HeldRoot root;
            lock (_gate)
            {
                var unlandedCommand = CommandOf(from, targets, prior);
                // An existing HeldRoot for this name wins over a new one. A new one starts with no
                // native relation, and a null hold cause falls to the enum default.
                root = _heldBehindRoot.GetValueOrDefault(from,
                    new HeldRoot(
                        from,
                        unlandedCommand.Kind,
                        NativeRelation.None,
                        HoldCauseLocked(
                            from,
                            _applied.GetValueOrDefault(from),
                            suspended,
                            unlandedCommand).GetValueOrDefault(),
                        null));
            }
            foreach (var member in reachedByRoot[from].Where(member => member.Name != root.Name))
            {
                // Via is recorded only when the member was reached through another member rather
                // than from the root directly.
                var via = member.From != root.Name
                    ? new HeldVia(member.From, CommandOf(member.From, targets, prior).Kind)
                    : default(HeldVia?);
                // A member with no prior binding is held with element id 0.
                HoldBehindRoot(
                    member.Name,
                    CommandOf(member.Name, targets, prior),
                    prior.GetValueOrDefault(member.Name)?.ElementId ?? 0,
                    root with { How = member.How, Via = via },
                    generation,
                    applied,
                    ref changed);
            }
            if (root is { Cause: RootHoldCause.KeptInPlace })
            {
                // A kept-in-place root must be in both targets and prior; otherwise the indexers
                // throw KeyNotFoundException.
                var pinned = targets[root.Name];
                VetoUpdate(
                    root.Name,
                    pinned,
                    prior[root.Name].ElementId,
                    HeldWholeInapplicableIntent(root.Name, pinned.Kind),
                    generation,
                    applied,
                    ref changed);
            }
        }
    }
    /// <summary>
    /// The design's target command wins over the bound one. A name in neither throws.
    /// </summary>
    private static IElementCommand CommandOf(
        string name,
        System.Collections.Generic.IReadOnlyDictionary<string, IElementCommand> targets,
        System.Collections.Generic.Dictionary<string, BoundElement> prior)
        => targets.GetValueOrDefault(name) ?? prior[name].Command;
    /// <summary>
    /// The held-back record of a write that kept fields: the kept and unreadable fields the
    /// kind's last-write record can hold, plus what the write left unwritten, carried on the
    /// last write that stands.
    /// </summary>
    private HeldBack KeptHeldBack(
        string name,
        IElementCommand target,
        UpdateContext context,
        KeptValues kept,
        ElementLive live,
        HeldFields writeHeld = HeldFields.None)
    {
        var holdable = LastWriteRecord.HoldableBy(target.Kind);
        var keptFields = kept.Fields.Concat(kept.Unreadable).ToList();
        var notHoldable = keptFields
            .Where(field => (LastWriteRecord.HeldFieldOf(field) & holdable) == 0)
            .ToList();
        if (notHoldable.Count > 0)
        {
            _log?.Invoke(
                $"[apply] ERROR the last-write record of {target.Kind} '{name}' cannot carry the kept {string.Join(", ", notHoldable.Select(field => ElementUpdatePlan.FieldName(field)))}; recorded as the design's");
        }
        // Fields the kind's record cannot hold are masked off here and logged above. For example,
        // with holdable A|B and kept A and C, held becomes unwritten|writeHeld|A, and C is
        // recorded as the design's.
        var held = keptFields.Aggregate(
            LastWriteRecord.UnwrittenBy(target, live) | writeHeld,
            (fields, field) => fields | LastWriteRecord.HeldFieldOf(field)) & holdable;
        // The unreadable set is built from the kept unreadable fields only, not from what the
        // write left unwritten.
        var unreadable = kept.Unreadable.Aggregate(
            HeldFields.None,
            (fields, field) => fields | LastWriteRecord.HeldFieldOf(field));
        // When no same-type source carries, the context's LastWritten is used whatever its type.
        var carried = UnreadCarrySource(target, context) ?? context.LastWritten;
        return LastWriteRecord.HeldBackOf(
            target,
            LastWriteRecord.OnRecordAfter(target, carried, live),
            held,
            unreadable);
    }
    private static IElementCommand UnreadCarrySource(
        IElementCommand target,
        UpdateContext context)
    {
        // Only an exact runtime-type match carries; a derived or base command type does not.
        if (context.LastWritten?.GetType() == target.GetType())
            return context.LastWritten;
        // Otherwise only an unobserved baseline of the exact type carries, and only
        // while Revit shows the last write.
        return context.RevitShowsLastWrite
            && context.UnobservedBaseline?.GetType() == target.GetType()
                ? context.UnobservedBaseline
                : null;
    }
    /// <summary>
    /// Files the outcome of an in-place write against a bound element: an applied write binds
    /// and reports what it kept, a deferred one defers, a stale binding is handed on, and
    /// anything else is recorded as a refused attempt.
    /// </summary>
    private void HandleInPlaceWriteOutcome(
        string name,
        long oldId,
        IElementCommand target,
        UpdateResult result,
        KeptValues kept,
        string boundUniqueId,
        string boundDocumentKey,
        string passDocumentKey,
        long passGeneration,
        System.Collections.Generic.List<AppliedElement> applied,
        System.Collections.Generic.HashSet<string> suspended,
        System.Collections.Generic.IReadOnlySet<string> designCreateNames,
        System.Collections.Generic.List<IElementCommand> updateDefers,
        ref bool guardStateChanged,
        HeldBack heldBack = null,
        bool retyped = false)
    {
        var outcome = result.Outcome;
        switch (outcome)
        {
            case UpdateOutcome.Applied:
                BindUpdated(name, oldId, target, boundUniqueId, ApplyOp.Updated, applied, heldBack);
                ReportKept(name, target.Kind, kept, ReverseReconcileReason.HandledHeldFields);
                // The library row is cleared only after an applied retype.
                if (retyped)
                    ClearLibraryRowOfPlaced(target);
                return;
            case UpdateOutcome.Deferred:
                DeferUpdate(
                    target,
                    name,
                    oldId,
                    passGeneration,
                    suspended,
                    designCreateNames,
                    updateDefers,
                    applied,
                    ref guardStateChanged);
                return;
            // Both stale-binding outcomes are handed on together; no attempt is recorded here.
            case UpdateOutcome.ElementMissing:
            case UpdateOutcome.WrongElementType:
                HandleStaleBinding(name, oldId, target, outcome, boundDocumentKey, passDocumentKey, applied);
                return;
            case UpdateOutcome.Failed:
                break;
            // An outcome an in-place write never answers is logged, then recorded as a failed
            // write.
            default:
                _log?.Invoke(
                    $"[apply] ERROR contract violation: the in-place write of {target.Kind} '{name}' answered {outcome}, "
                    + "which an in-place write never answers; refused as a failed write");
                break;
        }
        var attempt = result.StandIn == null
            ? ApplyAttempt.FromUpdate(UpdateOutcome.Failed)
            : ApplyAttempt.Rejected(ReplaceRefusal.TypeNotRequested.ToString());
        var finding = result.StandIn is { } standIn
            ? StandInTypeRebuildInapplicableIntent(name, target.Kind, standIn, result.StandInMissing)
            : RefusedUpdateInapplicableIntent(
                name,
                target.Kind,
                result.HostReason,
                result.RevitRefused,
                result.RefusedByFennoRa);
        RecordAttempt(
            name,
            target.Kind,
            oldId,
            attempt,
            passGeneration,
            applied,
            ref guardStateChanged,
            finding,
            target,
            null);
    }
    /// <summary>
    /// Vetoes a rebuild that would overwrite values a person set (or that cannot be read),
    /// reports the level divergences, and asks for a reverse reconcile when values were kept.
    /// </summary>
    private void RefuseRebuildOverAPersonsValue(
        string name,
        IElementCommand target,
        long oldId,
        KeptValues kept,
        long passGeneration,
        System.Collections.Generic.List<AppliedElement> applied,
        ref bool guardStateChanged)
    {
        VetoUpdate(
            name,
            target,
            oldId,
            kept.Fields.Count == 0
                ? RebuildOverUnreadValueInapplicableIntent(
                    name,
                    target.Kind,
                    FieldNames(target.Kind, kept.Unreadable))
                : RebuildWouldRevertInapplicableIntent(
                    name,
                    target.Kind,
                    FieldNames(target.Kind, kept.Fields.Concat(kept.Unreadable))),
            passGeneration,
            applied,
            ref guardStateChanged);
        ReportLevelDivergence(name, kept);
        // Reverse reconcile is asked for only when a readable value was kept. Unreadable fields
        // alone do not ask.
        if (kept.Fields.Count > 0)
            RequestReverseReconcile?.Invoke(ReverseReconcileReason.KeptByAVeto);
    }
    private void ReportKept(
        string name,
        string kind,
        KeptValues kept,
        ReverseReconcileReason reconcileReason)
    {
        // With no kept finding, the kept field's earlier finding is cleared.
        var finding = KeptInapplicableIntent(name, kind, kept);
        if (finding != null)
            _inapplicableIntents?.Report(finding);
        else
            _inapplicableIntents?.ReportClean(name, KeptField);
        ReportLevelDivergence(name, kept);
        if (kept.Fields.Count > 0)
            RequestReverseReconcile?.Invoke(reconcileReason);
    }
    /// <summary>
    /// Reports each level divergence and clears the finding of every level field that no
    /// longer diverges.
    /// </summary>
    private void ReportLevelDivergence(string name, KeptValues kept)
    {
        foreach (var divergence in kept.LevelDivergences)
            _inapplicableIntents?.Report(divergence);
        // Every level field without a current divergence is reported clean, so stale divergences
        // clear.
        foreach (var field in KeptValues.LevelFields
                     .Select(levelField => ElementUpdatePlan.FieldName(levelField))
                     .Where(field => kept.LevelDivergences.All(level => level.Field != field)))
        {
            _inapplicableIntents?.ReportClean(name, field);
        }
    }
    private static System.Collections.Generic.List<string> FieldNames(
        string kind,
        System.Collections.Generic.IEnumerable<ElementField> fields)
        => fields.Select(field => ElementUpdatePlan.FieldName(field, kind)).ToList();
    /// <summary>
    /// Whether a diverged element's write may go ahead: only when diverged writes do not wait
    /// and Revit shows the last write. The context then carries that verdict and the last write
    /// before a person's change as its unobserved baseline.
    /// </summary>
    private bool DivergedAttemptMayWrite(
        string name,
        bool divergedWritesWait,
        ref UpdateContext context)
    {
        IElementCommand baseline;
        lock (_gate)
        {
            // A write goes ahead only when diverged writes do not wait and Revit shows the last
            // write.
            if (divergedWritesWait
                || _divergedVerdicts.GetValueOrDefault(name) != LastWriteVerdict.RevitShowsLastWrite)
                return false;
            // The baseline is present only when the recorded command is an UnknownBaselineCommand;
            // otherwise it is null.
            baseline = (_applied.GetValueOrDefault(name)?.Command as UnknownBaselineCommand)
                ?.LastWriteBeforeAPersonsPost;
        }
        // The context is changed only on the true path. A refusal leaves the caller's context as
        // it was.
        context = context with { RevitShowsLastWrite = true, UnobservedBaseline = baseline };
        return true;
    }
    /// <summary>
    /// Settled means three things: no gated creates, nothing created this pass, and no deletes
    /// still effective for the pass.
    /// </summary>
    private bool CreatesAndDeletesSettled(
        bool createsGated,
        System.Collections.Generic.HashSet<string> createdThisPass,
        WalkKey key,
        ModelSnapshot model,
        System.Collections.Generic.HashSet<string> boundNames)
        => !createsGated && createdThisPass.Count == 0
            && EffectiveDeletesForPass(key, model, boundNames).Count == 0;
    /// <summary>
    /// Creates one element from an incoming Create command. A native element already
    /// waiting to be re-adopted under the design's name is bound instead of created;
    /// a suspended or held create is left alone; otherwise the creator runs and its
    /// result is consumed.
    /// </summary>
    private void ApplyOneCreate(
        IElementCommand command,
        ModelSnapshot model,
        long passGeneration,
        System.Collections.Generic.List<AppliedElement> applied,
        System.Collections.Generic.HashSet<string> suspended,
        System.Collections.Generic.IReadOnlySet<string> designCreateNames,
        System.Collections.Generic.HashSet<string> createdThisPass,
        System.Collections.Generic.List<IElementCommand> transientDefers,
        System.Func<string, bool> isLeaving,
        ref bool guardStateChanged)
    {
        // Re-adopt a native element that a find-or-adopt race left waiting for this name.
        bool adopted;
        (long ElementId, string ObservedUniqueId) adoptTarget;
        lock (_gate)
        {
            adopted = _reverseAdopt.TryGetValue(
                command.SourceName,
                out adoptTarget);
        }

        if (adopted)
        {
            Bind(command.SourceName, adoptTarget.ElementId, command, adoptTarget.ObservedUniqueId, true, null, null, null);
            lock (_gate)
            {
                // The adopt entry is removed only after the bind, so the name cannot be adopted
                // twice.
                _reverseAdopt.Remove(command.SourceName);
                // The observation stands; the deferral's standing wait settles.
                _lifecycle.Remove(command.SourceName);
            }
            _inapplicableIntents?.ReportClean(command.SourceName, HeldOutField);
            ForgetHeldDoor(command.SourceName);
            ClearAbsorbedFindings(command.SourceName);
            // An adoption is receipted as Created, so it counts as landed in the batch shortfall
            // check.
            applied.Add(new AppliedElement(
                command.SourceName,
                adoptTarget.ElementId,
                command.Kind,
                ApplyOp.Created,
                null,
                CommandGeometry(command)));
            guardStateChanged = true;
            return;
        }
        // These holds are checked after re-adoption, so a name waiting to be re-adopted is bound
        // even when suspended or held.
        if (suspended.Contains(command.SourceName)
            || MeshHoleHeldNow(command, model)
            || HoldBehindAHeldRoot(
                command.SourceName,
                command,
                null,
                0L,
                model,
                passGeneration,
                suspended,
                applied,
                ref guardStateChanged))
            return;
        // The checked band around the element's work alone; bookkeeping below it is not
        // in it.
        var started = BatchWorkNow;
        var result = _creator.Create(command);
        // The retry runs once only, and the band started above covers both attempts. A failed
        // retry is consumed like any other failure.
        if (IsSamePassHostRace(command, result, createdThisPass))
        {
            // A host created this pass can lose the re-read before its hosted create
            // runs: retry once.
            result = _creator.Create(command);
        }
        var status = result.Status;
        // Only Created and Failed results feed the per-kind cost. Other statuses leave the
        // estimate unchanged.
        if (status == CreateStatus.Created || status == CreateStatus.Failed)
        {
            // A refusal from the native API cost work too, so it is observed like a
            // created element.
            _elementCost.Observe(command.Kind, (BatchWorkNow - started).TotalMilliseconds);
        }
        ConsumeCreateResult(
            command,
            result,
            model,
            passGeneration,
            applied,
            suspended,
            designCreateNames,
            createdThisPass,
            transientDefers,
            isLeaving,
            ref guardStateChanged);
    }
    /// <summary>
    /// A failed create whose host was created earlier in this same pass, and that was neither
    /// refused by preservation nor held out with a finding: the host may simply not have been
    /// readable yet, so the create is worth one retry.
    /// </summary>
    private static bool IsSamePassHostRace(
        IElementCommand command,
        CreateResult result,
        System.Collections.Generic.HashSet<string> createdThisPass)
        => result.Status == CreateStatus.Failed
           && !result.RefusedByPreservation && result.HeldOutFinding is null
           && command.HostSourceName is { } host
           && createdThisPass.Contains(host);
}
