/*
 * Describes a model intake status and the intent stored with it as JSON records, with each
 * property bound to a snake_case field name.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Only the first four values must be given; the other six default to null when omitted.
/// </summary>
public sealed record ModelIntakeStatus(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("branch_id")] string BranchId,
    [property: JsonPropertyName("expected_revision")] long ExpectedRevision,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("original_session_id")] string? OriginalSessionId = null,
    [property: JsonPropertyName("intent")] StoredModelIntent? Intent = null,
    [property: JsonPropertyName("receipt")] ModelReceipt? Receipt = null,
    [property: JsonPropertyName("org_id")] string? OrgId = null,
    [property: JsonPropertyName("actor_id")] string? ActorId = null,
    [property: JsonPropertyName("project_id")] string? ProjectId = null
);

/// <summary>
/// Payload stays an untyped JsonElement, so callers read its contents themselves.
/// </summary>
public sealed record StoredModelIntent(
    [property: JsonPropertyName("route")] string Route,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("payload")] System.Text.Json.JsonElement Payload
);
