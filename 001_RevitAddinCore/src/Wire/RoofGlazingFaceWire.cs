using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Per-face geometry handed to a domain parity-curtain planner when the Revit
/// roof glazing bridge materializes an ``AdaptiveParityCurtainPlan``.
///
/// All points are inch-internal Point values on the wire; mm conversion
/// happens at the bridge boundary so the planner can stay unit-pure.
///
/// When ``hasGridOverride`` is true, the per-edge grid dimensions arrive in
/// a sibling ``RoofGlazingGridOverride`` record carrying the same edge_index.
/// </summary>
public sealed record RoofGlazingFaceWire
{
    /// <summary>Closed boundary polygon (First ≠ Last; topology emits them distinct).</summary>
    [JsonPropertyName("boundary")]
    public required IReadOnlyList<Point> Boundary { get; init; }

    /// <summary>
    /// Edge index in the source topology; matches the edge_index of the
    /// sibling ``RoofGlazingGridOverride``.
    /// </summary>
    [JsonPropertyName("edge_index")]
    public required long? EdgeIndex { get; init; }

    /// <summary>
    /// Volume of the mullion grid for the planner's glass-ratio gate. Omitted
    /// from the payload when null.
    /// </summary>
    [JsonPropertyName("expected_mullion_volume_m3")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ExpectedMullionVolumeM3 { get; init; }

    /// <summary>
    /// Volume of the resolved panel grid for the planner's glass-ratio gate.
    /// Omitted from the payload when null.
    /// </summary>
    [JsonPropertyName("expected_panel_volume_m3")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ExpectedPanelVolumeM3 { get; init; }

    /// <summary>
    /// True when the bridge resolved per-edge grid dimensions for this face
    /// and shipped them in the sibling ``RoofGlazingGridOverride`` payload.
    /// </summary>
    [JsonPropertyName("has_grid_override")]
    public required bool HasGridOverride { get; init; }

    /// <summary>
    /// Engaged mullion Part count for the planner's glass-ratio gate. Omitted
    /// from the payload when null.
    /// </summary>
    [JsonPropertyName("mullion_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? MullionCount { get; init; }

    /// <summary>Unit surface normal.</summary>
    [JsonPropertyName("normal")]
    public required Point Normal { get; init; }

    /// <summary>Parametric (UV) origin; u_anchors and v_anchors are offsets from this.</summary>
    [JsonPropertyName("origin")]
    public required Point Origin { get; init; }

    /// <summary>
    /// Engaged panel count for the planner's glass-ratio gate. Omitted from
    /// the payload when null.
    /// </summary>
    [JsonPropertyName("panel_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? PanelCount { get; init; }

    /// <summary>
    /// Ordered intersection offsets along the u_axis (offset from origin).
    /// </summary>
    [JsonPropertyName("u_anchors")]
    public required IReadOnlyList<Point> UAnchors { get; init; }

    /// <summary>In-plane unit axis the planner places u_anchors along.</summary>
    [JsonPropertyName("u_axis")]
    public required Point UAxis { get; init; }

    /// <summary>
    /// Ordered intersection offsets along the v_axis (offset from origin).
    /// </summary>
    [JsonPropertyName("v_anchors")]
    public required IReadOnlyList<Point> VAnchors { get; init; }

    /// <summary>In-plane unit axis the planner places v_anchors along.</summary>
    [JsonPropertyName("v_axis")]
    public required Point VAxis { get; init; }
}
