using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One layer of a build-up. Material and thickness must be present when reading, while function and
/// name are left out of the JSON when null.
/// </summary>
public sealed record MaterialLayer : WireEntityData, IEquatable<MaterialLayer>
{
    /// <remarks>
    ///Purpose of this layer in the overall composition of the construct.
    /// </remarks>
    [JsonPropertyName("function")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MaterialLayerFunction? Function { get; init; }

    [JsonPropertyName("material")]
    public required Material Material { get; init; }

    /// <remarks>
    ///Name (usually short) describing the layer.
    /// </remarks>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("thickness")]
    public required Length Thickness { get; init; }
}
