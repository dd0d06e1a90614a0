using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A layer set can stand wherever a material or a layer set is accepted. The shell counts, layers
/// and name are all optional and omitted from JSON when null.
/// </summary>
public sealed record MaterialLayerSet : WireEntityData, IMaterialOrMaterialLayerSet,
    IEquatable<MaterialLayerSet>
{
    /// <remarks>
    ///If specified, interprets provided list of Layers as:
    /// - `{ExteriorShellLayerCount} * LayerSet` - exterior shell _(thermal resistance)_
    /// - `N * LayerSet` - insulation _(thermal mass)_
    /// - `{InteriorShellLayerCount} * LayerSet` - interior shell _(finishes)_
    /// 
    /// For unset value it is assumed that provided list of Layers is concatenated in order
    /// from the exterior „to” the interior.
    /// Some Layers can be empty, at least one of them is expected to have N > 0 Layers -
    /// that’s interpreted as the insulation Layer.
    /// </remarks>
    [JsonPropertyName("exterior_shell_layer_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ExteriorShellLayerCount { get; init; }

    /// <remarks>
    ///If specified, interprets provided list of Layers as:
    /// - `{ExteriorShellLayerCount} * LayerSet` - exterior shell _(thermal resistance)_
    /// - `N * LayerSet` - insulation _(thermal mass)_
    /// - `{InteriorShellLayerCount} * LayerSet` - interior shell _(finishes)_
    /// 
    /// For unset value it is assumed that provided list of Layers is concatenated in order
    /// from the exterior „to” the interior.
    /// Some Layers can be empty, at least one of them is expected to have N > 0 Layers -
    /// that’s interpreted as the insulation Layer.
    /// </remarks>
    [JsonPropertyName("interior_shell_layer_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? InteriorShellLayerCount { get; init; }

    /// <summary>
    /// Layers run from exterior to interior. For example, 6 layers with an exterior count of 2 and
    /// an interior count of 1 give layers 1–2 as exterior shell, 3–5 as insulation and 6 as
    /// interior shell.
    /// </summary>
    [JsonPropertyName("layers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<MaterialLayer>? Layers { get; init; }

    /// <remarks>
    ///Name (usually short) describing the LayerSet.
    /// </remarks>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }
}
