using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>Read-model envelope for <c>GET /api/v1/session</c> (the initial state
/// handshake). Mirrors <c>SessionState</c> in the wire schema.</summary>
public sealed record SessionState
{
    /// <summary>Authenticated actor id (optional — only when bearer auth resolves the sub).</summary>
    [JsonPropertyName("actor_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActorId { get; init; }

    /// <summary>
    /// Required members make deserialization throw when the key is absent. The elements stay raw
    /// JsonElement values, so this record does not check their shape.
    /// </summary>
    [JsonPropertyName("artifacts")] public required IReadOnlyList<JsonElement> Artifacts { get; init; }
    [JsonPropertyName("base_hash")] public required string BaseHash { get; init; }

    /// <summary>
    /// Optional members marked WhenWritingNull are dropped from output when null, so readers see
    /// the key missing rather than an explicit null.
    /// </summary>
    [JsonPropertyName("branch_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BranchId { get; init; }

    /// <summary>Inner canonical JSON document revision (Phase 1 row-P project contract).</summary>
    [JsonPropertyName("content_revision"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ContentRevision { get; init; }

    /// <summary>
    /// Unlike the optional revisions, this counter is a non-nullable long and must always be sent.
    /// </summary>
    [JsonPropertyName("directive_seq")] public required long DirectiveSeq { get; init; }

    /// <summary>SHA-256 of the canonical DSL text. Omitted while the project has
    /// no saved DSL text, so a fresh actor seeds empty rather than seeing a hash
    /// it can never coherently update.</summary>
    [JsonPropertyName("dsl_hash"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DslHash { get; init; }

    /// <summary>Project-level DSL revision (Phase 1 row-P project contract).
    /// Bumps on every accepted whole-document save, independent of per-section
    /// updates. Omitted for legacy rows that pre-date the child table.</summary>
    [JsonPropertyName("dsl_revision"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? DslRevision { get; init; }

    /// <summary>Reasoning effort; omitted when unset.</summary>
    [JsonPropertyName("effort"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Effort { get; init; }

    [JsonPropertyName("host_apply"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostApplyProgress? HostApply { get; init; }

    [JsonPropertyName("host_last_seen_s"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? HostLastSeenS { get; init; }
    /// <summary>
    /// Values are kept unparsed. An empty JSON object yields an empty dictionary, not a missing
    /// member.
    /// </summary>
    [JsonPropertyName("model_summary")] public required IReadOnlyDictionary<string, JsonElement> ModelSummary { get; init; }
    [JsonPropertyName("open_prompts")] public required IReadOnlyDictionary<string, JsonElement> OpenPrompts { get; init; }

    [JsonPropertyName("org_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrgId { get; init; }

    [JsonPropertyName("outbox_files")] public required IReadOnlyList<JsonElement> OutboxFiles { get; init; }
    /// <summary>
    /// A bare JsonElement accepts any JSON kind. An explicit null arrives with ValueKind Null and
    /// still satisfies required.
    /// </summary>
    [JsonPropertyName("parameter_groups")] public required JsonElement ParameterGroups { get; init; }

    [JsonPropertyName("project_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectId { get; init; }

    /// <summary>
    /// Absent deserializes to null, which is distinct from an empty map.
    /// </summary>
    [JsonPropertyName("recent_model_history"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, JsonElement>? RecentModelHistory { get; init; }

    [JsonPropertyName("transcript")] public required IReadOnlyList<JsonElement> Transcript { get; init; }
}
