using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The apply host's reads and the update cycle of one design: what the pass persists and
/// reports, which names a pass may write metadata or lines to, and when the design counts as
/// materialized in the document.
/// </summary>
public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    /// <summary>The design whose update is open (begun and not yet completed), or null.</summary>
    private ModelSnapshot? _updating;

    // ---- the update cycle of one design ----

    /// <summary>
    /// A design with work begins its update: the machine goes to Working and the design is the one
    /// a completion must name. A design that is no longer the latest begins nothing.
    /// </summary>
    public void BeginUpdate(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        lock (_gate)
        {
            if (!IsLatestLocked(model)) return;
            _updateState = NativeUpdateMachine.Next(_updateState, NativeUpdateEvent.Begin);
            _updating = model;
        }
    }

    /// <summary>
    /// Whether the open update of this design still owes a pass that can complete it: begun, not
    /// completed, and not parked on blocked elements alone (those wait for a change).
    /// </summary>
    public bool NeedsUpdateCompletionPass(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
        {
            return _updating is { } updating
                && (ReferenceEquals(updating, snapshot) || SameDesign(updating, snapshot))
                && IsLatestLocked(snapshot)
                && _updateState is NativeUpdateState.Working or NativeUpdateState.Attention;
        }
    }

    /// <summary>
    /// After each pass: a pass that asked for another left work (Attention); one that did not, while
    /// elements or levels stay blocked, left only blocked work (BlockedPattern). An idle machine
    /// stays idle.
    /// </summary>
    public void SettleUpdateAfterPass(bool requestedNext, IReadOnlySet<string> levelBlocked)
    {
        ArgumentNullException.ThrowIfNull(levelBlocked);
        lock (_gate)
        {
            if (requestedNext)
                _updateState = NativeUpdateMachine.Next(_updateState, NativeUpdateEvent.PassLeftWork);
            else if (levelBlocked.Count > 0 || BlockedNamesLocked(null).Count > 0)
                _updateState = NativeUpdateMachine.Next(_updateState, NativeUpdateEvent.PassLeftOnlyBlocked);
        }
    }

    /// <summary>
    /// The design the settled pass completed, or null while it is not complete: the pass must have
    /// committed uncanceled, nothing may be outstanding (pins, an owed full read), no level may be
    /// blocked, the proposal must still be the latest design and the one whose update is open.
    /// Completing moves the machine to Idle, so a design completes once.
    /// </summary>
    public ModelSnapshot? CompleteUpdate(
        ModelSnapshot proposal, bool hostCommitted, bool canceled, bool outstanding, IReadOnlySet<string> levelBlocked)
    {
        ArgumentNullException.ThrowIfNull(proposal);
        ArgumentNullException.ThrowIfNull(levelBlocked);
        if (!hostCommitted || canceled || outstanding || levelBlocked.Count > 0)
            return null;
        lock (_gate)
        {
            if (_updating is not { } updating
                || !(ReferenceEquals(updating, proposal) || SameDesign(updating, proposal))
                || !IsLatestLocked(proposal))
                return null;
            _updateState = NativeUpdateMachine.Next(_updateState, NativeUpdateEvent.Completed);
            _updating = null;
            return _latest;
        }
    }

    /// <summary>
    /// Why the proposal's batch cannot be accepted yet, or null: a canceled pass, a newer design,
    /// a coordinated wall change that did not land in full (taken once), a binding that refuses
    /// sync, or the host's own gap (pins, levels) when one is given.
    /// </summary>
    public string? BatchAcceptanceGap(ModelSnapshot snapshot, bool canceled = false, string? hostGap = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (canceled)
            return "The pass was canceled before its native batch was accepted.";
        lock (_gate)
        {
            if (!IsLatestLocked(snapshot))
                return "A newer design arrived while the pass was writing it.";
            // The coordinated gap belongs to the batch that left it: it is taken here, so that batch
            // rolls back and the retry starts clean.
            if (_coordinatedBatchGap is { } coordinated)
            {
                _coordinatedBatchGap = null;
                return coordinated;
            }
            if (_activeBinding.RefusesSync)
                return "The document no longer accepts this project's design.";
        }
        return hostGap;
    }

    /// <summary>
    /// Whether scoped (selected) writes remain for this design: a pending create, update or delete
    /// of a selected name. A design that is no longer the latest has none.
    /// </summary>
    public bool HasPendingScopedWrites(ModelSnapshot snapshot, IReadOnlySet<string> selection)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(selection);
        HashSet<string> boundNames;
        lock (_gate)
        {
            if (!IsLatestLocked(snapshot)) return false;
            boundNames = new HashSet<string>(_applied.Keys, StringComparer.Ordinal);
        }
        return PendingNativeWrites(snapshot).Any(command => selection.Contains(command.SourceName))
            || EffectiveDeletes(snapshot, boundNames).Any(selection.Contains);
    }

    /// <summary>Whether a pass's receipts changed what the active view shows.</summary>
    public static bool RequiresViewRefresh(IReadOnlyList<AppliedElement> applied)
    {
        ArgumentNullException.ThrowIfNull(applied);
        return applied.Any(static element =>
            element.Op is ApplyOp.Created or ApplyOp.Updated or ApplyOp.Recreated or ApplyOp.Deleted);
    }

    // ---- revivals ----

    /// <summary>
    /// The named elements whose refusal's cause is gone (for example, rooms held behind a floor
    /// plan that now stands) are tried again: their refused, unsatisfiable or blocked state and
    /// refusal record are dropped. True when any was revived.
    /// </summary>
    public bool ReviveRefused(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        var revived = false;
        lock (_gate)
        {
            foreach (var name in names)
            {
                if (_lifecycle.TryGetValue(name, out var state)
                    && state is ElementState.Refused or ElementState.Unsatisfiable or ElementState.Blocked)
                {
                    _lifecycle.Remove(name);
                    _refusals.Remove(name);
                    revived = true;
                }
            }
            if (revived) _noNetChangePasses = 0;
        }
        return revived;
    }

    // ---- what the pass persists and reports ----

    /// <summary>
    /// The applied-baseline record of every binding of the active document, by name: the element,
    /// the fingerprint of the command last written (an unknown baseline keeps its persisted one),
    /// an owed restamp, an unjudged or judged divergence, a standing refusal and its host, adoption
    /// and the held-back record.
    /// </summary>
    public IReadOnlyDictionary<string, AppliedBaselineRecord> SnapshotAppliedFingerprints()
    {
        lock (_gate)
        {
            var records = new Dictionary<string, AppliedBaselineRecord>(StringComparer.Ordinal);
            foreach (var (name, bound) in _applied)
            {
                if (DocumentMismatch(bound.DocumentKey, _activeDocumentKey)) continue;
                var fingerprint = bound.Command is UnknownBaselineCommand unknown
                    ? unknown.PersistedFingerprint
                    : CommandFingerprint.Compute(bound.FingerprintedCommand);
                var refused = _lifecycle.GetValueOrDefault(name) == ElementState.Refused
                    ? new RefusedRecord(_refusals.TryGetValue(name, out var situation) ? situation.HostName : string.Empty,
                        RefusedRecord.CurrentBuild)
                    : null;
                records[name] = new AppliedBaselineRecord(
                    bound.ElementId,
                    fingerprint,
                    StampPending: _restampsOwed.ContainsKey(name),
                    Diverged: _divergedUnjudged.Contains(name) || IsDivergedBindingLocked(name),
                    Refused: refused,
                    Adopted: bound.Adopted,
                    Held: PersistedHeldBack.Of(bound.HeldBack));
            }
            return records;
        }
    }

    /// <summary>
    /// The fields the reverse read must hold over each bound element of the document, by element
    /// id: the held-back fields (and the unread ones) of its last write. Elements the pass added
    /// (<paramref name="wasAdded"/>) were written whole and hold nothing.
    /// </summary>
    public IReadOnlyDictionary<long, IReadOnlySet<string>> SnapshotHeldReadFields(string documentKey, Func<long, bool>? wasAdded)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        var held = new Dictionary<long, IReadOnlySet<string>>();
        lock (_gate)
        {
            foreach (var bound in _applied.Values)
            {
                if (bound.HeldBack is not { } heldBack
                    || DocumentMismatch(bound.DocumentKey, documentKey)
                    || wasAdded?.Invoke(bound.ElementId) == true)
                    continue;
                var fields = HeldReadFields.Of(heldBack.Record.Kind, heldBack.Fields | heldBack.Unread);
                if (fields.Count == 0) continue;
                if (held.TryGetValue(bound.ElementId, out var existing))
                    fields = new HashSet<string>(existing.Concat(fields), StringComparer.Ordinal);
                held[bound.ElementId] = fields;
            }
        }
        return held;
    }

    /// <summary>
    /// The held elements a progress frame names, in name order: the names the lifecycle holds
    /// blocked and the host's level blockers. A name stands in Revit when it is bound, or when it is
    /// a level whose update alone was held.
    /// </summary>
    public IReadOnlyList<HeldElement> HeldElements(IReadOnlySet<string> levelBlocked, IReadOnlySet<string> heldUpdates)
    {
        ArgumentNullException.ThrowIfNull(levelBlocked);
        ArgumentNullException.ThrowIfNull(heldUpdates);
        lock (_gate)
        {
            var names = BlockedNamesLocked(levelBlocked);
            names.UnionWith(heldUpdates);
            return names
                .OrderBy(name => name, StringComparer.Ordinal)
                .Select(name => new HeldElement(name, _applied.ContainsKey(name) || heldUpdates.Contains(name)))
                .ToList();
        }
    }

    /// <summary>The learned per-kind write cost, for the pass log.</summary>
    public string DescribeElementCosts()
    {
        lock (_gate) return _elementCost.ToString();
    }

    // ---- write policies of the document ----

    /// <summary>
    /// Which bound names of the document may take native metadata now: bound in this document,
    /// in an actionable state, and neither held for a person nor awaiting a divergence judgment.
    /// Taken under the lock, so it does not follow later binds.
    /// </summary>
    public Func<string, bool> CreateNativeMetadataWritePolicy(string documentKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        lock (_gate)
        {
            var closed = ClosedToWritesLocked();
            var boundHere = _applied
                .Where(pair => string.Equals(pair.Value.DocumentKey ?? _activeDocumentKey, documentKey, StringComparison.Ordinal))
                .Select(pair => pair.Key)
                .ToHashSet(StringComparer.Ordinal);
            return name => boundHere.Contains(name) && !closed.Contains(name);
        }
    }

    /// <summary>
    /// Which MEP line peers a pass may write in the document: a name not bound to another
    /// document, in an actionable state, neither held for a person nor awaiting a divergence
    /// judgment.
    /// </summary>
    public Func<string, bool> CreateNativeLineWritePolicy(string documentKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentKey);
        lock (_gate)
        {
            var closed = ClosedToWritesLocked();
            var boundElsewhere = _applied
                .Where(pair => DocumentMismatch(pair.Value.DocumentKey, documentKey))
                .Select(pair => pair.Key)
                .ToHashSet(StringComparer.Ordinal);
            return name => !boundElsewhere.Contains(name) && !closed.Contains(name);
        }
    }

    /// <summary>The type authority of the design's command bound to each element of the document; null for any other element.</summary>
    public Func<long, TypeAuthority?> CreateTypeAuthoritySnapshot(string? documentKey)
    {
        if (documentKey is null) return _ => null;
        lock (_gate)
        {
            var byElement = new Dictionary<long, TypeAuthority>();
            foreach (var bound in _applied.Values)
            {
                if (!DocumentMismatch(bound.DocumentKey, documentKey))
                    byElement.TryAdd(bound.ElementId, bound.Command.Authority);
            }
            return id => byElement.TryGetValue(id, out var authority) ? authority : null;
        }
    }

    /// <summary>Names no write may touch now: non-actionable, untouchable, held for a person, or unjudged.</summary>
    private HashSet<string> ClosedToWritesLocked()
    {
        var closed = NonActionableNamesLocked(false);
        closed.UnionWith(UntouchableNamesLocked(HeldFields.None));
        closed.UnionWith(HeldForAPersonNamesLocked());
        closed.UnionWith(_divergedUnjudged);
        return closed;
    }
}
