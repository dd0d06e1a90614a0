/*
 * Stores the accepted checkpoint in the document inside a transaction group and checks the write
 * afterwards. A metadata observation of the project information over the checkpoint schema GUIDs
 * is captured first. The checkpoint is then written in its own transaction and read back. Only
 * when the stored JSON matches is the observation enlisted with the preservation contract. The
 * native-effect audit then validates every change against that contract, and any refusal detail is
 * passed to the commit step.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Writes only the acceptance checkpoint, inside an audited transaction group
/// that refuses any element change the preservation contract does not cover.
/// </summary>
internal static class RevitAcceptedModelRecord
{
    internal static void Write(
        Document document,
        AcceptedCheckpoint accepted,
        string operation = "Accept the model as it is now")
    {
        RevitNativePreservation preservation = new(document);
        using RevitNativeEffectAudit audit = new(document);
        using TransactionGroup group = RevitDocumentWriteGuard.NewTransactionGroup(
            document, FennoRaTransactionName.For(TransactionOp.AcceptWrite, operation));
        // The group must have started before the commit watcher is attached and before the inner
        // transaction runs.
        if (group.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("The accepted model operation did not start.");
        using var commit = RevitOperationCommit.Watch(document, group);
        preservation.Execute(
            FennoRaTransactionName.For(TransactionOp.AcceptWrite, "Record the accepted model"),
            () =>
            {
                // Captured before the inner transaction starts. It is enlisted only after the
                // write has committed and been read back unchanged.
                RevitNativePreservation.Observation observation =
                    preservation.CaptureMetadataObservation(
                        [document.ProjectInformation],
                        AcceptedCheckpointStorage.SchemaGuids);
                using Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
                    document, FennoRaTransactionName.For(
                        TransactionOp.AcceptWrite, "Record the accepted model"));
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("The accepted model transaction did not start.");
                AcceptedCheckpointStorage.Write(document, accepted);
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("The accepted model transaction did not commit.");
                // A checkpoint that cannot be read back yields null, which never equals the
                // accepted JSON, so this case also throws.
                string? persisted = AcceptedCheckpointStorage.Read(document)?.ToJson();
                if (persisted != accepted.ToJson())
                    throw new InvalidOperationException("The accepted model checkpoint changed during commit.");
                preservation.Enlist(observation);
                return true;
            },
            landed => landed,
            reason => throw new InvalidOperationException(reason));
        // A passing audit gives a null refusal; a failing audit yields its detail text.
        string? refusal = audit.Validate(new List<RevitNativeEffectContract>
        {
            preservation.Contract,
        }, out string? detail)
            ? null
            : detail;
        // Completion receives the refusal through a callback, so a non-null value can keep the
        // group from landing.
        RevitOperationCommit.Complete(document, group, () => { }, () => refusal);
    }
}
