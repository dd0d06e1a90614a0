/*
 * Carries a change set as wire data: entity runs and a full snapshot, tagged with two required
 * hashes, EntitiesHash and SinceEntitiesHash, plus optional removal fields.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record ModelChangeSet
{
    [JsonPropertyName("entities_hash")]
    public required string EntitiesHash { get; init; }

    [JsonPropertyName("removals_hash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RemovalsHash { get; init; }

    /// <summary>
    /// As a bool? it has three states: null leaves the key out, while true and false are both
    /// written.
    /// </summary>
    [JsonPropertyName("removals_omitted")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RemovalsOmitted { get; init; }

    [JsonPropertyName("runs")]
    public required IReadOnlyList<EntityRun> Runs { get; init; }

    [JsonPropertyName("since_entities_hash")]
    public required string SinceEntitiesHash { get; init; }

    [JsonPropertyName("snapshot")]
    public required ModelSnapshot Snapshot { get; init; }
}
