/*
 * Wire form of a deleted-level human edit: the name is always written, while the element id and
 * ref are written only when non-null.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record LevelDeletedHumanEdit : IHumanEdit
{
    [JsonPropertyName("element_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ElementId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("ref")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Ref { get; init; }

    /// <summary>
    /// Defaults to level_deleted, but an object initializer may replace it.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "level_deleted";
}
