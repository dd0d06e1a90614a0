using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAddin;

/// Bounded reader for the one native receipt schema.
internal static class RevitDrawingProjectionStorage
{
    /// <summary>
    /// Returns the element ids of qualifying receipts for the document's bound project: each
    /// receipt's storage, its native element if it still exists, and its surviving related
    /// elements. The set is empty when the receipt schema is not registered.
    /// </summary>
    internal static HashSet<long> ProjectionIds(
        Document document, IReadOnlyDictionary<string, Element> census)
    {
        var protocolIds = new HashSet<long>();
        if (Schema.Lookup(RevitDrawingReceipts.ReceiptSchema) is null)
            return protocolIds;
        var projectId = ProjectBinding.ReadBoundProjectId(document);
        var purposes = new HashSet<(string, string, string)>();
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var receiptCount = 0;
        foreach (var storage in census.Values.OfType<DataStorage>())
        {
            var receipt = RevitDrawingReceipts.Read(storage);
            if (receipt is null || receipt.ProjectId != projectId) continue;
            // Receipts skipped further down still count toward this limit.
            if (++receiptCount > RevitDrawingReceipts.MaximumReceipts)
                throw new InvalidOperationException(
                    "The drawing receipt census exceeds its limit.");
            // Each branch, source and purpose may have only one receipt, and each UID, native or
            // related, only one claim. This runs before the qualification skips, so disqualified
            // receipts also raise conflicts.
            if (!purposes.Add((receipt.Publication.BranchId, receipt.SourceId, receipt.Purpose))
                || !claimed.Add(receipt.NativeUniqueId)
                || receipt.RelatedUniqueIds.Any(uid => !claimed.Add(uid)))
                throw new InvalidOperationException(
                    "Native drawing receipts have conflicting ownership claims.");
            if (RevitNativePreservation.HasOwnedStorageOtherThan(
                    storage, RevitDrawingReceipts.ReceiptSchema))
                continue; // foreign ownership: alien, never protocol-owned
            // A deleted native element does not disqualify the receipt; its storage and related
            // ids still count.
            var native = document.GetElement(receipt.NativeUniqueId);
            if (native is not null &&
                (!RevitDrawingReceipts.TargetKind(native, receipt.Kind)
                    || !Qualified(native, receipt)))
                continue; // orphan receipt-only storage on another object
            var related = receipt.RelatedUniqueIds
                .Select(document.GetElement)
                .Where(element => element is not null).ToArray();
            // Related references are real native references (schedule filters
            // may also carry unrelated extensible storage, so a disqualified
            // one is skipped, never a protocol rejection).
            if (related.Any(element =>
                    !RevitDrawingReceipts.RelatedKind(element!, receipt.Kind)
                    || !Qualified(element!, receipt)))
                continue;
            protocolIds.Add(storage.Id.Value);
            if (native is not null) protocolIds.Add(native.Id.Value);
            protocolIds.UnionWith(
                related.Select(element => element!.Id.Value));
        }
        return protocolIds;
    }

    /// Structural native ownership: the element and all of its storages
    /// validate, and no storage other than this schema is owned.
    private static bool Qualified(Element element, NativeDrawingReceipt receipt) =>
        RevitDrawingReceipts.Matches(element, receipt)
        && !RevitNativePreservation.HasOwnedStorageOtherThan(
            element, RevitDrawingReceipts.ElementSchema);
}
