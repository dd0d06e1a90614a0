/*
 * Declares JSON wire records for model data: a duct element with its geometry, system, family type
 * and annotation fields, and a human edit that records a manually added element. Both are
 * immutable records built with object initializers and read or written by System.Text.Json under
 * the snake_case names in their attributes. Most duct fields are nullable and dropped from output
 * when unset, while the level and location line are mandatory. The edit record carries a fixed
 * type string next to its element spec.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RevitAddin.Core.Wire;

// Wire entity DTOs

/// <summary>An IFC duct element.</summary>
public sealed record DuctInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// Optional fields like this one carry WhenWritingNull, so an unset value is left out of the
    /// JSON rather than written as null. Reading a payload without the key leaves the property
    /// null.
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
    /// Level has the required modifier and no ignore condition, so every object initializer must
    /// set it, and System.Text.Json also treats a missing "level" key as an error on
    /// deserialization.
    /// </summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    [JsonPropertyName("lining_thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? LiningThickness { get; init; }

    /// <summary>
    /// Like Level, the location line is mandatory in both construction and deserialization.
    /// </summary>
    [JsonPropertyName("location_line")]
    public required Line LocationLine { get; init; }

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
    /// Because the type is bool?, an explicit false is still written, and only null drops the key.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Two-level map whose innermost values stay as raw JsonElement, so any JSON value kind passes
    /// through without a fixed schema or conversion.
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
    /// Null omits the key, but an empty list is not null and is written as [].
    /// </summary>
    [JsonPropertyName("tap_connectors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Connector>? TapConnectors { get; init; }

    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
/// <summary>An element_added human edit (manually added element).</summary>
public sealed record ElementAddedHumanEdit : IHumanEdit
{
    /// <summary>
    /// Required, so an added-element edit cannot be built or read without its spec.
    /// </summary>
    [JsonPropertyName("spec")]
    public required AddedElementSpec Spec { get; init; }

    /// <summary>
    /// Non-nullable with no ignore condition, so this string is written on every serialization. A
    /// "type" key in incoming JSON overwrites the default through the init setter.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "element_added";
}
