namespace RevitAddin.Core;

/// <summary>
/// Converts what an apply drain actually did into ledger and highlight records.
///
/// <para>The record is taken from the op the drain committed for the element. The ledger
/// and focus write therefore act on what the drain did, and one path both reports and
/// records.</para>
///
/// <para>An op not handled here acted not at all and records nothing. An unbound-missing
/// item that will be recreated is returned as healed.</para>
/// </summary>
public static class AppliedBindingRecorder
{
    /// <param name="report">Called once per item, in order, with the element and whether
    /// recording it released a claim — true only when a relinquished or unbound-missing item's
    /// claim was actually forgotten by the ledger.</param>
    public static List<HealedElement> Record(
        BindingLedger ledger,
        HighlightController? highlight,
        IReadOnlyList<AppliedElement> applied,
        Wire.ModelSnapshot snapshot,
        Action<AppliedElement, bool>? report = null)
    {
        // applied is walked directly, so a null list must fail here rather than inside the loop.
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(applied);

        var healed = new List<HealedElement>();
        foreach (var element in applied)
        {
            var recorded = RecordOne(ledger, highlight, element, snapshot);
            // The callback runs after the ledger and highlight were updated, so it sees the item
            // already recorded.
            report?.Invoke(element, recorded);
            // Healing depends only on the op and WillRecreate. An unbound-missing item that will
            // be recreated is returned even when the ledger held no claim to release.
            if (element != null && element.Op == ApplyOp.UnboundMissing && element.WillRecreate)
                healed.Add(new HealedElement(element.SourceName, element.Kind, element.ElementId));
        }
        return healed;
    }

    private static bool RecordOne(
        BindingLedger ledger,
        HighlightController? highlight,
        AppliedElement element,
        Wire.ModelSnapshot snapshot)
    {
        // Only Relinquished and UnboundMissing can return true. Every other op reports false, even
        // when it forgot a claim.
        switch (element.Op)
        {
            case ApplyOp.Relinquished:
                // Only this name's claim, and only when this element actually carries it. The
                // element survives — "A relinquish is not a deletion".
                return ledger.ForgetSourceName(element.ElementId, element.SourceName);

            case ApplyOp.Created:
            case ApplyOp.Updated:
                // Created and Updated record the same identity, the snapshot under this source
                // name.
                ledger.RecordCreated(element.ElementId, ElementBindingIdentity.ForSnapshot(snapshot, element.SourceName));
                highlight?.RecordApplied(element.ElementId, element.Op);
                return false;

            case ApplyOp.Recreated:
                // The replacement is recorded first, so the claim moves rather than vanishing
                // and the link is never re-exported as a deletion.
                ledger.RecordCreated(element.ElementId, ElementBindingIdentity.ForSnapshot(snapshot, element.SourceName));
                highlight?.RecordApplied(element.ElementId, element.Op);
                // Forget the demolished Id too, and withdraw it from the focus item so it
                // reads as removed.
                if (element.PreviousElementId is { } previous)
                {
                    // The released flag is ignored here. The replacement's claim is already
                    // recorded, so nothing is reported as released.
                    ledger.ForgetSourceName(previous, element.SourceName);
                    highlight?.RecordApplied(previous, ApplyOp.Deleted);
                }
                return false;

            case ApplyOp.Deleted:
                // Only the claim the deleted element actually carried.
                ledger.ForgetSourceName(element.ElementId, element.SourceName);
                highlight?.RecordApplied(element.ElementId, element.Op);
                return false;

            case ApplyOp.HandedOver:
                // Identity and Id move together.
                ledger.ForgetSourceName(element.ElementId, element.SourceName);
                // With no HandedTo, the claim is forgotten and nothing replaces it. A handover
                // never touches the highlight.
                if (element.HandedTo is { } importingName)
                    ledger.RecordCreated(element.ElementId, ElementBindingIdentity.ForSnapshot(snapshot, importingName));
                return false;

            case ApplyOp.UnboundMissing:
                // Forget ONLY this claim.
                var released = ledger.ForgetSourceName(element.ElementId, element.SourceName);
                // The focus only shows a removal when a claim was really dropped, so an element
                // this name never claimed stays as it was.
                if (released)
                    highlight?.RecordApplied(element.ElementId, ApplyOp.Deleted);
                return released;

            // An op not listed changes neither the ledger nor the highlight.
            default:
                return false;
        }
    }
}
