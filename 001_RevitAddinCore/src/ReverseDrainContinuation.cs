namespace RevitAddin.Core;

/// <summary>
/// The reverse drain's continuation decision: a branch with ids left over must event again to be served, or nothing drains until
/// the next edit. A reconcile that hit its per-pass ceiling keeps going. Added ids and a truncated reconcile only count while the
/// document is still available.
/// </summary>
public static class ReverseDrainContinuation
{
    public static bool Needed(int modifiedRemaining, int addedRemaining, int deletedRemaining, bool documentAvailable, bool reconcileTruncated)
    {
        // An unavailable document drops only the added ids. Modified or deleted ids left over
        // still ask for another pass.
        var addedRemainingHere = documentAvailable ? addedRemaining : 0;
        // A truncated reconcile only asks for another pass while the document is still available.
        var reconcileNeeded = documentAvailable && reconcileTruncated;
        return (modifiedRemaining > 0 || addedRemainingHere > 0 || deletedRemaining > 0) || reconcileNeeded;
    }
}
