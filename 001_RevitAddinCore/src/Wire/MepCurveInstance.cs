using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>A pipe or duct run placed in the model plan: direction, extents, size, and routing.</summary>
public sealed record MepCurveInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>Connector or Auto. Outer diameter for pipe, equivalent round diameter for rectangular duct.</summary>
    [JsonPropertyName("diameter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Diameter { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("end_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? EndFlowDirection { get; init; }

    /// <summary>Connector.</summary>
    [JsonPropertyName("end_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EndSystemName { get; init; }

    /// <summary>Connector. FamilyAndType.</summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>Connector or Derived.</summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>Connector.</summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>Connector or Auto. Instance parameter Height Mm; rectangular ducts.</summary>
    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height { get; init; }

    /// <summary>
    /// Only this key and fennora_element_uid carry no source note. When null, the key is left
    /// out of the JSON entirely, and a document without it reads back as null. That differs from
    /// level and location_line: those are required, so reading JSON that lacks either of them fails
    /// instead of yielding an instance without them.
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("insulation_thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InsulationThickness { get; init; }

    /// <summary>Connector. Resolved Level element.</summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    /// <summary>Connector. The duct or pipe centerline as a bound line.</summary>
    [JsonPropertyName("location_line")]
    public required Line LocationLine { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>
    /// Optional in the same way as ifc_global_id: null omits the key on write, and a missing key
    /// reads back as null. This type compares by record value equality, but the list and dictionary
    /// members such as tap_connectors and property_sets compare by reference. Two instances built
    /// from the same JSON in separate reads therefore differ whenever either has a non-null list or
    /// dictionary.
    /// </summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>Connector or Auto. Resolved phase name.</summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>Connector or Auto. Instance parameter Shape Type.</summary>
    [JsonPropertyName("shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConnectorShape? Shape { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("start_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? StartFlowDirection { get; init; }

    /// <summary>Connector.</summary>
    [JsonPropertyName("start_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StartSystemName { get; init; }

    /// <summary>Connector.</summary>
    [JsonPropertyName("system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SystemName { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("tap_connectors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Connector>? TapConnectors { get; init; }

    /// <summary>Connector or Auto.</summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>Connector or Auto. Instance parameter Width Mm; rectangular ducts.</summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
