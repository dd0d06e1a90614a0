/*
 * Handles one partial slice of the forward-apply coordinator: end-of-pass progress bookkeeping,
 * restoring a checkpoint's pending deletions as bindings, holding an incomplete proposal, and
 * computing the native writes and queued changes still owed to the latest design. It also tracks
 * synced phases and pins against the current design, and decides when incoming snapshots are
 * refused by quarantine. Every shared field is read or written under _gate. Several public methods
 * copy that state under the lock, do the heavy walk outside it, and then check currency again,
 * either by throwing, by retrying, or by revalidating in a second locked call.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>
    /// Ends a pass by updating the streak of consecutive passes with no net change, reporting aged
    /// deferrals, recording the outcome, and reconciling the divergence finding from the streak's
    /// old and new values.
    /// </summary>
    private void CompletePassProgress(
        bool hasActiveDocument,
        bool guardStateChanged,
        IReadOnlyList<AppliedElement> applied,
        bool attemptedAny,
        PassDeadline deadline,
        bool pinWorkPending,
        List<IElementCommand> transientDefers,
        List<IElementCommand> updateDefers,
        long passGeneration,
        TimeSpan passStarted)
    {
        // With no active document the pass is recorded as unchanged, and the streak counter,
        // deferral reports and divergence reconciliation are all skipped.
        if (!hasActiveDocument)
        {
            RecordPassOutcome(ForwardApplyReport.NativeWriteCount(applied), false, _clock.Now - passStarted);
            return;
        }
        var changed = HasChangedThisPass(guardStateChanged, applied);
        // A waiver is only considered for an unchanged pass, and deadline expiry is judged against
        // the clock at this moment rather than at pass start.
        var strikeWaived = !changed && NoNetChangeStrikeWaived(attemptedAny, deadline.Expired(_clock.Now), pinWorkPending);
        int before, after;
        // The read and write of the streak happen under one lock so two finishing passes cannot
        // both see the same old value. Example: with before = 2, an unchanged unwaived pass gives
        // 3, a waived one keeps 2, and any change resets it to 0.
        lock (_gate)
        {
            before = _noNetChangePasses;
            after = changed ? 0 : before + (strikeWaived ? 0 : 1);
            _noNetChangePasses = after;
        }
        // hasActiveDocument is always true here because the false case returned above.
        ReportAgedTransientDefers(transientDefers, passGeneration, hasActiveDocument);
        ReportAgedTransientDefers(updateDefers, passGeneration, hasActiveDocument);
        RecordPassOutcome(ForwardApplyReport.NativeWriteCount(applied), changed, _clock.Now - passStarted);
        // Both values are passed so reconciliation can react to the transition, such as the streak
        // being reset to 0.
        ReconcileDivergenceFinding(before, after);
    }

    /// <summary>Rebinds the checkpoint's pending deletions to their live native elements. Every entry
    /// must carry exact owned native evidence, or nothing is restored.</summary>
    public IReadOnlyList<ReconciledBinding> RestorePendingDeletions(
        AcceptedCheckpoint checkpoint,
        ModelSnapshot target,
        IReadOnlyDictionary<string, AppliedBaselineRecord> baselines,
        IReadOnlyDictionary<string, long> liveIdsByNativeUniqueId,
        IReadOnlyDictionary<string, string> liveDestructiveEvidenceByNativeUniqueId,
        string documentKey,
        string nativeDocumentKey)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(baselines);
        ArgumentNullException.ThrowIfNull(liveIdsByNativeUniqueId);
        ArgumentNullException.ThrowIfNull(liveDestructiveEvidenceByNativeUniqueId);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(nativeDocumentKey);
        // Proof checks and binding writes share one lock so the bound-element maps cannot change
        // between proving an entry and writing its binding.
        lock (_gate)
        {
            // The checkpoint is matched against the native document key, while the bindings
            // written below use documentKey.
            if (checkpoint.DocumentKey != nativeDocumentKey)
                throw new InvalidOperationException("Pending deletions belong to a different native document.");
            RequireNativeAcceptanceAuthority(target, documentKey);
            var accepted = checkpoint.Snapshot;
            // Target must still be the latest design, by reference or by the same base hash,
            // project and branch. The accepted snapshot must also be on the target's project and
            // branch.
            if (!IsLatestLocked(target) || accepted.ProjectId != target.ProjectId || accepted.BranchId != target.BranchId)
                throw new InvalidOperationException("Pending deletions require the current design of their accepted project and branch.");
            // An empty checkpoint returns before any design commands are computed.
            if (checkpoint.PendingDeletions.Count == 0)
                return [];

            // Design uid to source name for everything the accepted design creates.
            var namesByUid = DesignCommandsFor(accepted).CreateNames
                .Select(name => (Name: name, Uid: ElementBindingIdentity.UidForSnapshot(accepted, name)))
                .Where(pair => !string.IsNullOrEmpty(pair.Uid))
                .ToDictionary(pair => pair.Uid, pair => pair.Name, StringComparer.Ordinal);
            // An element id claimed by more than one baseline proves nothing about any of them.
            var sharedElementIds = baselines.Values
                .GroupBy(record => record.ElementId)
                .Where(group => group.Skip(1).Any())
                .Select(group => group.Key)
                .ToHashSet();

            // Every entry is proven before anything is written, so one failing entry throws and
            // leaves no binding restored.
            var restored = new List<ReconciledBinding>();
            foreach (var entry in checkpoint.PendingDeletions)
            {
                // A native unique id missing from the live map leaves elementId at 0, which the
                // proof rejects because it requires a positive id.
                liveIdsByNativeUniqueId.TryGetValue(entry.NativeUniqueId, out var elementId);
                // If no baseline sits under the entry's source name, the entry's design uid is
                // mapped to the accepted design's create name and the baseline is looked up under
                // that name. If both lookups miss, baseline stays null and the proof fails.
                if (!baselines.TryGetValue(entry.SourceName, out var baseline)
                    && entry.DesignUid is { Length: > 0 } uid
                    && namesByUid.TryGetValue(uid, out var designName))
                    baselines.TryGetValue(designName, out baseline);
                // Example: if two baselines both record element 42, an entry resolving to 42
                // throws even when its own proof would hold.
                if (sharedElementIds.Contains(elementId)
                    || !HasExactPendingRootProof(entry, baseline, elementId, liveDestructiveEvidenceByNativeUniqueId, documentKey))
                    throw new InvalidOperationException($"Pending deletion '{entry.SourceName}' has no exact owned native evidence.");
                restored.Add(new ReconciledBinding(
                    entry.SourceName,
                    elementId,
                    new AcceptedPendingDeletionCommand(entry.SourceName, entry.AppliedFingerprint, entry.BindingIdentity, entry.DesignUid, entry.NativeUniqueId)));
            }

            // Second phase: each binding is written only after all entries have passed.
            foreach (var binding in restored)
            {
                var command = (AcceptedPendingDeletionCommand)binding.Command;
                // Any checkpoint collision recorded for this IFC global id is dropped before the
                // binding that claims the id is written.
                ForgetCheckpointCollisionLocked(command.Identity.IfcGlobalId);
                WriteBindingLocked(binding.SourceName, new BoundElement(
                    binding.ElementId,
                    command,
                    documentKey,
                    command.NativeUniqueId,
                    false,
                    false,
                    null,
                    command.DesignUid,
                    target.ProjectId,
                    new IdentityStampValues(command.Identity.IfcGlobalId, binding.SourceName, command.DesignUid)));
            }
            // Rekeying runs against the accepted snapshot, and only when at least one binding was
            // written.
            if (restored.Count > 0)
                RekeyBindingsLocked(accepted);
            return restored;
        }
    }

    /// <summary>
    /// Each clause must hold: an owned, supported entry, and a baseline that is not adopted, not
    /// refused and not stamp pending, with the same fingerprint in a known or previous-checkpoint
    /// format. The element id must be positive and equal the baseline's, the live evidence string
    /// must equal the checkpoint's exactly, and the id must resolve back to the same native unique
    /// id. The name must not be applied yet and the element must not be bound in this document, unless
    /// the binding is the one an earlier restore made (a reconcile run again after a failed pass). A
    /// null baseline fails.
    /// </summary>
    private bool HasExactPendingRootProof(
        NativeCheckpointEntry entry,
        AppliedBaselineRecord? baseline,
        long elementId,
        IReadOnlyDictionary<string, string> destructiveEvidence,
        string documentKey)
        => entry.Owned
            && entry.Supported
            && baseline is { Adopted: false, Refused: null, StampPending: false }
            && baseline.Fingerprint == entry.AppliedFingerprint
            && (CommandFingerprint.IsKnownVersion(baseline.Fingerprint)
                || CommandFingerprint.IsPreviousCheckpointFingerprint(baseline.Fingerprint))
            && elementId > 0
            && elementId == baseline.ElementId
            && entry.DestructiveEvidenceJson is not null
            && destructiveEvidence.TryGetValue(entry.NativeUniqueId, out var evidence)
            && evidence == entry.DestructiveEvidenceJson
            && _creator.TryGetUniqueId(elementId) == entry.NativeUniqueId
            && (_applied.TryGetValue(entry.SourceName, out var bound)
                ? bound is { Command: AcceptedPendingDeletionCommand own } && own.NativeUniqueId == entry.NativeUniqueId
                    && bound.ElementId == elementId && bound.DocumentKey == documentKey
                    && _boundNamesByElement[(elementId, documentKey)].Count == 1
                : !_boundNamesByElement.ContainsKey((elementId, documentKey)));

    /// <summary>
    /// Reads shared fields without locking, so callers must hold _gate. It does not clear a stale
    /// hold; it only reports that the hold no longer counts for the active document and latest
    /// design.
    /// </summary>
    private bool CurrentProposalParkedLocked
        => _incompleteProposalHold is { } hold
            && hold.Item2 == _activeDocumentKey
            && IsLatestLocked(hold.Item1);

    /// <summary>
    /// Replaces any earlier hold. Returns false without touching the existing hold when the
    /// document is not active or the snapshot is superseded.
    /// </summary>
    public bool HoldIncompleteProposal(ModelSnapshot snapshot, string documentKey, string authorization)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(authorization);
        lock (_gate)
        {
            // This check runs under the same lock as the write, so a hold is never stored for a
            // design that was already superseded when it was set.
            if (documentKey != _activeDocumentKey || !IsLatestLocked(snapshot))
                return false;
            _incompleteProposalHold = (snapshot, documentKey, authorization);
            return true;
        }
    }

    /// <summary>
    /// Answers whether this document and authorization still own a valid hold, and may release the
    /// hold as a side effect.
    /// </summary>
    public bool HoldsIncompleteProposal(string documentKey, string authorization)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(authorization);
        lock (_gate)
        {
            // A hold for another document, a non-active document, or a different project is left
            // in place and just reported as absent. Only the same-project cases below can clear
            // it.
            if (_incompleteProposalHold is not { } hold
                || hold.Item2 != documentKey
                || documentKey != _activeDocumentKey
                || _latest?.ProjectId != hold.Item1.ProjectId)
                return false;
            if (hold.Item3 == authorization && IsLatestLocked(hold.Item1))
                return true;
            // Another authorization or a superseded design releases the hold.
            _incompleteProposalHold = null;
            return false;
        }
    }

    /// <summary>
    /// The public path never counts waits on missing levels as work.
    /// </summary>
    public IReadOnlyList<IElementCommand> PendingNativeWrites(ModelSnapshot snapshot)
        => PendingNativeWrites(snapshot, missingLevelWaitsAreWork: false);

    /// <summary>
    /// Returns the create and update commands the walk would write for this snapshot, after
    /// removing suspended names.
    /// </summary>
    private IReadOnlyList<IElementCommand> PendingNativeWrites(ModelSnapshot snapshot, bool missingLevelWaitsAreWork)
    {
        HashSet<string> suspended;
        Func<string, bool> actionable;
        HashSet<string> currentApplied;
        Dictionary<string, IElementCommand> appliedCommands;
        WalkKey key;
        lock (_gate)
        {
            // Superseded designs throw here instead of returning a stale list, because the walk
            // below would otherwise compute writes for an old design.
            if (!IsLatestLocked(snapshot))
                throw new NativePassIncompleteException("A newer design arrived while the pass was writing it.");
            // Copies of the applied names and commands let the walk run outside the lock.
            currentApplied = new HashSet<string>(_applied.Keys, StringComparer.Ordinal);
            appliedCommands = _applied.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Command,
                StringComparer.Ordinal);
            suspended = NonActionableNamesLocked(missingLevelWaitsAreWork);
            actionable = ActionableBoundNameLocked();
            // The walk key takes in whether the home and active documents differ, so the walk
            // depends on that mismatch.
            key = CurrentWalkKeyLocked(DocumentMismatch(_homeDocumentKey, _activeDocumentKey));
        }
        // Creates are filtered only by suspension, while updates must also name an actionable
        // bound element. Creates come first in the result.
        return ElementsToCreateForPass(key, snapshot, currentApplied)
            .Where(command => !suspended.Contains(command.SourceName))
            .Concat(ElementsToUpdateForPass(key, snapshot, appliedCommands)
                .Where(update => !suspended.Contains(update.Name) && actionable(update.Name))
                .Select(update => update.Command))
            .ToArray();
    }

    public bool IsCurrentSnapshot(ModelSnapshot snapshot)
        => SupersededGap(snapshot) is null;

    /// <summary>
    /// Returns null while current, otherwise the same message the pass throws when superseded.
    /// </summary>
    public string? SupersededGap(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
            return IsLatestLocked(snapshot) ? null : "A newer design arrived while the pass was writing it.";
    }

    /// <summary>
    /// With no latest snapshot, nothing is latest.
    /// </summary>
    private bool IsLatestLocked(ModelSnapshot snapshot)
    {
        var latest = _latest;
        return latest is not null
            && (ReferenceEquals(snapshot, latest) || SameDesign(snapshot, latest));
    }

    /// <summary>
    /// Two snapshots with an empty base hash are never the same design, even with equal project and
    /// branch. IsLatestLocked still accepts them by reference equality.
    /// </summary>
    internal static bool SameDesign(ModelSnapshot one, ModelSnapshot other)
        => !string.IsNullOrEmpty(one.BaseHash)
            && string.Equals(one.BaseHash, other.BaseHash, StringComparison.Ordinal)
            && string.Equals(one.ProjectId, other.ProjectId, StringComparison.Ordinal)
            && string.Equals(one.BranchId, other.BranchId, StringComparison.Ordinal);

    /// <summary>Current snapshot's project phase list, or null with no snapshot.</summary>
    public IReadOnlyList<string>? DesignProjectPhases
    {
        // Null both before any snapshot arrives and when the snapshot carries no phase list.
        get
        {
            lock (_gate)
                return _latest?.ProjectPhases;
        }
    }

    /// <summary>Design phases for a binding key, or unstated with no current snapshot.</summary>
    public PhaseNames DesignPhasesFor(string bindingKey)
    {
        // Falls back to Unstated both when there is no snapshot and when the design states nothing
        // for this key.
        ArgumentNullException.ThrowIfNull(bindingKey);
        lock (_gate)
            return DesignPhasesLocked()?.For(bindingKey) ?? PhaseNames.Unstated;
    }

    /// <summary>Phases last recorded as synced for the element in the document, or null with no record.</summary>
    public PhaseNames? SyncedPhasesFor(string? documentKey, string bindingKey)
    {
        // A null document returns null without taking the lock.
        ArgumentNullException.ThrowIfNull(bindingKey);
        if (documentKey is null) return null;
        lock (_gate)
            return _syncedPhases.GetValueOrDefault((documentKey, NameForLocked(bindingKey)));
    }

    /// <summary>
    /// Overwrites any earlier record for the same document and name. A null document is silently
    /// ignored.
    /// </summary>
    public void RecordSyncedPhases(string? documentKey, string bindingKey, PhaseNames live)
    {
        ArgumentNullException.ThrowIfNull(bindingKey);
        ArgumentNullException.ThrowIfNull(live);
        if (documentKey is null) return;
        lock (_gate)
            _syncedPhases[(documentKey, NameForLocked(bindingKey))] = live;
    }

    /// <summary>The names the design states phases for, plus the names this document has
    /// recorded synced phases for.</summary>
    public IReadOnlyCollection<string> PhaseReconcileNames(string documentKey)
    {
        // Includes names synced in this document that the design no longer mentions, so they can
        // still be reconciled.
        lock (_gate)
        {
            var names = new HashSet<string>();
            foreach (var name in DesignPhasesLocked()?.ByName.Keys ?? [])
                names.Add(name);
            names.UnionWith(_syncedPhases.Keys.Where(k => k.DocumentKey == documentKey).Select(k => k.Name));
            return names;
        }
    }

    /// <summary>
    /// No phase work while the active binding refuses sync or no snapshot exists.
    /// </summary>
    public bool HasPhaseWork()
    {
        lock (_gate)
        {
            if (_activeBinding.RefusesSync || DesignPhasesLocked() is not { } phases)
                return false;
            // Before anything is reconciled, the covered value is null, so there is work only if
            // the design states phases for some name.
            return !SamePhases(phases, _phasesReconciledAsOf);
        }
    }

    /// <summary>
    /// Stores null when there is no snapshot, which makes the next comparison treat any non-empty
    /// design as new work.
    /// </summary>
    public void MarkPhasesReconciled()
    {
        lock (_gate)
            _phasesReconciledAsOf = DesignPhasesLocked();
    }

    /// <summary>
    /// Equal counts plus every current entry found with an equal value means the maps match
    /// exactly. A null covered value matches only a design that states no phases.
    /// </summary>
    private static bool SamePhases(DesignPhases current, DesignPhases? covered)
        => covered is not null
            ? current.ByName.Count == covered.ByName.Count
                && current.ByName.All(pair => covered.ByName.TryGetValue(pair.Key, out var earlier) && earlier == pair.Value)
            : current.ByName.Count == 0;

    /// <summary>
    /// The cache is keyed by snapshot reference, so a new snapshot object is translated again even
    /// when it carries the same design.
    /// </summary>
    private DesignPhases? DesignPhasesLocked()
    {
        var latest = _latest;
        if (latest is null)
            return null;
        if (_designPhases is not { } cached || !ReferenceEquals(cached.Snapshot, latest))
        {
            cached = (latest, ForwardTranslator.DesignPhasesOf(latest));
            _designPhases = cached;
        }
        return cached.Phases;
    }

    /// <summary>
    /// Binding keys are first read as IFC global ids in the design. A key the design does not know
    /// falls back to the source name of the bound element.
    /// </summary>
    private string NameForLocked(string bindingKey)
        => DesignPhasesLocked()?.NameByIfcGlobalId.GetValueOrDefault(bindingKey)
            ?? BoundSourceNameLocked(bindingKey);

    /// <summary>
    /// Requires a Bound state and a non-blank project id that matches the bound project exactly
    /// (ordinal comparison).
    /// </summary>
    public static bool BindingAccepts(DocumentBinding binding, string projectId)
    {
        ArgumentNullException.ThrowIfNull(binding);
        return binding.State == DocumentBindingState.Bound
            && !string.IsNullOrWhiteSpace(projectId)
            && string.Equals(projectId, binding.BoundProjectId, StringComparison.Ordinal);
    }

    /// <summary>True while the home document is the active one, its binding is still unbound, and a
    /// project is expected, either from the session or from the current snapshot.</summary>
    public bool AwaitsProjectConnection(string sessionProjectId)
    {
        lock (_gate)
            return AwaitsProjectConnectionLocked(sessionProjectId);
    }


    /// <summary>
    /// Reads shared fields without locking, so callers hold _gate.
    /// </summary>
    private bool AwaitsProjectConnectionLocked(string sessionProjectId)
    {
        // A non-blank session project wins. Otherwise the required pass snapshot is preferred over
        // the latest one.
        var expectedProject = !string.IsNullOrWhiteSpace(sessionProjectId)
            ? sessionProjectId
            : (_requiredPassSnapshot ?? _latest)?.ProjectId;
        return _homeDocumentKey is not null
            && string.Equals(_homeDocumentKey, _activeDocumentKey, StringComparison.Ordinal)
            && _activeBinding.State == DocumentBindingState.Unstamped
            && !string.IsNullOrWhiteSpace(expectedProject);
    }

    /// <summary>
    /// Chooses the attempted snapshot, then the required pass snapshot, then the latest. The lock
    /// is released before HoldIncompleteProposal, which retakes it and checks again that the choice
    /// is current and its document active.
    /// </summary>
    public bool ParkFailedProposal(ModelSnapshot? attempted, string documentKey, string authorization)
    {
        ModelSnapshot current;
        lock (_gate)
            current = attempted ?? _requiredPassSnapshot ?? _latest!;
        // The null check covers the case where no snapshot of any kind exists.
        return current is not null && HoldIncompleteProposal(current, documentKey, authorization);
    }

    /// <summary>
    /// Two refusal modes. An active revision quarantine refuses same-project snapshots at or below
    /// the quarantined revision. Otherwise a raised barrier refuses snapshots whose base hash
    /// equals the quarantined one. Each refusal is counted.
    /// </summary>
    private bool RefuseQuarantinedContent(ModelSnapshot model)
    {
        if (_quarantinedDslRevision is { } first)
        {
            // Snapshots of other projects pass. A missing quarantined project key compares as the
            // empty key, which ProjectKey gives to snapshots with a blank project id.
            if (!string.Equals(ProjectKey(model), _quarantinedProjectKey ?? "", StringComparison.Ordinal))
                return false;
            // Example: with first = 5, revision 6 passes while revisions 5 and 4 are refused. A
            // snapshot with no revision is also refused.
            if (model.DslRevision is { } revision && revision > first)
                return false;
            _staleSnapshotsRefused++;
            return true;
        }
        if (!_barrierUp || !string.Equals(model.BaseHash, _quarantinedBaseHash, StringComparison.Ordinal))
            return false;
        _staleSnapshotsRefused++;
        return true;
    }

    /// <summary>Records the newest observed source revision for its project.</summary>
    private void RecordSourceRevision(ModelSnapshot model)
    {
        // Snapshots without a revision leave the record untouched.
        if (model.DslRevision is not { } revision)
            return;
        var identity = ProjectKey(model);
        // Example: with 7 already seen, an incoming 5 keeps 7, and an incoming 9 stores 9.
        _observedSourceRevisions[identity] = _observedSourceRevisions.TryGetValue(identity, out var seen)
            && seen >= revision
                ? seen
                : revision;
    }

    private void RecordOutgoingIdentity(ModelSnapshot model)
    {
        // The project key is always overwritten, but the base hash only by a non-empty one, so the
        // last non-empty hash survives.
        _lastObservedProjectKey = ProjectKey(model);
        if (!string.IsNullOrEmpty(model.BaseHash))
            _lastObservedBaseHash = model.BaseHash;
    }

    /// <summary>
    /// Does nothing unless the barrier is up. Lowering it always clears the barrier and its base
    /// hash.
    /// </summary>
    private void LowerFreshDocumentBarrier(ModelSnapshot model)
    {
        if (!_barrierUp)
            return;
        _barrierUp = false;
        _quarantinedBaseHash = null;
        // A revision quarantine on a different project survives. Only a snapshot of the
        // quarantined project, or a quarantine with no project key, clears it completely.
        if (_quarantinedProjectKey is { } quarantinedProject
            && !string.Equals(ProjectKey(model), quarantinedProject, StringComparison.Ordinal))
            return;
        ClearQuarantine();
    }

    private void ClearQuarantine()
    {
        _quarantinedDslRevision = null;
        _quarantinedProjectKey = null;
        _quarantinedBaseHash = null;
        _quarantineDocumentKey = null;
    }

    /// <summary>
    /// Blank project ids all map to one empty key, which is shared with the quarantine comparison.
    /// </summary>
    private static string ProjectKey(ModelSnapshot model)
        => string.IsNullOrWhiteSpace(model.ProjectId) ? "" : model.ProjectId;

    /// <summary>True when the incoming root facts are exactly the snapshot's held pairs: any
    /// difference OR loss counts as a change.</summary>
    private static bool SameRootFacts(IReadOnlyDictionary<string, string> incoming, ModelSnapshot? previous)
        => previous is null
            ? incoming.Count == 0
            : ProjectInformationCarriers.FromSnapshot(previous) is var held
                && held.Count == incoming.Count
                && incoming.All(pair => held.TryGetValue(pair.Key, out var kept) && string.Equals(kept, pair.Value, StringComparison.Ordinal));

    /// <summary>
    /// Keys levels by name, a provisioning key derived from elevation, and building-story flag. The
    /// set drops duplicate keys, and a null model gives an empty set.
    /// </summary>
    private static HashSet<(string Name, long ElevationMm, bool IsBuildingStory)> LevelKeys(ModelSnapshot? model)
        => model is null
            ? []
            : [.. ForwardTranslator.LevelsToProvision(model)
                .Select(s => (s.Name.Value, ViewProvisionPlan.LevelProvisionKey(s.ElevationMeters), s.IsBuildingStory))];

    /// <summary>
    /// Desired pins are worked out before this method's lock, because CurrentDesiredPins takes the
    /// lock itself.
    /// </summary>
    public bool HasPinWork()
    {
        var desired = CurrentDesiredPins();
        DesiredPins? synced;
        bool refuses;
        lock (_gate)
        {
            synced = _pinSyncedAsOf;
            refuses = _activeBinding.RefusesSync;
        }
        // A design that pins nothing never counts as pin work, whatever was synced before.
        return !refuses && desired.PinnedByName.Count > 0 && !PinIntentCoveredBy(desired, synced);
    }

    /// <summary>Desired pin state for the current snapshot, with the names that must stay untouched.
    /// Recomputed when the snapshot changes while it is being worked out.</summary>
    public DesiredPins CurrentDesiredPins()
    {
        // Retries until the snapshot key is unchanged across the computation, so the result always
        // matches one snapshot.
        while (true)
        {
            ModelSnapshot? snapshot;
            SnapshotKey initialKey;
            lock (_gate)
            {
                snapshot = _latest;
                initialKey = CurrentSnapshotKeyLocked();
            }
            if (snapshot is null)
                return DesiredPins.None;
            // Computed outside the lock, so the snapshot may be replaced meanwhile and the check
            // below detects that.
            var desired = DesiredPinsForPass(initialKey, snapshot);
            lock (_gate)
            {
                if (CurrentSnapshotKeyLocked() != initialKey)
                    continue;
                // Untouchable names are read under the same lock as the currency check, so they
                // belong to the same snapshot as the pins.
                return desired with
                {
                    Untouchable = UntouchableNamesLocked(HeldFields.None),
                };
            }
        }
    }

    /// <summary>
    /// Stores the given object itself. HasPinWork later compares the current desired pins against
    /// it.
    /// </summary>
    public void MarkPinsSynced(DesiredPins synced)
    {
        ArgumentNullException.ThrowIfNull(synced);
        lock (_gate)
            _pinSyncedAsOf = synced;
    }

    /// <summary>True when the earlier intent pins exactly the current names and its untouchable
    /// names are all still untouchable now.</summary>
    public static bool PinIntentCoveredBy(DesiredPins current, DesiredPins? lapIntent)
    {
        // Null earlier intent is never covered. The current state may add untouchable names, but
        // must not drop any the earlier intent had.
        ArgumentNullException.ThrowIfNull(current);
        return lapIntent is not null
            && PinMapsEqual(current.PinnedByName, lapIntent.PinnedByName)
            && lapIntent.Untouchable.IsSubsetOf(current.Untouchable);
    }

    /// <summary>
    /// Example: {A: true} and {A: false} differ by value, and {A: true} and {A: true, B: true}
    /// differ by count.
    /// </summary>
    private static bool PinMapsEqual(IReadOnlyDictionary<string, bool> a, IReadOnlyDictionary<string, bool> b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        foreach (var (key, value) in a)
            if (!b.TryGetValue(key, out var other) || other != value) return false;
        return true;
    }

    /// <summary>Queued changes against the LATEST snapshot: declared intent a settled walk left
    /// unfulfilled.</summary>
    public int PendingCount()
    {
        ModelSnapshot? snapshot;
        HashSet<string> suspended;
        HashSet<string> currentApplied;
        Dictionary<string, IElementCommand> appliedCommands;
        int railRetirements;
        Func<string, bool> actionable;
        WalkKey key;
        lock (_gate)
        {
            snapshot = _latest;
            suspended = NonActionableNamesLocked(missingLevelWaitsAreWork: false);
            currentApplied = new HashSet<string>(_applied.Keys, StringComparer.Ordinal);
            appliedCommands = _applied.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.Command,
                StringComparer.Ordinal);
            // Rail retirements are counted under the lock against the same suspended set the walk
            // filters with.
            railRetirements = ActionableRailRetirementCountLocked(suspended);
            actionable = ActionableBoundNameLocked();
            key = CurrentWalkKeyLocked(DocumentMismatch(_homeDocumentKey, _activeDocumentKey));
        }
        // With no snapshot, only rail retirements are queued. The count still goes through
        // RecordQueuedChangeCount, which records it before it is returned.
        if (snapshot is null)
            return RecordQueuedChangeCount(railRetirements);
        // Same selection the walk applies.
        return RecordQueuedChangeCount(railRetirements
            + ElementsToCreateForPass(key, snapshot, currentApplied).Count(c => !suspended.Contains(c.SourceName))
            + ElementsToUpdateForPass(key, snapshot, appliedCommands).Count(u => !suspended.Contains(u.Name) && actionable(u.Name))
            + EffectiveDeletesForPass(key, snapshot, currentApplied).Count(n => !suspended.Contains(n) && actionable(n)));
    }

    /// <summary>
    /// Counts the blocked names under the lock. The optional host blockers are handed on to
    /// BlockedNamesLocked.
    /// </summary>
    public int BlockedCount(IEnumerable<string>? hostBlockers = null)
    {
        lock (_gate)
            return BlockedNamesLocked(hostBlockers).Count;
    }
}
