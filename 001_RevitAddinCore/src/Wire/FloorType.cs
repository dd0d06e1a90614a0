using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// The floor type a <see cref="FloorInstance"/> binds to: its name, its Revit type name, its
/// thickness and its layered structure. Only Name is required; every other member is left out of
/// the output when null.
/// </summary>
public sealed record FloorType : WireEntityData
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("structure")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MaterialLayerSet? Structure { get; init; }

    [JsonPropertyName("thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Thickness { get; init; }

    [JsonPropertyName("type_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TypeName { get; init; }
}
