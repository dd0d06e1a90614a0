/*
 * A sealed, immutable record holding the JSON wire form of one winder stair flight, with
 * properties mapped to snake_case keys. Base level, top level and width are required and always
 * written. Every other property is nullable and left out of the output when null, so a reader sees
 * only the values that were set. The record also satisfies IStairFlight and the IFC id, phase and
 * pin interfaces, so shared code can handle it through those contracts.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Record equality compares these properties by value. The collection-typed ones (property sets,
/// validation suppressions) still compare by reference.
/// </summary>
public sealed record WinderStairFlight : WireEntityData, IStairFlight, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// `required` makes object initializers set this. System.Text.Json also rejects input that
    /// lacks the "base_level" key.
    /// </summary>
    [JsonPropertyName("base_level")] public required Level BaseLevel { get; init; }
    /// <summary>
    /// With WhenWritingNull, a null value drops the key entirely instead of writing "family_type":
    /// null. The same applies to every nullable property below.
    /// </summary>
    [JsonPropertyName("family_type"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }
    [JsonPropertyName("family_type_provenance"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }
    [JsonPropertyName("family_type_source"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }
    [JsonPropertyName("headroom"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Headroom { get; init; }
    [JsonPropertyName("ifc_global_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }
    [JsonPropertyName("inner_radius"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InnerRadius { get; init; }
    [JsonPropertyName("lod"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }
    [JsonPropertyName("mesh"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }
    [JsonPropertyName("fennora_element_uid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }
    [JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }
    /// <summary>
    /// Nullable bool, so false is still written; only an unset value is omitted.
    /// </summary>
    [JsonPropertyName("nosing_marking"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NosingMarking { get; init; }
    [JsonPropertyName("nosing_projection"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? NosingProjection { get; init; }
    [JsonPropertyName("phase_created"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }
    [JsonPropertyName("phase_demolished"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }
    [JsonPropertyName("pinned"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }
    [JsonPropertyName("pivot"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Pivot { get; init; }
    /// <summary>
    /// Set name maps to property name, then to raw JsonElement values. Values keep whatever JSON
    /// type they arrived with and are not converted to a fixed schema.
    /// </summary>
    [JsonPropertyName("property_sets"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }
    /// <summary>
    /// A long rather than int. Any value is accepted here, since the record itself checks no
    /// ranges.
    /// </summary>
    [JsonPropertyName("riser_count"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? RiserCount { get; init; }
    [JsonPropertyName("riser_kind"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RiserKind? RiserKind { get; init; }
    [JsonPropertyName("start_angle"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? StartAngle { get; init; }
    [JsonPropertyName("target_riser_height"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TargetRiserHeight { get; init; }
    /// <summary>
    /// Required like the base level. Together the two levels bound the flight vertically.
    /// </summary>
    [JsonPropertyName("top_level")] public required Level TopLevel { get; init; }
    [JsonPropertyName("tread_depth"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TreadDepth { get; init; }
    [JsonPropertyName("turn_angle"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? TurnAngle { get; init; }
    [JsonPropertyName("validation_suppressions"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
    [JsonPropertyName("walk_line_offset"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? WalkLineOffset { get; init; }
    /// <summary>
    /// Required and without a JsonIgnore condition, so "width" is always serialised.
    /// </summary>
    [JsonPropertyName("width")] public required Length Width { get; init; }
    [JsonPropertyName("within_dwelling_unit"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WithinDwellingUnit { get; init; }
}
