using System.Collections.Concurrent;

namespace RevitAddin.Core;

/// <summary>
/// Tracks, per document and across renames, the native relations this bridge owns,
/// together with pending human deletions and relations latched as unformable.
/// Revit offers no mark of which provider owns a native object, so ownership of an
/// existing relation is kept here.
/// </summary>
public sealed class ConstraintLedger
{
    /// <summary>
    /// Can hold a blank key while _active is null, because SelectDocument stores the key before
    /// checking it.
    /// </summary>
    private string? _documentKey;
    private State? _active;
    private readonly Dictionary<string, State> _documents = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a close event id to the document key it will drop, for closes that have begun but not
    /// finished.
    /// </summary>
    private readonly Dictionary<int, string> _closing = [];

    public bool HasDocument => _active is not null;

    /// <summary>
    /// A blank or null key leaves no active document, so calls that need one throw. A key seen for
    /// the first time gets a fresh State. Selecting a known key again resumes its existing State.
    /// </summary>
    public void SelectDocument(string? documentKey)
    {
        _documentKey = documentKey;
        if (string.IsNullOrWhiteSpace(documentKey))
        {
            _active = null;
            return;
        }

        if (!_documents.TryGetValue(documentKey, out var state))
        {
            state = new State();
            _documents.Add(documentKey, state);
        }

        _active = state;
    }

    /// <summary>Follows a saved or renamed document without touching another one's native objects.</summary>
    public bool RenameDocument(string oldKey, string newKey)
    {
        // Refuses blank keys, identical keys and an old key that holds no State. Nothing changes
        // on refusal.
        if (string.IsNullOrWhiteSpace(oldKey) ||
            string.IsNullOrWhiteSpace(newKey) ||
            string.Equals(oldKey, newKey, StringComparison.Ordinal) ||
            !_documents.Remove(oldKey, out var state))
        {
            return false;
        }

        // Any State already stored under newKey is replaced by the moved one.
        _documents[newKey] = state;
        // Selection follows the rename when either key was selected. If newKey was selected, it
        // now sees the moved State.
        if (string.Equals(_documentKey, oldKey, StringComparison.Ordinal) ||
            string.Equals(_documentKey, newKey, StringComparison.Ordinal))
        {
            _documentKey = newKey;
            _active = state;
        }

        // Pending closes are retargeted so CompleteClose drops the renamed entry. ToArray is
        // needed because the dictionary is written inside the loop.
        foreach (var closing in _closing.Where(kv => kv.Value == oldKey).Select(kv => kv.Key).ToArray())
        {
            _closing[closing] = newKey;
        }

        return true;
    }

    /// <summary>
    /// A close can be cancelled after its event has fired. Keep the document while
    /// that close is pending, and drop it only once parameter cleanup has succeeded.
    /// Otherwise an unrelated live document could reuse the same key and inherit the
    /// old human-deletion marker.
    /// </summary>
    public void BeginClose(int eventId, string? documentKey)
    {
        // A blank key cancels any earlier record under this event id. A repeated id with a key
        // overwrites it.
        if (string.IsNullOrWhiteSpace(documentKey))
        {
            _closing.Remove(eventId);
        }
        else
        {
            _closing[eventId] = documentKey;
        }
    }

    public void CompleteClose(int eventId, bool succeeded)
    {
        // A known event id is consumed whether cleanup succeeded or not. The document is dropped
        // only on success.
        if (!_closing.Remove(eventId, out var documentKey) || !succeeded)
        {
            return;
        }

        _documents.Remove(documentKey);
        if (string.Equals(_documentKey, documentKey, StringComparison.Ordinal))
        {
            SelectDocument(null);
        }
    }

    private State RequireDocument() =>
        _active ?? throw new InvalidOperationException(
            "Constraint ownership requires a document identity.");

    public void RecordConstraint(long elementId, ConstraintPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var active = RequireDocument();
        // Recording a plan whose key another element owns moves the key to this element. The other
        // element stays in ByElementId, which is why Forget checks the owner.
        if (active.ByElementId.TryGetValue(elementId, out var previous) &&
            active.ByRelationKey.TryGetValue(previous.Key, out var previousOwner) &&
            previousOwner == elementId)
        {
            active.ByRelationKey.Remove(previous.Key);
        }

        active.ByElementId[elementId] = plan;
        active.ByRelationKey[plan.Key] = elementId;
        // Recording again brings the element back into write scope.
        active.OutOfWriteScope.Remove(elementId);
    }

    /// <summary>
    /// Accepts an already native relation left out of a partial write without
    /// classifying it as creatable or as human-deleted.
    /// </summary>
    public void KeepOutOfWriteScope(long elementId, ConstraintPlan plan)
    {
        // Must run before the Add below, because RecordConstraint removes the element from
        // OutOfWriteScope.
        RecordConstraint(elementId, plan);
        RequireDocument().OutOfWriteScope.Add(elementId);
    }

    public ConstraintPlan? Resolve(long elementId) =>
        _active is not null && _active.ByElementId.TryGetValue(elementId, out var plan) ? plan : null;

    public bool IsOwned(string relationKey) =>
        _active?.ByRelationKey.ContainsKey(relationKey) == true;

