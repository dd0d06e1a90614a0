using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One placed wall: its location line on a base level, its vertical extent (a top level with an
/// offset, or an unconnected height), its type, joins and assembly source. Required members carry
/// no ignore condition and System.Text.Json rejects input that lacks any of them; optional members
/// are left out when null.
/// </summary>
public sealed record WallInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    [JsonPropertyName("assembly_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallAssemblySource? AssemblySource { get; init; }

    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    [JsonPropertyName("base_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? BaseOffset { get; init; }

    [JsonPropertyName("elevation_profile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Polygon? ElevationProfile { get; init; }

    /// <summary>
    /// Without a type the wall takes the default type its IsExternal flag names.
    /// </summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallType? FamilyType { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    [JsonPropertyName("flipped")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Flipped { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// Nullable so that "not set" stays distinct from false. False is written and null is left out.
    /// </summary>
    [JsonPropertyName("is_external")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsExternal { get; init; }

    [JsonPropertyName("join_end")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallEndJoin? JoinEnd { get; init; }

    [JsonPropertyName("join_start")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallEndJoin? JoinStart { get; init; }

    [JsonPropertyName("location_line")]
    public required ILineOrArcOrEllipse LocationLine { get; init; }

    [JsonPropertyName("location_line_reference")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallLocationLine? LocationLineReference { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    [JsonPropertyName("top_level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Level? TopLevel { get; init; }

    [JsonPropertyName("top_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? TopOffset { get; init; }

    /// <summary>
    /// Used only when the span cannot be computed from the base and top levels.
    /// </summary>
    [JsonPropertyName("unconnected_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? UnconnectedHeight { get; init; }
}
