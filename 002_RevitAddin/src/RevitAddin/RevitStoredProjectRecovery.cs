/*
 * Finds what blocks this model's saved project state and prepares the model for a recovery that
 * exports it into a fresh project or adopts an imported one. ReadProblem checks the binding stamp
 * first, then whether the accepted checkpoint can still be read. Family documents report no
 * problem. Both prepare steps first go through RequireRequest. It re-checks the reconnect request
 * against this document's key and the project id, and insists that a problem is still present
 * before it demands write access.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>Recovery-specific Revit reads. The identity and checkpoint meanings are in Core.</summary>
internal static class RevitStoredProjectRecovery
{
    internal static StoredProjectProblem? ReadProblem(Document document)
    {
        if (document.IsFamilyDocument) return null;
        // A binding problem wins, so the checkpoint is read only when the binding stamp is sound.
        if (StoredProjectProblem.Binding(ProjectBinding.ReadStamp(document)) is { } binding) return binding;
        try
        {
            // The value read is discarded. Only whether reading throws decides the result.
            AcceptedCheckpointStorage.ReadStored(document);
            return null;
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or JsonException)
        {
            // Only these three exception types become a checkpoint problem. Any other exception
            // propagates to the caller.
            return new StoredProjectProblem("checkpoint", e.Message);
        }
    }

    internal static void PrepareExport(Document document, ReconnectRequest request)
    {
        RequireRequest(document, request, request.ProjectId);
        using var transaction = RevitDocumentWriteGuard.NewTransaction(document,
            FennoRaTransactionName.For(TransactionOp.Recovery, "Export the model for a fresh Lanlafen AI project"));
        // A transaction that never starts or never commits throws, so the caller never continues
        // with a model left half prepared.
        if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("The recovery export could not start.");
        AcceptedCheckpointStorage.RetireForFreshImport(document);
        if (transaction.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("The recovery export could not prepare the model.");
    }

    internal static void PrepareAdoption(Document document, ReconnectRequest request,
        ProjectBindingData binding, RevitNativePreservation preservation)
    {
        RequireRequest(document, request, binding.ProjectId);
        ProjectBinding.WritePreserved(document, binding,
            FennoRaTransactionName.For(TransactionOp.Recovery, "Connect the imported Lanlafen AI project"), preservation,
            freshImportRecovery: true);
    }

    private static void RequireRequest(Document document, ReconnectRequest request, string projectId)
    {
        var key = RevitDocumentKeys.KeyFor(document, Log.Logger);
        // The request must be a stored-state recovery with a project id and must admit this key
        // and project. A model whose problem has meanwhile disappeared also rejects the request.
        if (!request.RecoversStoredState || request.RecoveryProjectId is null ||
            !request.Admits(key, projectId) || ReadProblem(document) is null)
            throw new InvalidOperationException("The fresh-project import no longer matches this model's saved-state recovery request.");
        RevitDocumentWriteGuard.Demand(document);
    }
}
