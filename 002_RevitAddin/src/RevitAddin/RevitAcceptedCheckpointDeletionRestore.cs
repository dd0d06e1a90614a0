/*
 * Checks every pending native deletion of the accepted checkpoint against the live document before
 * any of them is handed on. Each entry is looked up by its native unique id, its stamped source
 * name and design uid are tested for strict identity against the recorded entry, and its current
 * destructive preservation evidence is read for the target project. A missing element, a changed
 * identity or missing evidence throws, so the coordinator never receives a partial set. The
 * collected element ids and evidence, both keyed by native unique id, go to
 * RestorePendingDeletions together with the document key.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Restores the pending native deletions of an accepted checkpoint once each
/// element still carries its recorded identity and preservation evidence.
/// </summary>
internal static class RevitAcceptedCheckpointDeletionRestore
{
    /// <summary>Hands the verified deletions to the forward-apply coordinator.</summary>
    internal static IReadOnlyList<ReconciledBinding> Restore(
        Document document,
        AcceptedCheckpoint checkpoint,
        ModelSnapshot target,
        ForwardApplyCoordinator coordinator,
        IReadOnlyDictionary<string, AppliedBaselineRecord> persistedBaselines)
    {
        // Ordinal keys; Add throws if two pending entries share a native unique id.
        Dictionary<string, long> elementIds = new(StringComparer.Ordinal);
        Dictionary<string, string> evidence = new(StringComparer.Ordinal);
        RevitNativePreservation preservation = new(document);
        foreach (NativeCheckpointEntry entry in checkpoint.PendingDeletions)
        {
            Element element = document.GetElement(entry.NativeUniqueId) ??
                throw new InvalidOperationException(
                    $"Pending native deletion '{entry.SourceName}' is no longer readable.");
            string? sourceName = RevitElementIdentityStamp.ReadSourceName(element);
            string? designUid = RevitElementIdentityStamp.ReadUid(element);
            if (!RevitAcceptedCheckpointCoordinator.HasStrictNativeIdentity(
                element, entry.BindingIdentity, sourceName, designUid,
                entry.DesignUid))
            {
                throw new InvalidOperationException(
                    $"Pending native deletion '{entry.SourceName}' has changed identity.");
            }

            // Both maps gain the same key in the same pass, so they always hold the same set of
            // keys.
            elementIds.Add(entry.NativeUniqueId, element.Id.Value);
            evidence.Add(entry.NativeUniqueId,
                preservation.DestructiveEvidenceForAcceptance(element, target.ProjectId)
                ?? throw new InvalidOperationException(
                    $"Pending native deletion '{entry.SourceName}' has no current preservation evidence."));
        }

        // A document with no current key throws here, after every entry has passed its checks.
        return coordinator.RestorePendingDeletions(
            checkpoint,
            target,
            persistedBaselines,
            elementIds,
            evidence,
            RevitDocumentKeys.KeyFor(document, Log.Logger) ??
                throw new InvalidOperationException("The pending deletion document has no current identity."),
            RevitAcceptedCheckpointCoordinator.RequiredNativeDocumentKey(document));
    }
}
