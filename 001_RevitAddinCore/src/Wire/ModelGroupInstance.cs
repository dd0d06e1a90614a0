using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A grouping entity on the wire: a group definition placed as a named
/// instance, optionally listing its member entity ids.
/// </summary>
public sealed record ModelGroupInstance : WireEntityData
{
    /// <summary>The group definition reference.</summary>
    [JsonPropertyName("definition")]
    public required string Definition { get; init; }

    /// <summary>The per-model instance name.</summary>
    [JsonPropertyName("instance_name")]
    public required string InstanceName { get; init; }

    /// <summary>
    /// Optional member list — entity ids that are part of this group.
    /// </summary>
    [JsonPropertyName("members")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Members { get; init; }

    /// <summary>
    /// Optional human-readable name distinct from instance_name.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// Members that were declared but left out of the group.
    /// </summary>
    [JsonPropertyName("omitted")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Omitted { get; init; }
}
