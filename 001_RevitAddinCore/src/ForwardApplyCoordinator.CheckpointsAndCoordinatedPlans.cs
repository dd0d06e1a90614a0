/*
 * Holds the checkpoint and coordinated-apply side of the forward coordinator, using state shared
 * under `_gate`. It explains why a root is held (`HoldCauseLocked`). It seeds bindings from an
 * accepted checkpoint, raising a hard error when an accepted native identity has changed. It
 * tracks and reports native IFC identities that collide with design creates but are not proven to
 * be this design's elements. It builds a cached coordinated plan that groups pending creates,
 * updates and deletes into linked components. `NextCoordinatedComponent` then walks that plan with
 * a cursor that is reset each time the plan is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>
    /// Counts full rebuilds in `CoordinatedPlanFor`; a returned cached plan does not increment it.
    /// </summary>
    internal long CoordinatedPlanBuildCount { get; private set; }

    /// <summary>
    /// Counts bound elements read while building a coordinated plan, one per entry in `bound` on
    /// each rebuild.
    /// </summary>
    internal long CoordinatedPriorCommandsRead { get; private set; }

    /// <summary>
    /// Gives null when no hold applies. The checks run in order: imported roots never hold; a
    /// non-actionable state defers to `NotAppliedCauseLocked`; held-out roots split into LevelHeld
    /// or HeldOut. KeptInPlace needs held-back fields that keep geometry and a root command
    /// unchanged against `design`. If the root itself changed, the held-back state is no longer
    /// honoured and null is returned.
    /// </summary>
    private RootHoldCause? HoldCauseLocked(
        string root,
        BoundElement? bound,
        HashSet<string> heldOut,
        IElementCommand design)
    {
        if (ImportedObservationNamesLocked(_latest).ContainsKey(root))
        {
            return null;
        }

        if (!ElementLifecycleMachine.IsActionable(CurrentStateLocked(root)))
        {
            return NotAppliedCauseLocked(root);
        }

        if (heldOut.Contains(root))
        {
            return IsLevelHeldLocked(root) ? RootHoldCause.LevelHeld : RootHoldCause.HeldOut;
        }

        var held = bound?.HeldBack;
        if (held is null
            || !DesignChangeDependents.KeepsGeometry(held.Fields)
            || DesignChangeDependents.RootChanged(bound!.Command, design))
        {
            return null;
        }

        return RootHoldCause.KeptInPlace;
    }

    /// <summary>
    /// RefusedByRevit needs both the Refused state and membership in `_refusedByRevit`. A Refused
    /// element not marked by `NoteRefusedByRevitLocked` reports NotApplied.
    /// </summary>
    private RootHoldCause NotAppliedCauseLocked(string root) =>
        CurrentStateLocked(root) == ElementState.Refused && _refusedByRevit.Contains(root)
            ? RootHoldCause.RefusedByRevit
            : RootHoldCause.NotApplied;

    private void NoteRefusedByRevitLocked(string name, bool refusedByRevit)
    {
        if (refusedByRevit)
        {
            _refusedByRevit.Add(name);
            return;
        }

        _refusedByRevit.Remove(name);
    }

    /// <summary>
    /// Memoizes one index keyed by the reference identity of `design`, so a new `DesignCommands`
    /// instance with equal content forces a rebuild. The build runs outside `_gate`, so concurrent
    /// callers may both build; the last one to store wins the memo.
    /// </summary>
    private DesignChangeDependents.Index DependentsFor(DesignCommands design)
    {
        lock (_gate)
        {
            if (_dependentsMemo is { } memo
                && memo.Item1 is not null
                && memo.Item2 is not null
                && ReferenceEquals(memo.Item1, design))
            {
                return memo.Item2;
            }
        }

        var index = DesignChangeDependents.Build(design.All);
        lock (_gate)
        {
            DependentsIndexBuildCount++;
            _dependentsMemo = (design, index);
        }

        return index;
    }

    /// <summary>
    /// Replaces the whole collision set for one document and drops the memo so the next lookup
    /// recomputes. It also zeroes `_noNetChangePasses`, restarting that count.
    /// </summary>
    private void SetCheckpointCollisionsLocked(string documentKey, IEnumerable<string> guids)
    {
        _checkpointCollisionDocumentKey = documentKey;
        _checkpointCollisionGuids.Clear();
        _checkpointCollisionGuids.UnionWith(guids);
        _checkpointCollisionMemo = null;
        _noNetChangePasses = 0;
    }

    /// <summary>
    /// The memo is dropped only when the GUID was actually present, so forgetting an unknown GUID
    /// keeps the cached collisions.
    /// </summary>
    private void ForgetCheckpointCollisionLocked(string guid)
    {
        if (_checkpointCollisionGuids.Remove(guid))
        {
            _checkpointCollisionMemo = null;
        }
    }

    /// <summary>
    /// Reports every previously reported name as clean before clearing the set, so no stale intent
    /// survives. `_checkpointCollisionDocumentKey` is left as it was.
    /// </summary>
    private void ClearCheckpointCollisionsLocked()
    {
        _checkpointCollisionGuids.Clear();
        _checkpointCollisionMemo = null;
        foreach (var name in _reportedCheckpointCollisions)
        {
            _inapplicableIntents?.ReportClean(name, HeldOutField);
        }

        _reportedCheckpointCollisions.Clear();
    }

    /// <summary>
    /// Returns the shared empty result when there is no model, no collision GUIDs, or the
    /// collisions were recorded for a document other than the active one. Otherwise it is memoized
    /// on the model reference. It maps each design command whose snapshot IFC GlobalId is a
    /// collision GUID to its source name. `Dictionary.Add` throws if two commands share a source
    /// name.
    /// </summary>
    private IReadOnlyDictionary<string, IElementCommand> CheckpointCollisionsLocked(ModelSnapshot? model)
    {
        if (model is null
            || _checkpointCollisionGuids.Count == 0
            || _checkpointCollisionDocumentKey != _activeDocumentKey)
        {
            return NoCheckpointCollisions;
        }

        if (_checkpointCollisionMemo is { } memo && ReferenceEquals(memo.Item1, model))
        {
            return memo.Item2;
        }

        var collisions = new Dictionary<string, IElementCommand>(StringComparer.Ordinal);
        foreach (var command in DesignCommandsFor(model).All)
        {
            if (_checkpointCollisionGuids.Contains(
                    ElementBindingIdentity.ForSnapshot(model, command.SourceName).IfcGlobalId))
            {
                collisions.Add(command.SourceName, command);
            }
        }

        _checkpointCollisionMemo = (model, collisions);
        return collisions;
    }

    /// <summary>
    /// Acts only on the latest model. Names that no longer collide are reported clean and removed;
    /// every current collision is re-reported on each call. `_gate` is re-entered safely when
    /// called from `SeedFromAcceptedCheckpoint`, since C# locks are re-entrant.
    /// </summary>
    private void ReportCheckpointCollisions(ModelSnapshot model)
    {
        lock (_gate)
        {
            if (!IsLatestLocked(model))
            {
                return;
            }

            var collisions = CheckpointCollisionsLocked(model);
            foreach (var name in _reportedCheckpointCollisions.Except(collisions.Keys).ToArray())
            {
                _inapplicableIntents?.ReportClean(name, HeldOutField);
                _reportedCheckpointCollisions.Remove(name);
            }

            foreach (var (name, command) in collisions)
            {
                _inapplicableIntents?.Report(new InapplicableIntent(
                    name,
                    HeldOutField,
                    $"create {command.Kind} '{name}'",
                    "unowned native identity collision",
                    "A native element already carries this IFC identity, but no accepted binding proves it is this design's element. Lanlafen AI preserved it and held the requested create; confirm its native identity before applying this change.",
                    "high",
                    null,
                    null,
                    null));
                _reportedCheckpointCollisions.Add(name);
            }
        }
    }

    /// <summary>
    /// Unions non-actionable, untouchable and parked mass-delete names into the set returned by
    /// `NonActionableNamesLocked`, all under one lock so the three views agree.
    /// </summary>
    public IReadOnlySet<string> CheckpointUnverifiedNames()
    {
        lock (_gate)
        {
            var names = NonActionableNamesLocked(false);
            names.UnionWith(UntouchableNamesLocked(HeldFields.None));
            names.UnionWith(ParkedMassDeleteNamesLocked());
            return names;
        }
    }

    /// <summary>
    /// A mass-delete hold parks its names only while it is unconfirmed and its base hash matches
    /// the latest snapshot's. A null latest hash compares as an empty string.
    /// </summary>
    private IReadOnlyList<string> ParkedMassDeleteNamesLocked()
    {
        if (_latest is null
            || _massDeleteHold is not { } hold
            || hold.Answer == MassDeleteAnswer.Confirmed
            || !string.Equals(hold.BaseHash, _latest.BaseHash ?? string.Empty, StringComparison.Ordinal))
        {
            return Array.Empty<string>();
        }

        return hold.Names;
    }

    public IReadOnlySet<string> UntouchableNames()
    {
        lock (_gate)
        {
            return UntouchableNamesLocked(HeldFields.None);
        }
    }

    /// <summary>
    /// The binding is read under the lock, but staleness is judged outside it. An unbound name is
    /// never provably gone.
    /// </summary>
    public bool IsProvablyGone(string name, string documentKey)
    {
        BoundElement? bound;
        lock (_gate)
        {
            _applied.TryGetValue(name, out bound);
        }

        return bound is not null
            && ProvablyStale(bound.ElementId, bound.UniqueId, bound.DocumentKey, documentKey);
    }

    /// <summary>
    /// Throws when the checkpoint's native document differs or when an accepted entry's GUID no
    /// longer resolves to the same native unique id. Baselines start from only those persisted
    /// records that carry a refusal, then each surviving inventory entry overwrites or adds its
    /// own.
    /// </summary>
    public IReadOnlyList<ReconciledBinding> SeedFromAcceptedCheckpoint(
        AcceptedCheckpoint checkpoint,
        string documentKey,
        string nativeDocumentKey,
        IReadOnlyDictionary<string, long> existingByGuid,
        IReadOnlyDictionary<string, AppliedBaselineRecord> persistedBaselines,
        IReadOnlyDictionary<long, string> uniqueIdsByElementId,
        IReadOnlySet<long>? adoptedElementIds = null,
        IReadOnlySet<string>? reflectedDeletedNativeUniqueIds = null,
        IReadOnlySet<string>? ambiguousGuids = null)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentNullException.ThrowIfNull(existingByGuid);
        ArgumentNullException.ThrowIfNull(persistedBaselines);
        ArgumentNullException.ThrowIfNull(uniqueIdsByElementId);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(nativeDocumentKey);

        lock (_gate)
        {
            var snapshot = checkpoint.Snapshot;
            RequireNativeAcceptanceAuthority(snapshot, documentKey);
            if (checkpoint.DocumentKey != nativeDocumentKey)
            {
                throw new InvalidOperationException("Accepted bindings belong to a different native document.");
            }

            var existing = new Dictionary<string, long>(StringComparer.Ordinal);
            var baselines = persistedBaselines
                .Where(pair => pair.Value.Refused is not null)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            var adopted = adoptedElementIds is null
                ? new HashSet<long>()
                : new HashSet<long>(adoptedElementIds);
            // When no latest design exists, the checkpoint snapshot stands in as the design for
            // absence checks and collision reporting.
            var design = _latest ?? snapshot;
            var absences = ReflectedAbsences(uniqueIdsByElementId, reflectedDeletedNativeUniqueIds);
            // Design names and UIDs are needed only to judge reflected absences, so they are
            // skipped when there are none.
            var designNames = absences.Count == 0
                ? new HashSet<string>(StringComparer.Ordinal)
                : DesignNames(design);
            var designUids = absences.Count == 0
                ? new HashSet<string>(StringComparer.Ordinal)
                : DesignUids(design);
            // GlobalIds of imported-family entities are excluded both from binding and from
            // collisions below.
            var importedGuids = ImportedFamilyScope.ObservedIn(snapshot)
                .Select(observed => ForwardTranslator.TryGetIfcGlobalId(observed.Entity))
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal);

            RecordNativeIdentitiesLocked(documentKey, existingByGuid.Keys, ambiguousGuids);

            foreach (var entry in checkpoint.Inventory)
            {
                if (importedGuids.Contains(entry.BindingIdentity.IfcGlobalId))
                {
                    continue;
                }

                // A native element reflected as deleted is dropped only if the design no longer
                // has its source name nor its design UID. A design that still names it falls
                // through to the identity check and can throw.
                if (absences.Contains(entry.NativeUniqueId)
                    && !designNames.Contains(entry.SourceName)
                    && (string.IsNullOrEmpty(entry.DesignUid) || !designUids.Contains(entry.DesignUid)))
                {
                    continue;
                }

                if (!existingByGuid.TryGetValue(entry.BindingIdentity.IfcGlobalId, out var elementId)
                    || !uniqueIdsByElementId.TryGetValue(elementId, out var uniqueId)
                    || uniqueId != entry.NativeUniqueId)
                {
                    throw new InvalidOperationException(
                        $"Accepted native binding '{entry.SourceName}' has changed identity.");
                }

                existing.Add(entry.BindingIdentity.IfcGlobalId, elementId);
                var persisted = AppliedBaselineWrite.RecordOf(persistedBaselines, entry.SourceName, elementId);
                // A persisted record is reused only when its fingerprint matches the checkpoint's.
                // Otherwise a fresh baseline is built from the checkpoint, keeping a standing refusal.
                var fingerprintMatches = persisted?.Fingerprint == entry.AppliedFingerprint;
                var baseline = fingerprintMatches
                    ? persisted!
                    : new AppliedBaselineRecord(elementId, entry.AppliedFingerprint, false, false, persisted?.Refused, false, null);
                // Divergence is considered only for fingerprints from a previous checkpoint. For
                // example, with a matching fingerprint, no held fields and no pending stamp,
                // `PendingChangeCount` 0 gives false but 3 gives true. The flag is ORed into any
                // existing divergence, never cleared here.
                var diverged = CommandFingerprint.IsPreviousCheckpointFingerprint(entry.AppliedFingerprint)
                    && (!fingerprintMatches
                        || checkpoint.Outcome.PendingChangeCount > 0
                        || baseline.Held is not null
                        || baseline.StampPending);
                baselines[entry.SourceName] = baseline with
                {
                    Adopted = baseline.Adopted || !entry.Owned,
                    Diverged = baseline.Diverged | diverged,
                };
                // Entries the checkpoint does not own are treated as adopted, both on the baseline
                // and in the adopted element ids.
                if (!entry.Owned)
                {
                    adopted.Add(elementId);
                }
            }

            var seededRefusals = new List<SeededRefusal>();
            var reconciled = SeedFromExistingLocked(
                snapshot,
                existing,
                baselines,
                uniqueIdsByElementId,
                adopted,
                seededRefusals,
                true);
            ReportSeededRefusals(seededRefusals);

            // Collisions are native GUIDs not claimed by the inventory, plus ambiguous GUIDs,
            // minus imported ones. For example, native {A,B,C} with A claimed, ambiguous {D} and
            // imported {C} gives {B,D}.
            SetCheckpointCollisionsLocked(
                documentKey,
                existingByGuid.Keys
                    .Except(existing.Keys, StringComparer.Ordinal)
                    .Concat(ambiguousGuids?.AsEnumerable() ?? Enumerable.Empty<string>())
                    .Except(importedGuids, StringComparer.Ordinal));
            ReportCheckpointCollisions(design);
            return reconciled;
        }
    }

    /// <summary>
    /// Only room commands whose source name is still bound to the same element id are considered.
    /// `ReportReadback` runs for every such binding. Only when it returns true, the applied number
    /// equals the design number and nothing is held back is the room number recorded as held back.
    /// </summary>
    public void ObserveRecoveredRoomNumber(ReconciledBinding binding, string observed)
    {
        if (binding.Command is not CreateRoomCommand room)
        {
            return;
        }

        lock (_gate)
        {
            if (!_applied.TryGetValue(binding.SourceName, out var bound)
                || bound.ElementId != binding.ElementId)
            {
                return;
            }

            if (RoomNumberReconcile.ReportReadback(_inapplicableIntents, room, observed)
                && bound.Command is CreateRoomCommand appliedRoom
                && appliedRoom.Number == room.Number
                && bound.HeldBack is null)
            {
                WriteBindingLocked(binding.SourceName, bound with
                {
                    HeldBack = LastWriteRecord.HeldBackOf(appliedRoom, null, HeldFields.RoomNumber, HeldFields.None),
                });
            }
        }
    }

    /// <summary>
    /// Combines created source names with every named snapshot entity; unnamed entities are
    /// skipped.
    /// </summary>
    private HashSet<string> DesignNames(ModelSnapshot snapshot)
    {
        var names = new HashSet<string>(DesignCommandsFor(snapshot).CreateNames, StringComparer.Ordinal);
        names.UnionWith(snapshot.Entities
            .Where(entity => !string.IsNullOrEmpty(entity.Name))
            .Select(entity => entity.Name));
        return names;
    }

    private static HashSet<string> DesignUids(ModelSnapshot snapshot) =>
        snapshot.Entities
            .Where(entity => !string.IsNullOrEmpty(entity.Name))
            .Select(entity => ElementBindingIdentity.UidForSnapshot(snapshot, entity.Name))
            .Where(uid => !string.IsNullOrEmpty(uid))
            .Select(uid => uid)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Absences are reflected deleted unique ids that no longer appear natively. For example,
    /// reflected {u1,u2} with native {u2,u3} gives {u1}.
    /// </summary>
    private static HashSet<string> ReflectedAbsences(
        IReadOnlyDictionary<long, string> nativeIds,
        IReadOnlySet<string>? reflected)
    {
        if (reflected is null || reflected.Count == 0)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        var absences = new HashSet<string>(reflected, StringComparer.Ordinal);
        absences.ExceptWith(nativeIds.Values);
        return absences;
    }

    /// <summary>
    /// A deferred delete is settled only once its defer has aged at least `AgedDeferPassThreshold`
    /// passes. It is then recorded as NotOwned with a kept-delete intent and remembered as refused;
    /// an unbound name uses element id 0. A deferred create or update is held out only once
    /// `_deferAges` reaches 2. A name with no matching command is ignored.
    /// </summary>
    private void SettleCoordinatedDefer(
        string failed,
        List<IElementCommand> creates,
        List<IElementCommand> updates,
        List<IElementCommand> deletes,
        long generation,
        List<AppliedElement> applied,
        ref bool changed)
    {
        var delete = deletes.FirstOrDefault(command => command.SourceName == failed);
        if (delete is not null)
        {
            var (aged, standing) = AgeDefer(delete, generation);
            if (!aged || standing.Passes < AgedDeferPassThreshold)
            {
                return;
            }

            var elementId = TryGetBoundElementId(failed).GetValueOrDefault();
            var intent = KeptDeleteInapplicableIntent(
                failed,
                delete.Kind,
                $"its host deferred this coordinated removal for {standing.Passes} apply passes");
            RecordAttempt(
                failed,
                delete.Kind,
                elementId,
                new ApplyAttempt(AttemptResult.NotOwned, false, false, null),
                generation,
                applied,
                ref changed,
                null,
                null,
                intent);
            RememberRefusedDelete(failed, elementId, intent);
            return;
        }

        var pending = creates.Concat(updates).FirstOrDefault(command => command.SourceName == failed);
        bool overdue;
        lock (_gate)
        {
            overdue = _deferAges.GetValueOrDefault(failed) >= 2;
        }

        if (pending is not null & overdue)
        {
            HoldOutUnsatisfiableDefers([pending!], generation, applied);
        }
    }

    /// <summary>
    /// The cache is keyed by the design reference and `_batchDocumentVersion`. `key`, `bound`,
    /// `creates` and `boundNames` do not invalidate it.
    /// </summary>
    private CoordinatedPlan CoordinatedPlanFor(
        WalkKey key,
        ModelSnapshot model,
        Dictionary<string, BoundElement> bound,
        IReadOnlyList<IElementCommand> creates,
        HashSet<string> boundNames)
    {
        var design = DesignCommandsFor(model);
        var cached = _coordinatedPlan;
        if (cached is not null
            && ReferenceEquals(cached.Design, design)
            && cached.DocumentVersion == _batchDocumentVersion)
        {
            return cached;
        }

        var lastWritten = new Dictionary<string, IElementCommand>(StringComparer.Ordinal);
        var prior = new Dictionary<string, IElementCommand>(StringComparer.Ordinal);
        // Keeps both the last written command and the bound command per name; the graph compares
        // against the former, and components keep the latter as `Prior`.
        foreach (var (name, element) in bound)
        {
            lastWritten.Add(name, element.LastWritten);
            prior.Add(name, element.Command);
            CoordinatedPriorCommandsRead++;
        }

        var updates = ElementsToUpdateForPass(key, model, prior);
        var deletes = EffectiveDeletesForPass(key, model, boundNames);
        HashSet<string> touched =
        [
            .. creates.Select(command => command.SourceName),
            .. updates.Select(update => update.Item1),
            .. deletes,
        ];

        HashSet<string> imported;
        lock (_gate)
        {
            imported = ImportedObservationNamesLocked(model).Keys.ToHashSet(StringComparer.Ordinal);
        }

        var dependents = DependentsFor(design);
        var targets = ForwardTranslator.CommandsBySourceName(design);
        var graph = CoordinatedWallChanges.Components(
            design,
            dependents,
            lastWritten,
            touched,
            imported,
            UpdatingHostsByKey(design.All, model));
        var components = graph.Components
            .Select(names => new CoordinatedComponent(names))
            .ToArray();

        // `Add` throws if a name appears in two components, so the graph's components must be
        // disjoint.
        var byName = new Dictionary<string, CoordinatedComponent>(StringComparer.Ordinal);
        foreach (var component in components)
        {
            foreach (var name in component.Names)
            {
                byName.Add(name, component);
                if (prior.TryGetValue(name, out var priorCommand))
                {
                    component.Prior.Add(name, priorCommand);
                }

                var target = targets.GetValueOrDefault(name);
                var written = lastWritten.GetValueOrDefault(name);
                // A name stands on its dependency roots, its host in both the target and
                // last-written commands, and a slab opening's covering roof in either. Only those
                // inside the same component are kept.
                IEnumerable<string> stoodOn =
                [
                    .. dependents.RootsOf(name).Select(row => row.Root),
                    .. new[]
                    {
                        target?.HostSourceName,
                        written?.HostSourceName,
                        (target as CreateSlabOpeningCommand)?.CoveringRoofSourceName,
                        (written as CreateSlabOpeningCommand)?.CoveringRoofSourceName,
                    }.OfType<string>(),
                ];
                component.StoodOn.UnionWith(stoodOn.Where(component.Names.Contains));
            }
        }

        // Creates, updates and deletes whose names fall in no component are left out of the plan.
        foreach (var create in creates)
        {
            if (byName.TryGetValue(create.SourceName, out var component))
            {
                component.Creates.Add(create);
            }
        }

        foreach (var (name, command) in updates)
        {
            if (byName.TryGetValue(name, out var component))
            {
                component.Updates.Add((name, command));
            }
        }

        foreach (var name in deletes)
        {
            if (byName.TryGetValue(name, out var component))
            {
                component.Deletes.Add(name);
            }
        }

        // A rebuilt plan restarts the walk from its first component.
        _coordinatedPlan = new CoordinatedPlan(design, _batchDocumentVersion, targets, components, graph.Ties);
        _coordinatedComponentCursor = 0;
        CoordinatedPlanBuildCount++;
        return _coordinatedPlan;
    }

    /// <summary>
    /// Skips components in which no unsuspended name still waits, advancing the shared cursor past
    /// them. A waiting component is returned without advancing, so later calls return it again
    /// until it stops waiting. Null means the plan is exhausted.
    /// </summary>
    private CoordinatedComponent? NextCoordinatedComponent(CoordinatedPlan plan, HashSet<string> suspended)
    {
        lock (_gate)
        {
            while (_coordinatedComponentCursor < plan.Components.Count)
            {
                var component = plan.Components[_coordinatedComponentCursor];
                if (component.Names.Any(name =>
                        !suspended.Contains(name)
                        && CoordinatedComponentWaitsOnLocked(component, name, plan.Targets)))
                {
                    return component;
                }

                _coordinatedComponentCursor++;
            }
        }

        return null;
    }
}
