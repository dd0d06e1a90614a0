using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Sloped glazing dimensions from the category family editor.
/// </summary>
public sealed record SlopedGlazing : WireEntityData
{
    /// <summary>
    /// Curtain System: [Mullion Depth]. Catalog: Procedural.SlopedGlazing.MullionDepth.
    /// </summary>
    [JsonPropertyName("mullion_depth")]
    public required Length MullionDepth { get; init; }

    /// <summary>
    /// Curtain System: [Mullion Width]. Catalog: Procedural.SlopedGlazing.MullionWidth.
    /// </summary>
    [JsonPropertyName("mullion_width")]
    public required Length MullionWidth { get; init; }

    /// <summary>
    /// Wall: Material on curtain panel. Catalog: Procedural.SlopedGlazing.PanelMaterial.
    /// </summary>
    [JsonPropertyName("panel_material")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Material? PanelMaterial { get; init; }

    /// <summary>
    /// Wall: Curtain Panel. Catalog: Procedural.SlopedGlazing.PanelType.
    /// </summary>
    [JsonPropertyName("panel_type")]
    public required CurtainPanelType PanelType { get; init; }

    /// <summary>
    /// Curtain Grid: [U Spacing]. Catalog: Procedural.SlopedGlazing.USpacing.
    /// </summary>
    [JsonPropertyName("u_spacing")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? USpacing { get; init; }

    /// <summary>
    /// Curtain Grid: [V Spacing]. Catalog: Procedural.SlopedGlazing.VSpacing.
    /// </summary>
    [JsonPropertyName("v_spacing")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? VSpacing { get; init; }
}
