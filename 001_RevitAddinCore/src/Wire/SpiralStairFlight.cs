/*
 * Holds one spiral stair flight as an immutable record that System.Text.Json maps to and from
 * snake_case JSON keys through the property-name attributes. Base level, top level and width must
 * be set when the record is created. Every other member is nullable and is left out of the output
 * when null, so a reader cannot tell an unset value from one that was explicitly cleared. Shared
 * entity fields come from WireEntityData.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Spiral stair flight wire-format entity.
/// </summary>
public sealed record SpiralStairFlight : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned, IStairFlight
{
    /// <summary>
    /// Because the member is required, an object initializer must set it, and System.Text.Json
    /// rejects JSON that lacks base_level with a JsonException.
    /// </summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    /// <summary>
    /// Because of WhenWritingNull, only null is skipped on write, so any value that is set is
    /// always emitted.
    /// </summary>
    [JsonPropertyName("center")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Center { get; init; }

    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    [JsonPropertyName("headroom")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Headroom { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    [JsonPropertyName("inner_radius")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InnerRadius { get; init; }

    [JsonPropertyName("landing_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? LandingAngle { get; init; }

    [JsonPropertyName("landing_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SpiralLandingKind? LandingKind { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    [JsonPropertyName("min_going")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? MinGoing { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// Only null is dropped here, so an explicit false is still written as "nosing_marking": false
    /// and stays distinct from an absent value.
    /// </summary>
    [JsonPropertyName("nosing_marking")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NosingMarking { get; init; }

    [JsonPropertyName("nosing_projection")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? NosingProjection { get; init; }

    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// The outer key and the inner key select the property, and each value stays a raw JsonElement,
    /// so numbers, strings or objects pass through without typed conversion.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.Text.Json.JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// A riser count of zero is not null, so it is still serialized; only a missing count is
    /// omitted.
    /// </summary>
    [JsonPropertyName("riser_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? RiserCount { get; init; }

    [JsonPropertyName("riser_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RiserKind? RiserKind { get; init; }

    [JsonPropertyName("start_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? StartAngle { get; init; }

    [JsonPropertyName("sweep_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? SweepAngle { get; init; }

    [JsonPropertyName("target_riser_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TargetRiserHeight { get; init; }

    /// <summary>
    /// The top level is required on the same terms as the base level, so JSON that lacks top_level
    /// fails to deserialize.
    /// </summary>
    [JsonPropertyName("top_level")]
    public required Level TopLevel { get; init; }

    [JsonPropertyName("tread_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TreadDepth { get; init; }

    /// <summary>
    /// Null omits the key entirely, but an empty list is still written as an empty JSON array.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>
    /// The width is both required and non-nullable, so it is always present in the output and has
    /// no ignore condition.
    /// </summary>
    [JsonPropertyName("width")]
    public required Length Width { get; init; }

    [JsonPropertyName("within_dwelling_unit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WithinDwellingUnit { get; init; }
}
