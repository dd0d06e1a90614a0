using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// The add-in's declaration of entities it has deleted.
/// </summary>
public sealed record DeclaredRemovals
{
    /// <summary>Branch the declaration belongs to.</summary>
    [JsonPropertyName("branch_id")] public required string BranchId { get; init; }

    /// <summary>The content revision at the document's edge.</summary>
    [JsonPropertyName("content_revision")] public required long ContentRevision { get; init; }

    /// <summary>The ids dropped from the identity store.</summary>
    [JsonPropertyName("entities")] public required IReadOnlyList<RemovedEntity> Entities { get; init; }

    /// <summary>Project the branch belongs to.</summary>
    [JsonPropertyName("project_id")] public required string ProjectId { get; init; }
}
