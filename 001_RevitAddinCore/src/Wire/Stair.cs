/*
 * Defines the JSON wire shape of a stair element as an immutable record, mapping each C# property
 * to a snake_case key through System.Text.Json attributes. Only the base and top levels are
 * required. Every other member is nullable and is left out of serialized output when null, so a
 * payload carries just the values that were set. The type holds no logic of its own: geometry
 * settings, flight and landing lists, rail lists, phase and identity data and free-form property
 * sets travel side by side without being checked against each other here.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// As a sealed record it gets member-by-member value equality, but list and dictionary members
/// compare by reference. Two stairs built from separately created but equal lists are therefore not
/// equal, and a with expression copies those references rather than the collections.
/// </summary>
public sealed record Stair : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// Because of the required modifier, code creating a Stair must set this in its object
    /// initializer. System.Text.Json, where it honors required members, also rejects input that
    /// lacks base_level.
    /// </summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    /// <summary>
    /// A nullable bool has three states here. Null is omitted from output while an explicit false
    /// is written, so readers can tell an unset flag from a disabled one. Pinned below behaves the
    /// same way.
    /// </summary>
    [JsonPropertyName("derive_rails")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DeriveRails { get; init; }

    [JsonPropertyName("derived_rails")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RailingInstance>? DerivedRails { get; init; }

    [JsonPropertyName("direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vector? Direction { get; init; }

    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    [JsonPropertyName("flight_widths")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Length>? FlightWidths { get; init; }

    [JsonPropertyName("flights")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<IStairFlightWire>? Flights { get; init; }

    [JsonPropertyName("guard_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? GuardHeight { get; init; }

    [JsonPropertyName("handedness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StairHandedness? Handedness { get; init; }

    [JsonPropertyName("handrail_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? HandrailHeight { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    [JsonPropertyName("inner_radius")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InnerRadius { get; init; }

    [JsonPropertyName("landing_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? LandingDepth { get; init; }

    [JsonPropertyName("landings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<StairLanding>? Landings { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Origin { get; init; }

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
    /// Values are kept as raw JsonElement, so their types are not fixed by this record. Each outer
    /// key maps to an inner dictionary of names to values; for example, one set with two entries
    /// serializes as a two-level nested JSON object.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    [JsonPropertyName("rail_global_ids")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? RailGlobalIds { get; init; }

    /// <summary>
    /// Rails, derived_rails and rails_built_with_stair are three separate lists of the same element
    /// type. Nothing in this record keeps them consistent or stops an instance appearing in more
    /// than one.
    /// </summary>
    [JsonPropertyName("rails")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RailingInstance>? Rails { get; init; }

    [JsonPropertyName("rails_built_with_stair")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RailingInstance>? RailsBuiltWithStair { get; init; }

    /// <summary>
    /// Counts use long, so values beyond the int range deserialize without overflow. No range or
    /// sign check is made here, and riser_splits is not compared against this count.
    /// </summary>
    [JsonPropertyName("riser_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? RiserCount { get; init; }

    [JsonPropertyName("riser_splits")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<long>? RiserSplits { get; init; }

    [JsonPropertyName("shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StairShape? Shape { get; init; }

    [JsonPropertyName("supports")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<NestedMemberInstance>? Supports { get; init; }

    [JsonPropertyName("sweep_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? SweepAngle { get; init; }

    [JsonPropertyName("target_riser_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TargetRiserHeight { get; init; }

    /// <summary>
    /// Like base_level, this is required and has no null-omission attribute, so the top_level key
    /// is written on every serialization.
    /// </summary>
    [JsonPropertyName("top_level")]
    public required Level TopLevel { get; init; }

    [JsonPropertyName("tread_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TreadDepth { get; init; }

    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    [JsonPropertyName("walk_line_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? WalkLineOffset { get; init; }

    /// <summary>
    /// Each key maps to a list of flight sides. This record does not interpret or validate the key
    /// strings.
    /// </summary>
    [JsonPropertyName("wall_flush_sides")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyList<StairFlightSide>>? WallFlushSides { get; init; }

    [JsonPropertyName("well_gap")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? WellGap { get; init; }

    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
