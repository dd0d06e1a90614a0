/*
 * Serializable snapshot of one flexible duct instance for the wire format, with snake_case JSON
 * names fixed by attributes. Only Level and Points are required; every other property declared
 * here is nullable and left out of the output when null, so readers must treat a missing key as
 * unknown rather than as zero or false. As a record it gets value equality, but its list and
 * dictionary members compare by reference, not by content.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record FlexDuctInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated,
    IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// No check here links Diameter, Height or Width to Shape; all three may be set or absent
    /// independently of each other.
    /// </summary>
    [JsonPropertyName("diameter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Diameter { get; init; }

    [JsonPropertyName("end_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? EndFlowDirection { get; init; }

    [JsonPropertyName("end_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EndSystemName { get; init; }

    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    [JsonPropertyName("insulation_thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InsulationThickness { get; init; }

    /// <summary>
    /// Required: object initializers must set it, and System.Text.Json deserialization throws when
    /// the level key is absent.
    /// </summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>
    /// Nullable bool keeps three states: null drops the key, while false is still written.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Required like Level; an empty array satisfies the requirement, since no count is checked
    /// here.
    /// </summary>
    [JsonPropertyName("points")]
    public required IReadOnlyList<PlacementPoint> Points { get; init; }

    /// <summary>
    /// Values stay as raw JsonElement, so any JSON type (number, string or object) passes through
    /// without a fixed schema; each outer key selects an inner dictionary of named values.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    [JsonPropertyName("shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConnectorShape? Shape { get; init; }

    [JsonPropertyName("start_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? StartFlowDirection { get; init; }

    [JsonPropertyName("start_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StartSystemName { get; init; }

    [JsonPropertyName("system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SystemName { get; init; }

    /// <summary>
    /// Null omits the key, but an empty list is still written as an empty array.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
