using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// Moves the designer's approved changes onto a host's live model.
/// <remarks>
/// The reverse path's questions to the coordinator: which of the design's writes are still
/// pending when a checkpoint is taken, the holds a person's edits put on bound elements (native
/// dependencies, ties held until reverted, dependency edits in flight), the owned-field lap's
/// stand-downs, and what the saved-document recovery learns about seeded bindings.
/// </remarks>
public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    // ---- pending work of a batch, as a checkpoint capture sees it ----

    /// <summary>Whether the batch still has deletes of bound elements to carry out.</summary>
    public bool HasPendingBatchDeletions(ModelSnapshot snapshot) => PendingDeletesFor(snapshot).Count > 0;

    /// <summary>
    /// Whether any pending change removes something: a delete of a bound element or a rail
    /// retirement still in flight.
    /// </summary>
    public bool HasPendingRemovals(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
        {
            if (ActionableRailRetirementCountLocked(NonActionableNamesLocked(missingLevelWaitsAreWork: false)) > 0)
                return true;
        }
        return HasPendingBatchDeletions(snapshot);
    }

    /// <summary>
    /// Settles the batch's deletes that need no native write: a bound element that is already gone
    /// from the document is unbound as deleted. An element that still stands keeps its binding for
    /// the delete pass, which needs the write authority. Deletes are settled only for the document
    /// the prior checkpoint (when there is one) was accepted in.
    /// </summary>
    public IReadOnlyList<AppliedElement> SettleBatchDeletionsWithoutAuthority(
        ModelSnapshot snapshot,
        AcceptedCheckpoint? prior,
        Func<string, string?> nativeUniqueIdOf,
        string nativeDocumentKey)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(nativeUniqueIdOf);
        ArgumentException.ThrowIfNullOrEmpty(nativeDocumentKey);
        var settled = new List<AppliedElement>();
        if (prior is not null && !string.Equals(prior.DocumentKey, nativeDocumentKey, StringComparison.Ordinal))
            return settled;
        foreach (var name in PendingDeletesFor(snapshot))
        {
            if (nativeUniqueIdOf(name) is not null) continue;
            BoundElement? bound;
            lock (_gate) _applied.TryGetValue(name, out bound);
            if (bound is null) continue;
            DropPairing(name, bound.ElementId, bound.Command.Kind, ApplyOp.Deleted, settled, null);
            settled[^1] = settled[^1] with { WillRecreate = false };
            lock (_gate) _lifecycle.Remove(name);
            _inapplicableIntents?.ReportClean(name, DeleteIntentField);
        }
        if (settled.Count > 0)
            _log?.Invoke($"[apply] {settled.Count} pending delete(s) settled without a write: their elements are already gone");
        return settled;
    }

    /// <summary>The names the latest design still has writes pending for, as they stand now.</summary>
    public IReadOnlySet<string> PendingNamesNow(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return PendingNamesOf(LatestSnapshot ?? snapshot);
    }

    /// <summary>The names the batch's own design leaves with writes pending.</summary>
    public IReadOnlySet<string> PendingBatchNames(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return PendingNamesOf(snapshot);
    }

    /// <summary>
    /// Why a checkpoint may not be taken between passes, or null: a newer design arrived, a native
    /// pass is still open, or a coordinated change did not land in full.
    /// </summary>
    public string? SettleGap(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
        {
            if (!IsLatestLocked(snapshot)) return "A newer design arrived while the pass was writing it.";
            if (_nativePassOpen) return "A native pass is still writing this design.";
            return _coordinatedBatchGap;
        }
    }

    /// <summary>
    /// Why the design may not be accepted as fully applied, or null: the batch gap of the pass
    /// writing it, and no write of the design still pending.
    /// </summary>
    public string? AcceptanceGap(ModelSnapshot snapshot)
        => BatchAcceptanceGap(snapshot)
            ?? (PendingCount() > 0 ? "Native writes of this design are still pending." : null);

    // ---- destructive holds ----

    /// <summary>
    /// Looks again at the destructive holds due this run: each is read afresh (through its host
    /// when the element is re-derived from it), and a hold whose fresh evidence the accepted
    /// checkpoint grants is requalified and released. One look per run, as the warnings are.
    /// </summary>
    public IReadOnlyList<(DestructiveRequalification Held, bool Released)> RequalifyDestructiveHolds(
        Func<long, long[]> reDerivedFrom,
        Func<DestructiveRequalification, DestructiveRequalificationReading?> read)
    {
        ArgumentNullException.ThrowIfNull(reDerivedFrom);
        ArgumentNullException.ThrowIfNull(read);
        var outcome = new List<(DestructiveRequalification, bool)>();
        foreach (var (name, elementId, fields) in DestructiveHolds.TakeDue())
        {
            var hosts = reDerivedFrom(elementId);
            var owed = hosts.Length > 0
                ? hosts.Select(host => new DestructiveRequalification(name, host, fields, ReDerived: true))
                : [new DestructiveRequalification(name, elementId, fields, ReDerived: false)];
            foreach (var held in owed)
            {
                var reading = read(held);
                bool released = reading is { Evidence: { Length: > 0 } evidence }
                    && !string.IsNullOrEmpty(reading.NativeUniqueId);
                if (released)
                    DestructiveHolds.Requalify(name, reading!.NativeUniqueId, reading.Evidence, reading.Replacing ?? string.Empty);
                else
                    _log?.Invoke($"[apply] '{name}' stays held: the person's edit of [{string.Join(", ", fields)}] is not granted by the accepted checkpoint");
                outcome.Add((held, released));
            }
        }
        return outcome;
    }

    // ---- the owned-field lap and a person's edits ----

    /// <summary>
    /// Whether the owned-field lap stands down for a name: its delete is held, or a post a
    /// person's edit made for it is delivered and waits for the design that carries it.
    /// </summary>
    public bool ReconcileLapSkips(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        lock (_gate)
        {
            return HeldDeleteNamesLocked().Contains(name)
                || _deliveredDivergedPosts.Held(_latest?.BranchId, _latest?.ContentRevision, null).Contains(name);
        }
    }

    /// <summary>Whether a binding still carries a diverged verdict.</summary>
    public bool IsDivergedBinding(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        lock (_gate) return IsDivergedBindingLocked(name);
    }

    /// <summary>
    /// A person's change reached these elements: identity stamps the coordinator repaired on them
    /// are watched again. True when a repair was rearmed, so a forward pass is owed.
    /// </summary>
    public bool ObserveIdentityRepairHumanChanges(string? documentKey, IEnumerable<long> elementIds, bool isEcho)
    {
        ArgumentNullException.ThrowIfNull(elementIds);
        return IdentityRepairHost?.IdentityRepairs.ObserveHumanChanges(documentKey, elementIds, isEcho) ?? false;
    }

    /// <summary>
    /// The bound names a person's native dependency change holds in a document, as the reverse
    /// listener's census last read them; an empty set releases the document.
    /// </summary>
    public void SetDependencyHolds(string documentKey, IReadOnlyCollection<string> held)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentKey);
        ArgumentNullException.ThrowIfNull(held);
        lock (_gate)
        {
            if (held.Count == 0) _dependencyHolds.Remove(documentKey);
            else _dependencyHolds[documentKey] = new HashSet<string>(held, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Reports the elements a person's edit of a tie holds until it is reverted (one finding per
    /// relation) and clears the findings of those released.
    /// </summary>
    public void ReportHeldUntilReverted(HeldUntilRevertedChanges outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        if (_inapplicableIntents is null) return;
        foreach (var (name, ties) in outcome.Held)
            foreach (var finding in PersonEditTieFinding.For(name, ties))
                _inapplicableIntents.Report(finding);
        foreach (var name in outcome.Released)
            foreach (var field in PersonEditTieFinding.Fields)
                _inapplicableIntents.ReportClean(name, field);
    }

    /// <summary>
    /// Hands the names a person's dependency edit released to the post that carries the edit: they
    /// stay held until that post is delivered and concluded. Null when nothing was handed over.
    /// </summary>
    public DependencyEditPost? HoldDependencyEditsForPost(IReadOnlyCollection<string> released)
    {
        ArgumentNullException.ThrowIfNull(released);
        if (released.Count == 0) return null;
        lock (_gate)
        {
            var targets = released
                .Select(name => _applied.TryGetValue(name, out var bound)
                    ? new DependencyEditPost.Target(bound.DocumentKey ?? _activeDocumentKey ?? string.Empty,
                        bound.ElementId, bound.UniqueId, name)
                    : new DependencyEditPost.Target(_activeDocumentKey ?? string.Empty, null, null, name))
                .ToArray();
            var post = new DependencyEditPost(targets);
            _dependencyEditPosts.Add(post);
            return post;
        }
    }

    /// <summary>
    /// The post that carried a person's dependency edit concluded: its hold ends, and it is
    /// forgotten once nothing of it waits for the design.
    /// </summary>
    public void DependencyEditPostConcluded(DependencyEditPost post, HumanEditConclusion outcome)
    {
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(outcome);
        post.Conclude(outcome);
        lock (_gate)
        {
            if (!post.IsHeld(_latest?.BranchId ?? string.Empty, _latest?.ContentRevision))
                _dependencyEditPosts.Remove(post);
        }
    }

    // ---- what the saved-document recovery learns about seeded bindings ----

    /// <summary>
    /// The design's room fields for a room bound under this identity to this element, for judging
    /// whether a reading still holds them; null when the binding moved or the design has no room
    /// by that name.
    /// </summary>
    public RoomDesignFields? RoomFieldsForRecovery(ElementBindingIdentity identity, long elementId)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ModelSnapshot? design;
        WireEntity? entity;
        lock (_gate)
        {
            design = _latest;
            if (design is null
                || !_applied.TryGetValue(identity.SourceName, out var bound)
                || bound.ElementId != elementId)
                return null;
            entity = RefusalIndexLocked(design).GetValueOrDefault(identity.SourceName);
        }
        if (entity is null) return null;
        return ForwardTranslator.CommandsBySourceName(design).GetValueOrDefault(identity.SourceName) is CreateRoomCommand room
            ? new RoomDesignFields(room.Name, entity.Data)
            : null;
    }

    /// <summary>
    /// A binding seeded from the document can no longer be trusted (its stamp did not read back,
    /// or the recovery judged it): it goes back to an unknown baseline, so the next judgment reads
    /// it before anything is written. The reverse read is asked for unless the recovery alone
    /// distrusts it, which reads it itself.
    /// </summary>
    public void DistrustSeededBinding(string name, bool byRecoveryOnly)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        lock (_gate)
        {
            if (!_applied.TryGetValue(name, out var binding)) return;
            if (binding.Command is not UnknownBaselineCommand)
                WriteBindingLocked(name, binding with
                {
                    Command = new UnknownBaselineCommand(name, binding.Command.Kind,
                        CommandFingerprint.Compute(binding.FingerprintedCommand)),
                });
        }
        DistrustBinding(name, askTheReverseRead: !byRecoveryOnly, DivergenceOrigin.PersonsPost);
    }

    /// <summary>
    /// An owned room the document holds unplaced: it waits for its boundary, and a landed wall or
    /// separator wakes it like any room Revit could not place.
    /// </summary>
    public void ObserveUnplacedOwnedRoom(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        lock (_gate)
        {
            if (_applied.ContainsKey(name)) _roomsAwaitingBoundary.Add(name);
        }
    }

    // ---- helpers ----

    /// <summary>The effective deletes of bound, actionable names for this design.</summary>
    private IReadOnlyList<string> PendingDeletesFor(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        HashSet<string> bound;
        HashSet<string> suspended;
        Func<string, bool> actionable;
        WalkKey key;
        lock (_gate)
        {
            bound = new HashSet<string>(_applied.Keys, StringComparer.Ordinal);
            suspended = NonActionableNamesLocked(missingLevelWaitsAreWork: false);
            actionable = ActionableBoundNameLocked();
            key = CurrentWalkKeyLocked(DocumentMismatch(_homeDocumentKey, _activeDocumentKey));
        }
        return EffectiveDeletesForPass(key, snapshot, bound)
            .Where(name => bound.Contains(name) && !suspended.Contains(name) && actionable(name))
            .ToArray();
    }

    /// <summary>Every name with a create, update, delete or rail retirement pending for the design.</summary>
    private IReadOnlySet<string> PendingNamesOf(ModelSnapshot snapshot)
    {
        HashSet<string> suspended;
        HashSet<string> bound;
        Dictionary<string, IElementCommand> appliedCommands;
        Func<string, bool> actionable;
        WalkKey key;
        var names = new HashSet<string>(StringComparer.Ordinal);
        lock (_gate)
        {
            suspended = NonActionableNamesLocked(missingLevelWaitsAreWork: false);
            bound = new HashSet<string>(_applied.Keys, StringComparer.Ordinal);
            appliedCommands = _applied.ToDictionary(pair => pair.Key, pair => pair.Value.Command, StringComparer.Ordinal);
            actionable = ActionableBoundNameLocked();
            key = CurrentWalkKeyLocked(DocumentMismatch(_homeDocumentKey, _activeDocumentKey));
            names.UnionWith(_pendingRailRetirements.Keys.Where(name => !suspended.Contains(name)));
        }
        names.UnionWith(ElementsToCreateForPass(key, snapshot, bound)
            .Where(command => !suspended.Contains(command.SourceName)).Select(command => command.SourceName));
        names.UnionWith(ElementsToUpdateForPass(key, snapshot, appliedCommands)
            .Where(update => !suspended.Contains(update.Name) && actionable(update.Name)).Select(update => update.Name));
        names.UnionWith(EffectiveDeletesForPass(key, snapshot, bound)
            .Where(name => !suspended.Contains(name) && actionable(name)));
        return names;
    }
}
