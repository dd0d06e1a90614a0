/*
 * Carries the session_created payload as an immutable record: the required session id and token
 * plus optional correlation fields, each dropped from the JSON when null.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Payload of the <c>session_created</c> event, carrying the session id and
/// token plus optional session-correlation context.
/// </summary>
public sealed record SessionCreated
{
    [JsonPropertyName("actor_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActorId { get; init; }

    [JsonPropertyName("branch_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BranchId { get; init; }

    /// <summary>
    /// Nullable so that a missing revision is omitted instead of being written as 0.
    /// </summary>
    [JsonPropertyName("content_revision")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ContentRevision { get; init; }

    [JsonPropertyName("dsl_hash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DslHash { get; init; }

    [JsonPropertyName("org_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrgId { get; init; }

    [JsonPropertyName("project_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectId { get; init; }

    /// <summary>
    /// Id and token are required and have no ignore condition, so every serialized payload includes
    /// both.
    /// </summary>
    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    [JsonPropertyName("session_token")]
    public required string SessionToken { get; init; }
}
