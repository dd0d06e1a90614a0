using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Winder stair flight element.
/// </summary>
public sealed record WinderStairFlightWire : IStairFlightWire
{
    /// <summary>base_level</summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }
    /// <summary>family_type</summary>
    [JsonPropertyName("family_type"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }
    /// <summary>family_type_provenance</summary>
    [JsonPropertyName("family_type_provenance"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }
    /// <summary>family_type_source</summary>
    [JsonPropertyName("family_type_source"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }
    /// <summary>headroom</summary>
    [JsonPropertyName("headroom"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Headroom { get; init; }
    /// <summary>ifc_global_id</summary>
    [JsonPropertyName("ifc_global_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }
    /// <summary>inner_radius</summary>
    [JsonPropertyName("inner_radius"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InnerRadius { get; init; }
    /// <summary>lod</summary>
    [JsonPropertyName("lod"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }
    /// <summary>mesh</summary>
    [JsonPropertyName("mesh"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }
    /// <summary>fennora_element_uid</summary>
    [JsonPropertyName("fennora_element_uid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }
    /// <summary>name</summary>
    [JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }
    /// <summary>nosing_marking</summary>
    [JsonPropertyName("nosing_marking"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NosingMarking { get; init; }
    /// <summary>nosing_projection</summary>
    [JsonPropertyName("nosing_projection"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? NosingProjection { get; init; }
    /// <summary>phase_created</summary>
    [JsonPropertyName("phase_created"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }
    /// <summary>phase_demolished</summary>
    [JsonPropertyName("phase_demolished"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }
    /// <summary>pinned</summary>
    [JsonPropertyName("pinned"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }
    /// <summary>pivot</summary>
    [JsonPropertyName("pivot"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Pivot { get; init; }
    /// <summary>property_sets</summary>
    [JsonPropertyName("property_sets"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, System.Text.Json.JsonElement>>? PropertySets { get; init; }
    /// <summary>riser_count</summary>
    [JsonPropertyName("riser_count")]
    public required long RiserCount { get; init; }
    /// <summary>riser_kind</summary>
    [JsonPropertyName("riser_kind"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RiserKind? RiserKind { get; init; }
    /// <summary>start_angle</summary>
    [JsonPropertyName("start_angle"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? StartAngle { get; init; }
    /// <summary>target_riser_height</summary>
    [JsonPropertyName("target_riser_height"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TargetRiserHeight { get; init; }
    /// <summary>top_level</summary>
    [JsonPropertyName("top_level")]
    public required Level TopLevel { get; init; }
    /// <summary>tread_depth</summary>
    [JsonPropertyName("tread_depth")]
    public required Length TreadDepth { get; init; }
    /// <summary>turn_angle</summary>
    [JsonPropertyName("turn_angle"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? TurnAngle { get; init; }
    /// <summary>validation_suppressions</summary>
    [JsonPropertyName("validation_suppressions"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Generic.IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
    /// <summary>walk_line_offset</summary>
    [JsonPropertyName("walk_line_offset"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? WalkLineOffset { get; init; }
    /// <summary>width</summary>
    [JsonPropertyName("width")]
    public required Length Width { get; init; }
    /// <summary>within_dwelling_unit</summary>
    [JsonPropertyName("within_dwelling_unit"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WithinDwellingUnit { get; init; }
}
