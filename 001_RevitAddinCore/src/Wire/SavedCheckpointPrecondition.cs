using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Precondition block for <c>saved_checkpoint</c> records, pinned to the
/// base hash, branch and content revision observed at capture time.
/// </summary>
public sealed record SavedCheckpointPrecondition
{
    /// <summary>
    /// All three members are required, so System.Text.Json rejects a payload that lacks any of
    /// them.
    /// </summary>
    [JsonPropertyName("base_hash")]
    public required string BaseHash { get; init; }

    [JsonPropertyName("branch_id")]
    public required string BranchId { get; init; }

    [JsonPropertyName("content_revision")]
    public required long ContentRevision { get; init; }
}
