using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One grid cell's panel override, addressed by its zero-based u and v indices. An unstated kind is
/// applied as custom; material, family and type name are optional and left out when null.
/// </summary>
public sealed record CurtainPanelOverride : WireEntityData
{
    [JsonPropertyName("family_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyName { get; init; }

    [JsonPropertyName("kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CurtainPanelOverrideKind? Kind { get; init; }

    [JsonPropertyName("material")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Material? Material { get; init; }

    [JsonPropertyName("type_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TypeName { get; init; }

    [JsonPropertyName("u_index")]
    public required long UIndex { get; init; }

    [JsonPropertyName("v_index")]
    public required long VIndex { get; init; }
}
