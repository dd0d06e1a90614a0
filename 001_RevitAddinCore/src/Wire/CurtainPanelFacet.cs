using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One rendering facet panel of a curtain wall: its boundary in the wall's elevation plane, optional
/// holes, a thickness and a signed offset along the wall normal. Unstated thickness and offset are
/// applied as 0.05 m and 0.
/// </summary>
public sealed record CurtainPanelFacet : WireEntityData
{
    /// <summary>
    /// A facet whose boundary is missing or has fewer than three points is skipped.
    /// </summary>
    [JsonPropertyName("boundary")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Polygon? Boundary { get; init; }

    [JsonPropertyName("material")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Material? Material { get; init; }

    [JsonPropertyName("normal_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? NormalOffset { get; init; }

    [JsonPropertyName("openings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Polygon>? Openings { get; init; }

    [JsonPropertyName("thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Thickness { get; init; }
}
