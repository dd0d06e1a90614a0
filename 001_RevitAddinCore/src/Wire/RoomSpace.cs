/*
 * Carries one room's data as an immutable record that System.Text.Json maps to the snake_case keys
 * given by each JsonPropertyName. Every property is init-only, so a changed room is made with a
 * `with` expression that yields a new record. Level and Name are required; every other property is
 * nullable and is left out of the JSON when null. As a result, a missing key and an explicit JSON
 * null both read back as null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A bounded space.
/// </summary>
public sealed record RoomSpace : WireEntityData, IHasPinned, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished
{
    [JsonPropertyName("base_finish")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseFinish { get; init; }

    [JsonPropertyName("boundary")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Polygon? Boundary { get; init; }

    [JsonPropertyName("ceiling_finish")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CeilingFinish { get; init; }

    [JsonPropertyName("department")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Department { get; init; }

    [JsonPropertyName("dwelling_unit_accessibility")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DwellingUnitAccessibility { get; init; }

    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    [JsonPropertyName("floor_finish")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FloorFinish { get; init; }

    /// <summary>
    /// The height is a bare double, unlike RoutedTravelDistance, which uses Length. A height of 0
    /// is still written; only null drops the key.
    /// </summary>
    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Height { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// Because this is required, every object initializer must set it. System.Text.Json also treats
    /// required members as mandatory, so reading JSON without "level" fails instead of producing a
    /// null Level.
    /// </summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>
    /// Like Level, this must be set. An empty string still meets the requirement and is written out
    /// as-is.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("notable_aspect_ratios")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NotableAspectRatios? NotableAspectRatios { get; init; }

    [JsonPropertyName("number")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Number { get; init; }

    [JsonPropertyName("occupancy")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Occupancy { get; init; }

    [JsonPropertyName("occupant_load_factor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? OccupantLoadFactor { get; init; }

    [JsonPropertyName("origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Origin { get; init; }

    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>
    /// This value has three states. Null omits the key, while false is still serialized, because
    /// the ignore condition only checks for null.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Maps each property set name to its properties, and keeps each value as a raw JsonElement so
    /// any JSON type passes through unconverted. Record equality compares this dictionary by
    /// reference. Two rooms whose property sets hold equal contents in separate dictionaries
    /// therefore compare as unequal.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    [JsonPropertyName("routed_distance_fingerprint")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RoutedDistanceFingerprint { get; init; }

    [JsonPropertyName("routed_travel_distance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? RoutedTravelDistance { get; init; }

    /// <summary>
    /// Like PropertySets, this list takes part in record equality by reference, not by its items.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    [JsonPropertyName("wall_finish")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WallFinish { get; init; }
}
