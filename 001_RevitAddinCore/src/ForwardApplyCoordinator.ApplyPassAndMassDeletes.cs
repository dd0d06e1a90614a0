/*
 * Runs one desired-state apply pass and the mass-delete gate its deletes go through. Apply copies
 * the coordinator's shared state under _gate and clears the one-shot pass flags. It then works
 * outside the lock in a fixed order: restamps, rail retirements, family loads, the coordinated
 * wall batch, remaining creates, updates, deletes and unbound creates. Work stops at each
 * PassInterrupted checkpoint, and every exit after a model is accepted goes through FinishPass.
 * The create, update, delete, design and pin walks are memoized under _gate, keyed by WalkKey,
 * SnapshotKey or the model reference; they are computed outside the lock, and the last write to a
 * memo wins. Deletes may be parked in a MassDeleteHold for the model's base hash until that
 * question is taken, released or answered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The desired-state reconciliation loop: one apply pass walks the model and brings the document to match —
/// creating what is due, editing what diverged, deleting what left.
/// </summary>
public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>
    /// Reads every piece of shared state it needs in one lock, so the rest of the pass runs without
    /// _gate against a consistent copy; snapshotAccepted is whatever AcceptedPassModelLocked
    /// reports.
    /// </summary>
    private IReadOnlyList<AppliedElement> Apply(CancellationToken token, out bool snapshotAccepted)
    {
        var passStarted = _clock.Now;
        BatchBudget? batchBudget;
        ModelSnapshot? model;
        List<AppliedElement> relinquished;
        long passGeneration;
        HashSet<string> suspended;
        HashSet<string> unbindableWhenGone;
        Dictionary<string, BoundElement> bound;
        string? passDocumentKey;
        bool createsGated;
        bool hasActiveDocument;
        PassDeadline passDeadline;
        bool divergedWritesWait;
        WalkKey key;
        SnapshotKey snapshotKey;
        lock (_gate)
        {
            // The required batch budget is consumed here: it is read and cleared together, so it
            // scopes this pass alone.
            _batchEvidence = null;
            batchBudget = _requiredBatchBudget;
            _requiredBatchBudget = null;
            model = AcceptedPassModelLocked(out snapshotAccepted);
            relinquished = new List<AppliedElement>();
            // A scoped batch (one with a WriteScope) leaves import ownership and binding keys
            // untouched; only unscoped passes relinquish unsupported imports and rekey bindings.
            if (batchBudget?.WriteScope is null)
            {
                relinquished = RelinquishUnsupportedImportsLocked(model);
                RekeyBindingsLocked(model);
            }

            passGeneration = _snapshotGeneration;
            ReleaseWhatFreedRootsHeldLocked();
            suspended = NonActionableNamesLocked(false);
            unbindableWhenGone = UnbindableWhenGoneLocked();
            // A copy of _applied, so writes to the bound set during this pass do not change what
            // the create and update walks see; the delete walk later re-reads _applied on purpose.
            bound = new Dictionary<string, BoundElement>(_applied, StringComparer.Ordinal);
            passDocumentKey = _activeDocumentKey;
            // Creates are gated when the home and active documents mismatch; the flag goes into
            // the walk key, and ElementsToCreateForPass then returns nothing.
            createsGated = DocumentMismatch(_homeDocumentKey, _activeDocumentKey);
            hasActiveDocument = _hasActiveDocument;
            passDeadline = _passDeadline;
            divergedWritesWait = _divergedWritesWaitForTheDrain;
            // These flags hold for one pass only: they are copied to locals above and reset so the
            // next pass starts without them unless they are set again.
            _hasActiveDocument = false;
            _passDeadline = PassDeadline.None;
            _pinWorkPending = false;
            _divergedWritesWaitForTheDrain = false;
            _requiredPassSnapshot = null;
            _boundElementIdsThisPass = null;
            // Built after the rekey and the resets, so memo lookups in this pass are keyed to the
            // state this pass actually holds.
            key = CurrentWalkKeyLocked(createsGated);
            snapshotKey = CurrentSnapshotKeyLocked();
        }

        var writeScope = batchBudget?.WriteScope;
        // With no accepted model the pass records a zero outcome and returns without FinishPass,
        // so no gap report or progress completion happens.
        if (model is null)
        {
            RecordPassOutcome(0, false, _clock.Now - passStarted);
            return Array.Empty<AppliedElement>();
        }

        ReportSnapshotDecidableGaps(snapshotKey, model);
        var boundNames = new HashSet<string>(bound.Keys, StringComparer.Ordinal);
        // Restamp receipts start the pass's receipt list; WasRestamped scans this same list so the
        // create path does not rebuild a restamped name.
        var applied = writeScope is null ? RestampOwedIdentities(passDocumentKey, model) : new List<AppliedElement>();
        applied.AddRange(relinquished);
        var attemptedAny = false;
        var guardStateChanged = false;
        if (writeScope is null)
        {
            // Rail retirements are drained only in unscoped passes, before any create is chosen.
            DrainPendingRailRetirements(model, passGeneration, suspended, applied, PassInterrupted,
                ref attemptedAny, ref guardStateChanged);
        }

        var createdThisPass = new HashSet<string>(StringComparer.Ordinal);
        // SelectBatchWrites trims the creates to the batch, matching them by SourceName; without a
        // batch budget the full list is expected to pass through.
        var toCreate = SelectBatchWrites(batchBudget, ElementsToCreateForPass(key, model, boundNames),
            command => command.SourceName);
        var designCreateNames = DesignCommandsFor(model).CreateNames;
        var transientDefers = new List<IElementCommand>();
        var updateDefers = new List<IElementCommand>();
        var createsReached = 0;
        IReadOnlySet<string>? coordinatedCreatesReached = null;
        // Library families are loaded before any create is attempted, so creates that need them
        // can find them in this pass.
        LoadLibraryFamiliesForPass(toCreate, model, bound, passGeneration, applied, suspended, ref guardStateChanged,
            writeScope);
        var remainingCreatesOwed = false;
        // The coordinated wall batch runs only in unscoped, uninterrupted passes; when it ran and
        // owes no further creates, the pass ends here without touching updates or deletes.
        if (writeScope is null && !PassInterrupted(null)
            && ApplyCoordinatedWallBatch(batchBudget, key, model, bound, toCreate, boundNames, passGeneration,
                passDocumentKey, divergedWritesWait, applied, suspended, designCreateNames, createdThisPass,
                transientDefers, updateDefers, WasRestamped, token, passDeadline, out coordinatedCreatesReached,
                out remainingCreatesOwed, ref guardStateChanged))
        {
            attemptedAny = true;
            if (!remainingCreatesOwed)
            {
                return FinishPass();
            }
        }

        if (ApplyRemainingCreates(new WallRunPacing(batchBudget, passDeadline), toCreate, ref createsReached,
                coordinatedCreatesReached, PassInterrupted, model, passGeneration, passDocumentKey, token, applied,
                suspended, designCreateNames, createdThisPass, transientDefers, WasRestamped, ref attemptedAny,
                ref guardStateChanged))
        {
            return FinishPass();
        }

        // While creates are still owed, updates and deletes wait for a later pass rather than
        // acting on a half-built model.
        if (remainingCreatesOwed)
        {
            return FinishPass();
        }

        // Baselines come from the start-of-pass copy, so updates are planned against what was
        // bound when the pass began.
        var appliedCommands = bound.ToDictionary(kv => kv.Key, kv => kv.Value.Command, StringComparer.Ordinal);
        var plan = UpdatePlanForPass(key, model, appliedCommands);
        IReadOnlyList<(string Name, IElementCommand Command)> updates =
            SelectBatchWrites(batchBudget, plan.Updates, update => update.Item1);
        // Refreshes swap in-memory baselines only; they make no document writes and do not count
        // as attempts.
        RefreshAppliedBaselines(SelectBatchWrites(batchBudget, plan.Refreshes, update => update.Item1));
        // A rigid translation is tried only once creates and deletes are settled; a non-null
        // result replaces the update list.
        if (!PassInterrupted(null) && CreatesAndDeletesSettled(createsGated, createdThisPass, key, model, boundNames))
        {
            var translated = TryApplyRigidTranslation(appliedCommands, updates, applied);
            if (translated is not null)
            {
                updates = translated;
            }
        }

        // Hosts are computed from the final update list, so a dependent waits on the host update
        // that will really run.
        var updatingHosts = UpdatingHostsByKey(updates.Select(update => update.Command), model);
        foreach (var (name, command) in updates)
        {
            // The command kind goes to the interruption check, so budget can be judged per kind
            // before each update.
            if (PassInterrupted(command.Kind))
            {
                return FinishPass();
            }

            // An update that waits for its host is deferred rather than written, and it does not
            // mark the pass as having attempted anything.
            if (!WaitsForItsHostUpdate(name, command, updatingHosts, passGeneration, suspended, designCreateNames,
                    updateDefers, applied, ref guardStateChanged))
            {
                attemptedAny = true;
                ApplyOneUpdate(name, command, model, passDocumentKey, divergedWritesWait, passGeneration, applied,
                    suspended, designCreateNames, transientDefers, updateDefers, ref guardStateChanged);
            }
        }

        HashSet<string> boundNow;
        WalkKey deleteKey;
        // The bound set is re-read because creates in this pass may have changed _applied. The
        // walk key takes the current _boundSetVersion, so if a create moved it from 4 to 5 the
        // delete memo keyed at 4 misses and the walk runs again.
        lock (_gate)
        {
            boundNow = new HashSet<string>(_applied.Keys, StringComparer.Ordinal);
            var walkKey = key with { BoundSetVersion = _boundSetVersion };
            deleteKey = walkKey;
        }

        foreach (var deleteName in SelectBatchWrites(batchBudget, EffectiveDeletesForPass(deleteKey, model, boundNow),
                     name => name))
        {
            if (PassInterrupted(null))
            {
                return FinishPass();
            }

            attemptedAny = true;
            // Held deletes are skipped here, but they still count as attempted.
            if (!SkipHeldDelete(deleteName, suspended, unbindableWhenGone, passDocumentKey, applied))
            {
                ApplyOneDelete(deleteName, passDocumentKey, passGeneration, applied, ref guardStateChanged, null);
            }
        }

        ApplyCreatesThisPassUnbound(key, model, passGeneration, boundNames, applied, designCreateNames,
            createdThisPass, transientDefers, WasRestamped, PassInterrupted, ref guardStateChanged, writeScope);
        // Defers are held out only when an active document existed, no interruption occurred and
        // nothing changed, so a pass that made progress does not give up on them.
        var changedThisPass = HasChangedThisPass(guardStateChanged, applied);
        if (!PassInterrupted(null) && hasActiveDocument && transientDefers.Count > 0 && !changedThisPass)
        {
            HoldOutUnsatisfiableDefers(transientDefers, passGeneration, applied);
            // Holding out defers counts as a state change for the progress record.
            guardStateChanged = true;
        }

        return FinishPass();

        // The pass stops starting work once the batch is spent (a scoped batch) or the pass is
        // cancelled, past its deadline, yielding to input, or out of budget for the next kind.
        bool PassInterrupted(string? nextKind) =>
            batchBudget is not null
                ? batchBudget.Exhausted(this, token, passDeadline, guardStateChanged, applied, nextKind)
                : PassExhaustedCheck(token, passDeadline, guardStateChanged, applied, nextKind);

        // A name re-stamped at the start of this pass left its old identity behind: its receipt is
        // already in the pass's list, so the create path does not build it a second time.
        bool WasRestamped(string name) =>
            applied.Any(element => element.Op == ApplyOp.Updated
                && string.Equals(element.SourceName, name, StringComparison.Ordinal));

        // Every exit of the pass: the unaccounted design elements are reported, the no-net-change
        // strike and the pass outcome recorded, and the pass's receipts returned.
        IReadOnlyList<AppliedElement> FinishPass()
        {
            ReportPassEndGaps(bound, toCreate, transientDefers, applied,
                new PassEndContext(passGeneration, hasActiveDocument, createsGated, createsReached, coordinatedCreatesReached));
            CompletePassProgress(hasActiveDocument, guardStateChanged, applied, attemptedAny, passDeadline,
                pinWorkPending: false, transientDefers, updateDefers, passGeneration, passStarted);
            return applied;
        }
    }

    /// <summary>Whether a bound name is actionable in the active document: unbound, bound here, or bound to a
    /// document that is no longer open.</summary>
    private Func<string, bool> ActionableBoundNameLocked()
    {
        // The document keys are copied while locked, so the returned predicate can run outside
        // _gate. A name bound to document A while B is active is actionable only if A is no longer
        // in the open set; when the open set is null, only unbound names or names bound to a
        // matching document count.
        var docKeys = _applied.ToDictionary(kv => kv.Key, kv => kv.Value.DocumentKey, StringComparer.Ordinal);
        var activeKey = _activeDocumentKey;
        var openKeys = _openDocumentKeys;
        return name => !docKeys.TryGetValue(name, out var documentKey)
            || !DocumentMismatch(documentKey, activeKey)
            || documentKey is not null && openKeys is not null && !openKeys.Contains(documentKey);
    }

    private bool ActionableDocumentLocked(string? documentKey)
    {
        // Applies the same rule to a single document key: it must match the active one, or name a
        // document missing from a known open set.
        return !DocumentMismatch(documentKey, _activeDocumentKey)
            || documentKey is not null && _openDocumentKeys is not null && !_openDocumentKeys.Contains(documentKey);
    }

    /// <summary>Whether an apply pass would find anything to do.</summary>
    public bool HasPendingWork()
    {
        HashSet<string> suspended;
        Func<string, bool> actionable;
        ModelSnapshot? latest;
        HashSet<string> boundNames;
        Dictionary<string, IElementCommand> appliedCommands;
        bool railRetirementsDue, noNetChangeStreak, restampsOwed, freedRootsHeld;
        WalkKey key;
        lock (_gate)
        {
            // A binding that refuses sync or a parked proposal means no work, whatever else is
            // owed.
            if (_activeBinding.RefusesSync || CurrentProposalParkedLocked)
            {
                return false;
            }

            // Identity repair, import releases and dirty held-door causes return true before the
            // no-net-change streak is checked, so the streak never hides them.
            if (HasIdentityRepairWork)
            {
                return true;
            }

            if (PassModelLocked() is not null && _applied.Values.Any(NeedsImportOwnershipRelease))
            {
                return true;
            }

            restampsOwed = _latest is not null && RestampsOwedHereLocked();
            if (_latest is not null && _dirtyHeldDoorCauses.Count > 0)
            {
                return true;
            }

            latest = _latest;
            suspended = NonActionableNamesLocked(false);
            freedRootsHeld = FreedHeldRootsLocked(suspended).Count > 0;
            boundNames = new HashSet<string>(_applied.Keys, StringComparer.Ordinal);
            appliedCommands = _applied.ToDictionary(kv => kv.Key, kv => kv.Value.Command, StringComparer.Ordinal);
            railRetirementsDue = ActionableRailRetirementCountLocked(suspended) > 0;
            actionable = ActionableBoundNameLocked();
            noNetChangeStreak = _noNetChangePasses >= NoNetChangePassLimit;
            key = CurrentWalkKeyLocked(DocumentMismatch(_homeDocumentKey, _activeDocumentKey));
        }

        // Past NoNetChangePassLimit passes without net change, restamps, freed roots, rail
        // retirements and walk results no longer report work.
        if (noNetChangeStreak)
        {
            return false;
        }

        if (restampsOwed || freedRootsHeld)
        {
            return true;
        }

        if (railRetirementsDue)
        {
            return true;
        }

        if (latest is null)
        {
            return false;
        }

        // Creates need only be unsuspended; updates and deletes must also be actionable in the
        // active document. These calls share the memos the apply pass uses.
        if (ElementsToCreateForPass(key, latest, boundNames).Any(c => !suspended.Contains(c.SourceName))
            || ElementsToUpdateForPass(key, latest, appliedCommands)
                .Any(u => !suspended.Contains(u.Item1) && actionable(u.Item1)))
        {
            return true;
        }

        return EffectiveDeletesForPass(key, latest, boundNames).Any(n => !suspended.Contains(n) && actionable(n));
    }

    /// <summary>The deletes the design implies; none while a snapshot without named entities faces bound
    /// elements.</summary>
    private IReadOnlyList<string> EffectiveDeletes(ModelSnapshot model, ISet<string> boundNames)
    {
        // When a snapshot has no named entities while elements are bound, its deletes are dropped,
        // so such a snapshot never deletes bound elements through this path.
        var deletes = ForwardTranslator.ElementsToDelete(model, DesignCommandsFor(model), boundNames);
        if (deletes.Count > 0 && !ModelSnapshotExtensions.HasNamedEntities(model) && boundNames.Count > 0)
        {
            return Array.Empty<string>();
        }

        return deletes;
    }

    private WalkKey CurrentWalkKeyLocked(bool createsGated)
    {
        // The walk key covers the snapshot version and generation, the bound-set version and the
        // create gate; a change in any of them invalidates the create, update and delete memos.
        return new WalkKey(_latestVersion, _snapshotGeneration, _boundSetVersion, createsGated);
    }

    private SnapshotKey CurrentSnapshotKeyLocked()
    {
        return new SnapshotKey(_latestVersion, _snapshotGeneration);
    }

    private IReadOnlyList<IElementCommand> ElementsToCreateForPass(WalkKey key, ModelSnapshot model,
        HashSet<string> boundNames)
    {
        lock (_gate)
        {
            // A memo hit needs an equal key; a gated key returns an empty list without memoizing
            // it or counting a walk.
            if (_createsMemo is (var memoKey, { } memoCreates) && memoKey == key)
            {
                return memoCreates;
            }
        }

        if (key.CreatesGated)
        {
            return Array.Empty<IElementCommand>();
        }

        // The walk runs outside the lock, so two callers may both compute it; ModelWalkCount
        // counts each real walk.
        var creates = ForwardTranslator.ElementsToCreate(DesignCommandsFor(model), boundNames);
        lock (_gate)
        {
            ModelWalkCount++;
            _createsMemo = (key, creates);
        }

        return creates;
    }

    private DesignCommands DesignCommandsFor(ModelSnapshot model)
    {
        lock (_gate)
        {
            // The design memo matches by reference, so an equal but new snapshot object is always
            // expanded again.
            if (_designMemo is ({ } memoModel, { } memoCommands) && ReferenceEquals(memoModel, model))
            {
                return memoCommands;
            }
        }

        var commands = ForwardTranslator.Expand(model);
        lock (_gate)
        {
            DesignExpansionCount++;
            _designMemo = (model, commands);
        }

        return commands;
    }

    private IReadOnlyList<(string Name, IElementCommand Command)> ElementsToUpdateForPass(WalkKey key, ModelSnapshot model,
        Dictionary<string, IElementCommand> appliedCommands)
    {
        return UpdatePlanForPass(key, model, appliedCommands).Updates;
    }

    private UpdatePlan UpdatePlanForPass(WalkKey key, ModelSnapshot model,
        Dictionary<string, IElementCommand> appliedCommands)
    {
        lock (_gate)
        {
            if (_updatesMemo is (var memoKey, { } memoPlan) && memoKey == key)
            {
                return memoPlan;
            }
        }

        // Update plans are memoized by the same walk key; a changed bound-set version forces a new
        // plan.
        var plan = ForwardTranslator.UpdatePlanFor(DesignCommandsFor(model), appliedCommands);
        lock (_gate)
        {
            ModelWalkCount++;
            _updatesMemo = (key, plan);
        }

        return plan;
    }

    /// <summary>Swaps applied baselines for design commands that are equal but not the same instance.</summary>
    private void RefreshAppliedBaselines(IReadOnlyList<(string, IElementCommand)> refreshes)
    {
        // A baseline is replaced only when the design command is equal but a different instance,
        // keeping the bound command as the current design instance while HeldBack is carried over
        // through CarryHeldBack. Names no longer bound are ignored.
        if (refreshes.Count == 0)
        {
            return;
        }

        var refreshed = 0;
        lock (_gate)
        {
            foreach (var (name, command) in refreshes)
            {
                if (_applied.TryGetValue(name, out var boundElement)
                    && !ReferenceEquals(boundElement.Command, command)
                    && boundElement.Command.Equals(command))
                {
                    _applied[name] = boundElement with
                    {
                        Command = command,
                        HeldBack = LastWriteRecord.CarryHeldBack(command, boundElement.HeldBack, null),
                    };
                    refreshed++;
                }
            }
        }

        if (refreshed > 0)
        {
            _log?.Invoke($"[apply] refreshed {refreshed} applied baseline(s) to the current design (equal, not identical — #448)");
        }
    }

    private DesiredPins DesiredPinsForPass(SnapshotKey key, ModelSnapshot model)
    {
        lock (_gate)
        {
            if (_pinnedMemo is (var memoKey, { } memoPins) && memoKey == key)
            {
                return memoPins;
            }
        }

        // Pins are keyed by SnapshotKey only, since they are derived from the model alone and not
        // from the bound set or the create gate.
        var pins = ForwardTranslator.DesiredPinsOf(model);
        lock (_gate)
        {
            PinMapWalkCount++;
            _pinnedMemo = (key, pins);
        }

        return pins;
    }

    private IReadOnlyList<string> EffectiveDeletesForPass(WalkKey key, ModelSnapshot model, HashSet<string> boundNames)
    {
        lock (_gate)
        {
            if (_deletesMemo is (var memoKey, { } memoDeletes) && memoKey == key)
            {
                return memoDeletes;
            }
        }

        IReadOnlyList<string> deletes = EffectiveDeletes(model, boundNames);
        IReadOnlyList<string> gated;
        MassDeleteHold? parked;
        lock (_gate)
        {
            ModelWalkCount++;
            // Unbound names always stay in the list; a bound name stays only if
            // FlooringCoveringSupport.MayWrite allows its bound command.
            deletes = deletes
                .Where(name => !_applied.TryGetValue(name, out var boundElement)
                    || FlooringCoveringSupport.MayWrite(boundElement.Command))
                .ToList();
            // Deletes are put in order using the bound commands, then gated; the memo stores the
            // gated result, so a parked set stays empty for this key.
            gated = GateMassDeleteLocked(model,
                ForwardTranslator.InDeleteOrder(deletes,
                    name => _applied.TryGetValue(name, out var boundElement) ? boundElement.Command : null),
                boundNames.Count, out parked);
            _deletesMemo = (key, gated);
        }

        // The breaker log is written after the lock is released.
        if (parked is not null)
        {
            _log?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"[apply] mass-delete breaker: parked {parked.Names.Count} of {parked.BoundCount} bound deletes (ratio {parked.Ratio:F2}) baseHash={parked.BaseHash}"));
        }

        return gated;
    }

    /// <summary>Lets deletes through, or parks them behind a mass-delete question for the model's base hash.</summary>
    private IReadOnlyList<string> GateMassDeleteLocked(ModelSnapshot model, IReadOnlyList<string> deletes,
        int boundCount, out MassDeleteHold? parked)
    {
        // A hold applies only to the same base hash, and a null hash counts as empty. With a
        // confirmed hold, deletes pass only if every name was shown: shown {a, b} lets {a}
        // through, but {a, c} parks again. Any other hold for the hash, withheld or declined,
        // blocks every delete. Without a hold, the breaker decides.
        parked = null;
        var baseHash = model.BaseHash ?? string.Empty;
        var current = _massDeleteHold;
        var hold = current is not null && string.Equals(current.BaseHash, baseHash, StringComparison.Ordinal)
            ? current
            : null;
        if (hold is not null && hold.Answer == MassDeleteAnswer.Confirmed)
        {
            if (!OnlyNamesShown(deletes, hold))
            {
                return ParkLocked(model, baseHash, deletes, boundCount, out parked);
            }

            return deletes;
        }

        if (hold is not null)
        {
            return Array.Empty<string>();
        }

        if (!MassDeleteBreaker.Trips(deletes.Count, boundCount))
        {
            return deletes;
        }

        return ParkLocked(model, baseHash, deletes, boundCount, out parked);
    }

    private static bool OnlyNamesShown(IReadOnlyList<string> deletes, MassDeleteHold hold)
    {
        // An empty delete list counts as all shown.
        var shown = new HashSet<string>(hold.Names, StringComparer.Ordinal);
        return deletes.All(shown.Contains);
    }

    private IReadOnlyList<string> ParkLocked(ModelSnapshot model, string baseHash, IReadOnlyList<string> deletes,
        int boundCount, out MassDeleteHold? parked)
    {
        // A hold is recorded and reported only when the model is the latest, so a stale model
        // never raises the question; the caller always gets an empty list.
        parked = null;
        if (IsLatestLocked(model))
        {
            parked = new MassDeleteHold(baseHash, deletes, boundCount, MassDeleteAnswer.WithheldForConfirmation, false);
            _massDeleteHold = parked;
            _inapplicableIntents?.Report(MassDeleteInapplicableIntent.Parked(deletes.Count, boundCount));
        }

        return Array.Empty<string>();
    }

    /// <summary>Whether a parked mass delete awaits a question that has not been asked yet.</summary>
    public bool MassDeleteQuestionPending
    {
        get
        {
            // Pending means withheld for confirmation and not yet taken by TakeMassDeleteQuestion.
            lock (_gate)
            {
                var hold = _massDeleteHold;
                return hold is not null && hold.Answer == MassDeleteAnswer.WithheldForConfirmation && !hold.Asked;
            }
        }
    }

    /// <summary>Takes the pending mass-delete question and marks it asked; null when none is pending.</summary>
    public MassDeleteHold? TakeMassDeleteQuestion()
    {
        lock (_gate)
        {
            var hold = _massDeleteHold;
            if (hold is null || hold.Answer != MassDeleteAnswer.WithheldForConfirmation || hold.Asked)
            {
                return null;
            }

            // The hold is replaced by a copy marked Asked; that returned instance is the one
            // ReleaseMassDeleteQuestion compares by reference.
            _massDeleteHold = hold with { Asked = true };
            return _massDeleteHold;
        }
    }

    /// <summary>Returns a taken, still unanswered question so it can be asked again.</summary>
    public bool ReleaseMassDeleteQuestion(MassDeleteHold taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        lock (_gate)
        {
            // Release works only on the exact instance still held and still withheld; a replaced
            // or answered hold returns false.
            if (!ReferenceEquals(_massDeleteHold, taken) || taken.Answer != MassDeleteAnswer.WithheldForConfirmation)
            {
                return false;
            }

            // Clearing Asked makes MassDeleteQuestionPending true again.
            _massDeleteHold = taken with { Asked = false };
            return true;
        }
    }

    public bool ConfirmMassDelete(string baseHash)
    {
        // A confirmed hold lets GateMassDeleteLocked pass deletes whose names were all shown for
        // that base hash.
        return AnswerMassDelete(baseHash, MassDeleteAnswer.Confirmed);
    }

    public bool DeclineMassDelete(string baseHash)
    {
        // A declined hold with a matching base hash makes GateMassDeleteLocked return no deletes
        // for that hash.
        return AnswerMassDelete(baseHash, MassDeleteAnswer.Declined);
    }
}
