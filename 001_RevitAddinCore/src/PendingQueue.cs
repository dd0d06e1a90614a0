using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed record ModelIdentity(
    string ServiceOrigin,
    string OrgId,
    string ActorId,
    string ProjectId,
    string SessionId,
    string BranchId,
    long ContentRevision)
{
    /// <summary>
    /// Session, branch and revision are ignored, so List also returns intents saved under other
    /// sessions and branches of the same project.
    /// </summary>
    public bool SameAuthority(ModelIdentity other) =>
        ServiceOrigin == other.ServiceOrigin && OrgId == other.OrgId &&
        ActorId == other.ActorId && ProjectId == other.ProjectId;
}

/// <summary>A buffered mutation: server, organization and session identity, replay route, body.</summary>
public sealed record ModelMutationIntent(
    string OperationId,
    ModelIdentity Identity,
    string Route,
    string Method,
    string PayloadJson);

public sealed record ModelReceipt(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("operation_id")] string OperationId,
    [property: JsonPropertyName("content_revision")] long ContentRevision,
    [property: JsonPropertyName("branch_id")] string BranchId,
    [property: JsonPropertyName("publication_operation_id")] string? PublicationOperationId = null)
{
    /// <summary>
    /// True when this receipt acknowledges applying <paramref name="model"/> to the
    /// document: a first application answers "committed" carrying that call's
    /// operation identity, and a repeated call matches the model itself
    /// ("unchanged" at the model's branch and revision).
    /// </summary>
    public bool Describes(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return Status switch
        {
            "committed" => PublicationOperationId is not null && model.OperationId == PublicationOperationId,
            "unchanged" => model.BranchId == BranchId && model.ContentRevision == ContentRevision,
            _ => false,
        };
    }
}

public sealed record ModelRequestRefusal(string OperationId, int Status, string Detail);

/// <summary>
/// A non-success reply to a replayed model mutation, retaining its status and body.
/// </summary>
public sealed class ModelRequestRefusedException(ModelRequestRefusal refusal)
    : HttpRequestException($"Substrate refused the change ({refusal.Status}).")
{
    public ModelRequestRefusal Refusal { get; } = refusal;
}

/// <summary>
/// Model changes accepted locally but not yet acknowledged by the service.
/// </summary>
public sealed class PendingModelRequests
{
    private readonly ConcurrentDictionary<string, ModelMutationIntent> _pending = new();

    public event Action? Changed;

    public void Save(ModelMutationIntent intent)
    {
        // A duplicate identity throws instead of replacing the stored intent, and Changed is not
        // raised.
        if (!_pending.TryAdd(intent.OperationId, intent))
        {
            throw new InvalidOperationException("Operation identity is already in use.");
        }
        Changed?.Invoke();
    }

    public IReadOnlyList<ModelMutationIntent> List(ModelIdentity identity) =>
        _pending.Values.Where(intent => intent.Identity.SameAuthority(identity)).ToArray();

    public void Acknowledge(ModelMutationIntent intent, ModelReceipt receipt)
    {
        // A commit must advance the revision, while an unchanged reply may equal it. For an intent
        // at revision 7, committed 8 matches, committed 7 does not, and unchanged 7 matches.
        var belongsToExactMutation = receipt.Status switch
        {
            "committed" => receipt.ContentRevision > intent.Identity.ContentRevision,
            "unchanged" => receipt.ContentRevision >= intent.Identity.ContentRevision,
            _ => false,
        };
        // The operation and branch must match too. Otherwise the intent stays pending and the
        // caller gets an exception.
        if (!belongsToExactMutation || receipt.OperationId != intent.OperationId ||
            receipt.BranchId != intent.Identity.BranchId)
        {
            throw new InvalidOperationException("No matching durable receipt; model change remains pending.");
        }
        // Changed fires even when the entry was already gone.
        _pending.TryRemove(intent.OperationId, out _);
        Changed?.Invoke();
    }

    public void Abandon(ModelMutationIntent intent)
    {
        // Changed is raised only when something was removed, so repeating the call is silent.
        if (_pending.TryRemove(intent.OperationId, out _))
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Settle only when the refusal names this intent's own operation identity,
    /// so a refusal for one mutation cannot remove another.
    /// </summary>
    public void SettleRefused(ModelMutationIntent intent, ModelRequestRefusal refusal)
    {
        if (refusal.OperationId != intent.OperationId)
        {
            throw new InvalidOperationException("The refusal belongs to another model change; this one remains pending.");
        }
        if (_pending.TryRemove(intent.OperationId, out _))
        {
            Changed?.Invoke();
        }
    }
}