    /// <summary>
    /// A relation needs creating only when no owned native object expresses it and
    /// its creation has not been latched as refused for the user's geometry.
    /// </summary>
    public bool RequiresCreation(string relationKey)
    {
        // A pending revoke is an error here rather than a false, so the relation is not recreated
        // over the human deletion.
        if (IsPendingRevoke(relationKey))
        {
            throw new InvalidOperationException(
                "A required native relation is waiting for the human constraint deletion to be incorporated.");
        }

        return !IsOwned(relationKey) &&
            _active?.Unformable.ContainsKey(relationKey) != true;
    }

    /// <summary>
    /// Latches a required member whose creation was refused for user geometry.
    /// Returns whether the latch was newly taken — the caller's one chance to
    /// report a state that stays unavailable for as long as the user's geometry
    /// stands, with the geometry the user would have to change.
    /// </summary>
    public bool HoldUnformable(ConstraintPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Returns false when the key is already latched, and the first latched plan is kept.
        return RequireDocument().Unformable.TryAdd(plan.Key, plan);
    }

    public void Forget(long elementId)
    {
        // The relation key is dropped only while this element still owns it. Otherwise a later
        // owner recorded under the same key would lose ownership.
        if (_active is not null &&
            _active.ByElementId.Remove(elementId, out var plan) &&
            _active.ByRelationKey.TryGetValue(plan.Key, out var owner) &&
            owner == elementId)
        {
            _active.ByRelationKey.Remove(plan.Key);
        }

        // Runs even when the element was not owned, so a stray scope entry cannot linger.
        _active?.OutOfWriteScope.Remove(elementId);
    }

    /// <summary>
    /// Returns a copy, so callers may Forget while iterating it.
    /// </summary>
    public IReadOnlyList<(long ElementId, ConstraintPlan Plan)> Owned() =>
        _active?.ByElementId.Select(kv => (kv.Key, kv.Value)).ToList() ?? [];

    /// <summary>
    /// Owned native relations this write operation may reconcile. Relations that
    /// are only physically in the current scope but not logically included in the
    /// requested write remain owned, but are neither reset nor reported as absent.
    /// </summary>
    public IReadOnlyList<(long ElementId, ConstraintPlan Plan)> InWriteScope() =>
        _active?.ByElementId.Where(kv => !_active.OutOfWriteScope.Contains(kv.Key))
            .Select(kv => (kv.Key, kv.Value))
            .ToList() ?? [];

    public void MarkPendingRevoke(string relationKey) => RequireDocument().PendingRevoke.Add(relationKey);

    public bool IsPendingRevoke(string relationKey) => _active?.PendingRevoke.Contains(relationKey) == true;

    /// <summary>
    /// An empty set of governed keys clears every pending revoke and every latch. The cleared
    /// latches are returned so the caller can report them.
    /// </summary>
    public IReadOnlyList<ConstraintPlan> ClearAbsent(IReadOnlySet<string> governedKeys)
    {
        if (_active is null)
        {
            return [];
        }

        _active.PendingRevoke.RemoveWhere(key => !governedKeys.Contains(key));
        // A latch clears, as a pending revoke does, once the relation is no
        // longer governed.
        var cleared = _active.Unformable.Where(held => !governedKeys.Contains(held.Key))
            .Select(held => held.Value).ToArray();
        foreach (var plan in cleared)
        {
            _active.Unformable.Remove(plan.Key);
        }

        return cleared;
    }

    /// <summary>
    /// The restore writes back into the State captured here, even if another document is selected
    /// or this one is renamed by then. Plans are shared between the copy and the live State, not
    /// cloned. With no active document the rollback does nothing.
    /// </summary>
    public Action CaptureRollback()
    {
        if (_active is not State captured)
        {
            return () => { };
        }

        var elements = new Dictionary<long, ConstraintPlan>(captured.ByElementId);
        var relations = new Dictionary<string, long>(captured.ByRelationKey, StringComparer.Ordinal);
        var revokes = new HashSet<string>(captured.PendingRevoke, StringComparer.Ordinal);
        var outOfWriteScope = new HashSet<long>(captured.OutOfWriteScope);
        var unformable = new Dictionary<string, ConstraintPlan>(captured.Unformable, StringComparer.Ordinal);
        return () =>
        {
            captured.ByElementId.Clear();
            foreach (var owned in elements)
            {
                captured.ByElementId.Add(owned.Key, owned.Value);
            }

            captured.ByRelationKey.Clear();
            foreach (var key in relations)
            {
                captured.ByRelationKey.Add(key.Key, key.Value);
            }

            captured.PendingRevoke.Clear();
            captured.PendingRevoke.UnionWith(revokes);
            captured.OutOfWriteScope.Clear();
            captured.OutOfWriteScope.UnionWith(outOfWriteScope);
            captured.Unformable.Clear();
            foreach (var held in unformable)
            {
                captured.Unformable.Add(held.Key, held.Value);
            }
        };
    }

    /// <summary>
    /// Pending closes are dropped too, so a later CompleteClose for an old event does nothing.
    /// </summary>
    public void Reset()
    {
        _documents.Clear();
        _closing.Clear();
        SelectDocument(null);
    }

    private sealed class State
    {
        public Dictionary<long, ConstraintPlan> ByElementId { get; } = [];
        public Dictionary<string, long> ByRelationKey { get; } = new(StringComparer.Ordinal);
        public HashSet<string> PendingRevoke { get; } = new(StringComparer.Ordinal);
        public HashSet<long> OutOfWriteScope { get; } = [];
        public Dictionary<string, ConstraintPlan> Unformable { get; } = new(StringComparer.Ordinal);
    }
}
