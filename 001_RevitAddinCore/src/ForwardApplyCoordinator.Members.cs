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
    public bool CountsEachNewDesign { get; set; }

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

    /// <summary>Whether an element id is still bound to a live element of the active document.</summary>
    private bool HasLiveElement(long elementId)
    {
        lock (_gate)
        {
            return _activeDocumentKey is { } documentKey
                && _boundNamesByElement.TryGetValue((elementId, documentKey), out var names)
                && names.Count > 0;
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
}
