/*
 * Describes a material's surface texture as a pattern kind plus repeat lengths along the U and V
 * directions, serialized under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record MaterialTexture : IEquatable<MaterialTexture>
{
    [JsonPropertyName("pattern")]
    public required MaterialTexturePattern Pattern { get; init; }

    [JsonPropertyName("repeat_u")]
    public required Length RepeatU { get; init; }

    [JsonPropertyName("repeat_v")]
    public required Length RepeatV { get; init; }
}
