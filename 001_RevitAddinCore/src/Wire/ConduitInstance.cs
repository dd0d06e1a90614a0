/*
 * Holds one conduit's data as an immutable record that System.Text.Json reads and writes under the
 * snake_case keys given on each property. Level and LocationLine are required. Every other
 * property is nullable and is left out of the output when null, so a null value and a missing key
 * read back the same way. Changes are made by copying with a `with` expression, since all setters
 * are init-only.
 */
#nullable enable

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>One instance of a conduit.</summary>
public sealed record ConduitInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// Diameter, Height and Width are separate optional lengths, and nothing here requires any one
    /// of them to be set.
    /// </summary>
    [JsonPropertyName("diameter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Diameter { get; init; }

    /// <summary>
    /// Pairs with StartFlowDirection; each end is set or left null on its own.
    /// </summary>
    [JsonPropertyName("end_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? EndFlowDirection { get; init; }

    [JsonPropertyName("end_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EndSystemName { get; init; }

    /// <summary>
    /// FamilyType, FamilyTypeProvenance and FamilyTypeSource are independent optional fields, so
    /// nothing here keeps them consistent with each other.
    /// </summary>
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
    /// Marked required, so an object initializer must set it. System.Text.Json also rejects input
    /// that lacks the "level" key.
    /// </summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    /// <summary>
    /// Required like Level and always written, because it has no JsonIgnore condition.
    /// </summary>
    [JsonPropertyName("location_line")]
    public required Line LocationLine { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>
    /// The key is named explicitly, so renaming the property leaves the JSON unchanged.
    /// </summary>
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
    /// As a nullable bool, false is still written and only null is omitted.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// A two-level map whose leaf values stay as raw JsonElement, so values of any JSON kind pass
    /// through without a fixed type.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.Text.Json.JsonElement>>? PropertySets { get; init; }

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
    /// Null omits the key, while an empty list is written as [].
    /// </summary>
    [JsonPropertyName("tap_connectors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Connector>? TapConnectors { get; init; }

    /// <summary>
    /// Same null-versus-empty rule as TapConnectors.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
