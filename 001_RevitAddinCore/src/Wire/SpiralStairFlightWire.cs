using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// On-disk wire DTO for a Revit <c>Stair</c> placed as a spiral flight between
/// a base level and a top level.
/// </summary>
public sealed record SpiralStairFlightWire : IStairFlightWire
{
    /// <summary>
    /// Resolved Revit <c>Level</c> this Stair is hosted on.
    /// </summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    /// <summary>
    /// Top Revit <c>Level</c> the flight terminates at. Required.
    /// </summary>
    [JsonPropertyName("top_level")]
    public required Level TopLevel { get; init; }

    /// <summary>
    /// Wire-level <c>(x, y)</c> placement in the project-base coordinate frame
    /// (nullable).
    /// </summary>
    [JsonPropertyName("center")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Center { get; init; }

    /// <summary>
    /// Type-pinning descriptor pointing at an already-loaded Stair Type element
    /// (nullable).
    /// </summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>
    /// Optional provenance tag for <see cref="FamilyType"/>. Pass-through
    /// metadata only.
    /// </summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>
    /// Free-form descriptor of the family type's source, carried alongside
    /// <see cref="FamilyType"/> (nullable).
    /// </summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>
    /// Level-of-detail classification tag for the resulting entity (nullable).
    /// </summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>
    /// Optional mesh geometry for the flight.
    /// </summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>
    /// Tactile-nosing marking flag (nullable).
    /// </summary>
    [JsonPropertyName("nosing_marking")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NosingMarking { get; init; }

    /// <summary>
    /// Per-tread nosing projection beyond the tread face (nullable).
    /// </summary>
    [JsonPropertyName("nosing_projection")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? NosingProjection { get; init; }

    /// <summary>
    /// Riser style (nullable).
    /// </summary>
    [JsonPropertyName("riser_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RiserKind? RiserKind { get; init; }

    /// <summary>
    /// Number of riser steps in this spiral flight.
    /// </summary>
    [JsonPropertyName("riser_count")]
    public required long RiserCount { get; init; }

    /// <summary>
    /// Polar start angle of the first step (nullable).
    /// </summary>
    [JsonPropertyName("start_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? StartAngle { get; init; }

    /// <summary>
    /// Angular sweep covered by the flight (nullable).
    /// </summary>
    [JsonPropertyName("sweep_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? SweepAngle { get; init; }

    /// <summary>
    /// Width of the flight.
    /// </summary>
    [JsonPropertyName("width")]
    public required Length Width { get; init; }

    /// <summary>
    /// Depth of one tread.
    /// </summary>
    [JsonPropertyName("tread_depth")]
    public required Length TreadDepth { get; init; }

    /// <summary>
    /// Inner cylinder radius (nullable).
    /// </summary>
    [JsonPropertyName("inner_radius")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InnerRadius { get; init; }

    /// <summary>
    /// Validation suppressions the producer carries forward (nullable).
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>
    /// Target height of one riser step (nullable).
    /// </summary>
    [JsonPropertyName("target_riser_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TargetRiserHeight { get; init; }

    /// <summary>
    /// Minimum going (nullable).
    /// </summary>
    [JsonPropertyName("min_going")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? MinGoing { get; init; }

    /// <summary>
    /// Minimum overhead clearance (nullable).
    /// </summary>
    [JsonPropertyName("headroom")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Headroom { get; init; }

    /// <summary>
    /// Landing variant — see <see cref="SpiralLandingKind"/> (nullable).
    /// </summary>
    [JsonPropertyName("landing_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SpiralLandingKind? LandingKind { get; init; }

    /// <summary>
    /// Rotation of the landing (nullable).
    /// </summary>
    [JsonPropertyName("landing_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? LandingAngle { get; init; }

    /// <summary>
    /// Phase in which the stair is created, if provided.
    /// </summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>
    /// Demolition phase for the stair, if provided.
    /// </summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>
    /// Whether the placed element is pinned (nullable).
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Whether the flight lies within a dwelling unit (nullable).
    /// </summary>
    [JsonPropertyName("within_dwelling_unit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WithinDwellingUnit { get; init; }

    /// <summary>
    /// Property sets keyed by set name, then by property name.
    ///
    /// <para>
    /// Stored as <see cref="IReadOnlyDictionary{TKey,TValue}"/> of
    /// <see cref="JsonElement"/> for lossless pass-through.
    /// </para>
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// IFC global ID from the source Revit element, if round-tripped (nullable).
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// Source-system element identifier, if provided (nullable).
    /// </summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>
    /// Display name, if provided (nullable).
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }
}
