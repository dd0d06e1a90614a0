/*
 * Describes one placed door as an immutable record that System.Text.Json maps to and from
 * snake_case keys. It extends the shared entity data with the IFC id, phase and pin contracts.
 * Only the family type and host id are required. Every other property is nullable and left out of
 * the written JSON when null, so a reader sees the key as absent rather than getting a default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Record equality compares each property with its default comparer, so the list and dictionary
/// properties match only when they are the same instances, not when their contents agree.
/// </summary>
public sealed record DoorInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// Optional facts such as this role or the flip flags below stay null when unknown; because
    /// nulls are not written, an omitted key and an explicit false stay distinct after a round
    /// trip.
    /// </summary>
    [JsonPropertyName("exit_role")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DoorExitRole? ExitRole { get; init; }

    [JsonPropertyName("facing_flipped")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? FacingFlipped { get; init; }

    /// <summary>
    /// The required modifier makes the compiler demand this in every initializer, and
    /// System.Text.Json likewise rejects input that lacks the family_type key.
    /// </summary>
    [JsonPropertyName("family_type")]
    public required DoorType FamilyType { get; init; }

    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    [JsonPropertyName("fire_rating_hours")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FireRatingHours { get; init; }

    [JsonPropertyName("hand_flipped")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HandFlipped { get; init; }

    /// <summary>
    /// Also required; the value is kept as an opaque string with no format check here.
    /// </summary>
    [JsonPropertyName("host_id")]
    public required string HostId { get; init; }

    /// <summary>
    /// Stored as a plain list of numbers with no fixed length, so consumers must check the
    /// component count before reading it as a direction.
    /// </summary>
    [JsonPropertyName("host_plan_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<double>? HostPlanDirection { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    [JsonPropertyName("ifc_opening_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcOpeningGlobalId { get; init; }

    [JsonPropertyName("latch_release_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? LatchReleaseHeight { get; init; }

    [JsonPropertyName("latch_release_on_inside")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LatchReleaseOnInside { get; init; }

    [JsonPropertyName("latch_self_locking")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LatchSelfLocking { get; init; }

    [JsonPropertyName("level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Level? Level { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    [JsonPropertyName("mark")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Mark { get; init; }

    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Origin { get; init; }

    [JsonPropertyName("panic_hardware")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? PanicHardware { get; init; }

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
    /// Keyed first by property-set name and then by property name; values stay as raw JsonElement,
    /// so numbers, strings or nested objects pass through without a typed model.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    [JsonPropertyName("self_closing")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SelfClosing { get; init; }

    [JsonPropertyName("self_latching")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SelfLatching { get; init; }

    [JsonPropertyName("threshold_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? ThresholdHeight { get; init; }

    /// <summary>
    /// An empty list is written as [], while null writes no key at all.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
}
