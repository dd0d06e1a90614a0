using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The reconcile a timed-out push payload already paid for.
///
/// A push stays queued when its pass cannot finish inside the budget, and the
/// signal is fired again later. A retry should reuse the reconcile that was
/// paid for once the membership underneath it is unchanged, rather than pay
/// for the same work twice.
///
/// The retrying pass rebuilds the membership and reuses the carried snapshot
/// only when it is on the same document and matches that rebuilt membership.
/// </summary>
public sealed class ReconcileCarry
{
    private (string DocumentKey, ModelSnapshot Snapshot)? _carried;

    public void Store(string documentKey, ModelSnapshot snapshot) => _carried = (documentKey, snapshot);

    /// <summary>
    /// The carried reconcile, only if it describes the latest membership on the
    /// same document. Null otherwise.
    /// </summary>
    public ModelSnapshot? Reuse(string documentKey, ModelSnapshot? latest)
    {
        // Only one carry is kept, and Store overwrites it. A mismatch returns null but leaves the
        // carry in place until Forget.
        if (_carried is not { } carried || carried.DocumentKey != documentKey)
        {
            return null;
        }
        // With no rebuilt membership, the carry is never reused.
        return latest is not null && ForwardApplyCoordinator.SameDesign(carried.Snapshot, latest)
            ? carried.Snapshot
            : null;
    }

    public void Forget() => _carried = null;
}
