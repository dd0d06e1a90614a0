using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// What changed since the accepted checkpoint, as the host reported it.
/// <para>
/// It restarts with each accepted checkpoint and is wound down when a batch
/// names nothing, when a batch arrives that could not be attributed, or when
/// it outgrows <see cref="Capacity"/>. A deletion is attributed only when the
/// element was added since the checkpoint or in the same batch, or when it
/// was collectable and the host calls its removal Revit's own.
/// </para>
/// </summary>
public sealed class ChangesSinceCheckpoint
{
    /// <returns>
    /// <see langword="null"/> when there has been no accepted checkpoint, the
    /// observation was lost, or an element was removed since the checkpoint.
    /// </returns>
    public IReadOnlySet<long>? Changed => _known && !_removedAnElement ? new HashSet<long>(_changed) : null;

    /// <summary>
    /// As <see cref="Changed"/>, but for the elements added since the checkpoint.
    /// </summary>
    public IReadOnlySet<long>? Added => _known && !_removedAnElement ? new HashSet<long>(_added) : null;

    /// <summary>
    /// The set the step is CARRIED by: as <see cref="Changed"/>, but still
    /// available after a removal.
    /// </summary>
    public IReadOnlySet<long>? ChangedForTheCarry
    {
        // Stays readable after a removal. Every getter returns a copy, so callers cannot alter the
        // observation.
        get => _known ? new HashSet<long>(_changed) : null;
    }

    public IReadOnlySet<long>? AddedForTheCarry
    {
        get => _known ? new HashSet<long>(_added) : null;
    }

    /// <summary>
    /// The elements deleted since the accepted checkpoint, or null when the
    /// observation is lost.
    /// </summary>
    public IReadOnlySet<long>? RemovedWithoutPriorState =>
        _known ? new HashSet<long>(_removedWithoutPriorState) : null;

    /// <summary>
    /// Whether any batch since the accepted checkpoint was not made by Lanlafen.
    /// </summary>
    public bool ByAPerson => _byAPerson;

    /// <summary>
    /// Establish which elements are collectable, and keep the facts of those
    /// among them that have no authorable surface.
    /// </summary>
    public void ObserveCollectableElements(
        IEnumerable<long>? ids,
        IReadOnlyDictionary<long, NativeEffectFacts>? facts = null)
    {
        // A null id list leaves collectability unknown, so any deletion of an element that
        // predates the checkpoint loses the observation.
        _collectable = ids?.ToHashSet();
        // Only facts of collectable elements with no authorable surface are kept. Null facts leave
        // none.
        _bookkeeping = facts?
            .Where(pair => (_collectable?.Contains(pair.Key) ?? false) && pair.Value.HasNoAuthorableSurface)
            .ToDictionary(pair => pair.Key, pair => pair.Value) ?? new();
    }

    /// <summary>An accepted checkpoint restates reality (§7.1).</summary>
    public void CheckpointAccepted()
    {
        _changed.Clear();
        _added.Clear();
        _removedWithoutPriorState.Clear();
        _known = true;
        _removedAnElement = false;
        _byAPerson = false;
    }

    /// <summary>
    /// Attribute one batch (§7.1). A mutation Revit rolled back adds no
    /// deletion to the set and withdraws the rolled-back additions.
    /// </summary>
    public void Observe(
        IReadOnlyCollection<long> added,
        IReadOnlyCollection<long> modified,
        IReadOnlyCollection<long> deleted,
        bool rolledBack = false,
        bool byFennoRa = false,
        Func<long, NativeEffectFacts>? factsOf = null)
    {
        ArgumentNullException.ThrowIfNull(added);
        ArgumentNullException.ThrowIfNull(modified);
        ArgumentNullException.ThrowIfNull(deleted);

        // Before an accepted checkpoint nothing is recorded, and collectability stays unknown
        // until ObserveCollectableElements runs again.
        if (!_known)
        {
            _collectable = null;
            _bookkeeping.Clear();
            return;
        }

        // Set even for a rolled-back batch or one about to be lost. Only CheckpointAccepted clears
        // it, so ByAPerson outlives Lose.
        _byAPerson |= !byFennoRa;

        // A deletion is the engine's own only when the element was collectable
        // and the host says Revit removed it; any other removal of an element
        // that predates this observation cannot be attributed.
        var unattributedDeletion = deleted.Any(id =>
            !_added.Contains(id)
            && !added.Contains(id)
            && (_collectable is null
                || !NativeEffectDisposition.IsRevitsOwnDeletion(
                    _collectable.Contains(id), false, _bookkeeping.GetValueOrDefault(id))));
        // A rolled-back batch never loses the observation here, even when it is empty or its
        // deletions cannot be attributed.
        if (!rolledBack && (added.Count + modified.Count + deleted.Count == 0 || unattributedDeletion))
        {
            Lose();
            return;
        }
        _changed.UnionWith(added);
        _changed.UnionWith(modified);
        // Rolled-back deletions name nothing that changed, while rolled-back additions and
        // modifications still count.
        if (!rolledBack) _changed.UnionWith(deleted);
        // Checked after the union, so a batch that takes the set to 20001 elements loses
        // everything.
        if (_changed.Count > Capacity)
        {
            Lose();
            return;
        }
        else if (rolledBack || added.Count + modified.Count + deleted.Count == 0)
        {
            // Only rolled-back batches reach this branch, since an empty one was lost above. Until
            // collectability is observed again, the next deletion of a preexisting element loses
            // the observation.
            _collectable = null;
            _bookkeeping.Clear();
        }
        else
        {
            // Each added or modified element's facts are replaced by its current ones, kept only
            // while it still has no authorable surface. Without factsOf they are simply dropped.
            if (_collectable is not null)
                foreach (var id in added.Concat(modified).Distinct())
                {
                    _bookkeeping.Remove(id);
                    var currentFacts = factsOf?.Invoke(id);
                    if (currentFacts?.HasNoAuthorableSurface == true)
                        _bookkeeping[id] = currentFacts;
                }
            _collectable?.UnionWith(added);
            _collectable?.UnionWith(modified);
            _collectable?.ExceptWith(deleted);
            foreach (var id in deleted) _bookkeeping.Remove(id);
        }

        if (rolledBack)
        {
            // Revit rolled the Add back: the element was never registered.
            _added.ExceptWith(deleted);
        }
        else
        {
            _added.UnionWith(added);
            // Union before removal: an element added and deleted in the same batch ends outside
            // Added but still counts in Changed and in the removed set.
            _added.ExceptWith(deleted);
            // Records every deletion, including deletions of elements added since the checkpoint.
            _removedWithoutPriorState.UnionWith(deleted);
            // A removal leaves Changed and Added unavailable until the next
            // accepted checkpoint.
            _removedAnElement |= deleted.Count > 0;
        }
    }

    /// <summary>Destroy the observation.</summary>
    public void Lose()
    {
        _changed.Clear();
        _added.Clear();
        _removedWithoutPriorState.Clear();
        _collectable = null;
        _bookkeeping.Clear();
        _known = false;
    }

    public const int Capacity = 20000;

    private readonly HashSet<long> _changed = new();
    private readonly HashSet<long> _added = new();
    private readonly HashSet<long> _removedWithoutPriorState = new();
    private HashSet<long>? _collectable;
    private Dictionary<long, NativeEffectFacts> _bookkeeping = new();
    private bool _known;
    private bool _removedAnElement;
    private bool _byAPerson;
}
