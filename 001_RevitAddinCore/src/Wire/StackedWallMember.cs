/*
 * Describes one member of a stacked wall for JSON exchange under snake_case names, with the basic
 * wall type required and each optional extension, height or offset omitted from output when null.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record StackedWallMember : WireEntityData
{
    [JsonPropertyName("base_extension")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? BaseExtension { get; init; }

    /// <summary>
    /// Being required, it must be set in every object initializer, and System.Text.Json
    /// deserialization rejects input lacking basic_type.
    /// </summary>
    [JsonPropertyName("basic_type")]
    public required WallType BasicType { get; init; }

    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height { get; init; }

    [JsonPropertyName("offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? Offset { get; init; }

    [JsonPropertyName("top_extension")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? TopExtension { get; init; }
}
