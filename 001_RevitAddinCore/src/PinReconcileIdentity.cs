namespace RevitAddin.Core;

/// <summary>
/// The identity judgment of one desired pin reconcile row - whether the row needs to be
/// judged at all before Revit is asked.
/// </summary>
public static class PinReconcileIdentity
{
    /// <summary>
    /// Judges a desired pin row from its bound element id, the ledger's element id, its
    /// ownership, and whether the element is provably gone.
    /// </summary>
    /// <remarks>
    /// <paramref name="boundElementId"/> is null when no element is bound, in which case the
    /// row is skipped and <paramref name="provablyGone"/> stays unevaluated.
    /// </remarks>
    public static PinReconcileVerdict Judge(
        long? boundElementId, long ledgerElementId, bool owned, Func<bool> provablyGone)
    {
        // No bound id means no conflicting element can be flagged.
        if (boundElementId is not { } id)
            return PinReconcileVerdict.Skip;
        // The bound element is a different element from the ledger's.
        if (id != ledgerElementId)
            return PinReconcileVerdict.Contradiction;
        // Owned: the row is judged.
        if (owned)
            return PinReconcileVerdict.Target;
        // Not owned: only an element Revit has provably lost is skipped; anything else
        // stays a contradiction.
        if (!provablyGone())
            return PinReconcileVerdict.Contradiction;
        // Reached only for a row that is not owned, whose bound id matches the ledger's, and whose
        // element is provably gone. provablyGone runs at most once, and only on this path.
        return PinReconcileVerdict.Skip;
    }
}
