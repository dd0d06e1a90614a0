using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Model snapshot envelope on the wire.
///
/// <para>The envelope carries the snapshot summary fields; per-row detail
/// (entities etc.) is held inside <see cref="Entities"/>. <see cref="BaseHash"/>
/// and <see cref="Entities"/> are <c>required</c>; the rest of the
/// envelope fields are optional.</para>
/// </summary>
public sealed record ModelSnapshot
{
    /// <summary>Actor id.</summary>
    [JsonPropertyName("actor_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActorId { get; init; }

    /// <summary>Optimistic-concurrency base hash.</summary>
    [JsonPropertyName("base_hash")]
    public required string BaseHash { get; init; }

    /// <summary>Branch identifier.</summary>
    [JsonPropertyName("branch_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BranchId { get; init; }

    /// <summary>Provenance tag.</summary>
    [JsonPropertyName("cause")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Cause { get; init; }

    /// <summary>Compliance profile as raw JSON.</summary>
    [JsonPropertyName("compliance_profile_json")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ComplianceProfileJson { get; init; }

    /// <summary>Content-revision counter.</summary>
    [JsonPropertyName("content_revision")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ContentRevision { get; init; }

    /// <summary>Declared removals.</summary>
    [JsonPropertyName("declared_removals")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DeclaredRemovals? DeclaredRemovals { get; init; }

    /// <summary>Current DSL head revision.</summary>
    [JsonPropertyName("dsl_revision")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? DslRevision { get; init; }

    /// <summary>
    /// Per-row entity payload of the snapshot.
    /// </summary>
    [JsonPropertyName("entities")]
    public required IReadOnlyList<WireEntity> Entities { get; init; }

    /// <summary>Level of detail.</summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>
    /// Id of the operation that produced this output.
    /// </summary>
    [JsonPropertyName("operation_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OperationId { get; init; }

    /// <summary>Caller's organization id.</summary>
    [JsonPropertyName("org_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrgId { get; init; }

    /// <summary>
    /// Typed project context.
    /// </summary>
    [JsonPropertyName("project_context")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DslProjectContext? ProjectContext { get; init; }

    /// <summary>Caller's project id.</summary>
    [JsonPropertyName("project_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectId { get; init; }

    /// <summary>
    /// Project's phase declarations.
    /// </summary>
    [JsonPropertyName("project_phases")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ProjectPhases { get; init; }

    /// <summary>
    /// Where this snapshot was restored from.
    /// </summary>
    [JsonPropertyName("restored_from")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RestoredFrom { get; init; }
}
