using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A multi-flight stair assembly: the levels it spans, its flights and landings,
/// the rails and supports attached to it, and the dimensional inputs used to build it.
/// </summary>
public sealed record NestedStair
{
    /// <summary>Ground floor of the assembly.</summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    /// <summary>Whether the plugin should generate the stair's handrails.</summary>
    [JsonPropertyName("derive_rails")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DeriveRails { get; init; }

    /// <summary>Horizontal direction vector of the climb at the origin.</summary>
    [JsonPropertyName("direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vector? Direction { get; init; }

    /// <summary>Stair type shared by every flight.</summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>Provenance of <see cref="FamilyType"/>.</summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>Original name for <see cref="FamilyType"/> when it was reused.</summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>Widths of the flights.</summary>
    [JsonPropertyName("flight_widths")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Length>? FlightWidths { get; init; }

    /// <summary>The flight bodies, in climb order.</summary>
    [JsonPropertyName("flights")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<IStairFlight>? Flights { get; init; }

    /// <summary>The guard (hand-railing) height above each flight.</summary>
    [JsonPropertyName("guard_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? GuardHeight { get; init; }

    /// <summary>Turn handedness of the run; absent for a straight stair.</summary>
    [JsonPropertyName("handedness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StairHandedness? Handedness { get; init; }

    /// <summary>The step-to-top-of-handrail height for this stair assembly.</summary>
    [JsonPropertyName("handrail_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? HandrailHeight { get; init; }

    /// <summary>Stair-owned unique IFC GlobalId.</summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>The inner radius of the stair.</summary>
    [JsonPropertyName("inner_radius")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InnerRadius { get; init; }

    /// <summary>Run of each inter-flight landing.</summary>
    [JsonPropertyName("landing_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? LandingDepth { get; init; }

    /// <summary>Materialized landing rectangles.</summary>
    [JsonPropertyName("landings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<StairLanding>? Landings { get; init; }

    /// <summary>The level of detail the stair geometry is expressed to.</summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>The optimizer-graph element UID, when the optimizer drove this conversion.</summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>User-editable name.</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>Where the assembly's sketch originates.</summary>
    [JsonPropertyName("origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Origin { get; init; }

    /// <summary>Phase the stair is brought into existence in.</summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>Phase the stair is taken out of existence in.</summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>Lock flag: when true the stair is kept in place.</summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>Namespaced property sets riding the stair element.</summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>Per-rail GlobalIds, keyed by flight.</summary>
    [JsonPropertyName("rail_global_ids")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? RailGlobalIds { get; init; }

    /// <summary>The rail members of this stair.</summary>
    [JsonPropertyName("rails")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RailingInstance>? Rails { get; init; }

    /// <summary>The rails built together with this stair.</summary>
    [JsonPropertyName("rails_built_with_stair")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RailingInstance>? RailsBuiltWithStair { get; init; }

    /// <summary>Number of risers across the whole assembly.</summary>
    [JsonPropertyName("riser_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? RiserCount { get; init; }

    /// <summary>Ordered riser-index splits partitioning the run into per-flight blocks.</summary>
    [JsonPropertyName("riser_splits")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<long>? RiserSplits { get; init; }

    /// <summary>Overall shape of the assembly.</summary>
    [JsonPropertyName("shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NestedStairShape? Shape { get; init; }

    /// <summary>Nested member children governed by this stair, such as support posts.</summary>
    [JsonPropertyName("supports")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<NestedMemberInstance>? Supports { get; init; }

    /// <summary>The swept arc angle.</summary>
    [JsonPropertyName("sweep_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? SweepAngle { get; init; }

    /// <summary>Target rise per riser.</summary>
    [JsonPropertyName("target_riser_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TargetRiserHeight { get; init; }

    /// <summary>Highest level the assembly serves.</summary>
    [JsonPropertyName("top_level")]
    public required Level TopLevel { get; init; }

    /// <summary>The per-tread run depth.</summary>
    [JsonPropertyName("tread_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TreadDepth { get; init; }

    /// <summary>Caller-supplied validation suppressions for this stair.</summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>Offset of the walk line from the inner boundary.</summary>
    [JsonPropertyName("walk_line_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? WalkLineOffset { get; init; }

    /// <summary>Flight sides selected to sit flush against a wall, keyed by flight.</summary>
    [JsonPropertyName("wall_flush_sides")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyList<StairFlightSide>>? WallFlushSides { get; init; }

    /// <summary>Gap of the stair well between the flights.</summary>
    [JsonPropertyName("well_gap")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? WellGap { get; init; }

    /// <summary>Width of the stair.</summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
