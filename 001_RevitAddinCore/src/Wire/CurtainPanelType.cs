using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// The panel type of a curtain wall or sloped glazing: a named panel with an optional offset and
/// thickness in meters (an unstated one is applied as 0).
/// </summary>
public sealed record CurtainPanelType : WireEntityData
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Offset { get; init; }

    [JsonPropertyName("thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Thickness { get; init; }
}
