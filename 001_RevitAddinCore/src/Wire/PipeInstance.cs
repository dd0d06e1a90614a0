using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// `pipe_instance` per docs/architecture/wire-schema.md. A single pipe segment instance.
/// </summary>
/// <remarks>Codifies docs/architecture/wire-schema.md §`pipe_instance`.</remarks>
public sealed record PipeInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>Pipe outer diameter. Wire wrapper form `{ "mm": <number> }`.</summary>
    [JsonPropertyName("diameter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Diameter { get; init; }

    /// <summary>Pipe end flow direction (BIM-model axis).</summary>
    [JsonPropertyName("end_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? EndFlowDirection { get; init; }

    /// <summary>Engineering-system label at the pipe end.</summary>
    [JsonPropertyName("end_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EndSystemName { get; init; }

    /// <summary>Revit family/type pair. Omitted from the wire when null.</summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>Where `family_type` came from (`explicit` | `mapped` | `convention`).</summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>Authored token. Required when family_type_provenance = mapped.</summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>Pipe height / thickness across (vertical for horizontal segments).</summary>
    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height { get; init; }

    /// <summary>22-char IFC GlobalId.</summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>Thickness of insulation jacket (if any). Null = no insulation.</summary>
    [JsonPropertyName("insulation_thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InsulationThickness { get; init; }

    /// <summary>Architectural level the entity sits on. Required.</summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    /// <summary>Pipe axis centreline endpoints. Required.</summary>
    [JsonPropertyName("location_line")]
    public required Line LocationLine { get; init; }

    /// <summary>
    /// Wire key `lod`, omitted from the wire when null. A payload without the key and one with an
    /// explicit `null` both read back as null, so the two cannot be told apart after a round trip.
    /// </summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>Lanlafen AI element UID for cross-agent unambiguous roundtrip.</summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>Display name from Revit.</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>Opaque phase-created token divined from instance parameters; informs A006 agent matcher. Not claimed to be a valid IFC Task name. Null = no reliable mapping from the model.</summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>Phase in which the entity was demolished, opaque token from model params. Codified from docs/architecture/wire-schema.md §`$defs.phaseDemolished`; authoring conventions beyond the regex are not asserted here.</summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>Pin state from Revit.</summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>Raw IFC properties keyed by property set, then property name.</summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.Text.Json.JsonElement>>? PropertySets { get; init; }

    /// <summary>Opaque display hint. Required when family_type_provenance = convention.</summary>
    [JsonPropertyName("shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConnectorShape? Shape { get; init; }

    /// <summary>Pipe start flow direction (BIM-model axis).</summary>
    [JsonPropertyName("start_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? StartFlowDirection { get; init; }

    /// <summary>Engineering-system label at the pipe start.</summary>
    [JsonPropertyName("start_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StartSystemName { get; init; }

    /// <summary>Engineering-system label (A022 for pipes).</summary>
    [JsonPropertyName("system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SystemName { get; init; }

    /// <summary>Branch/tap points along the pipe run. `null` = unset; `[]` = authored explicitly as none.</summary>
    [JsonPropertyName("tap_connectors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Connector>? TapConnectors { get; init; }

    /// <summary>Validation-rule opt-outs. `null` ≡ `[]`.</summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>Pipe width across the run perpendicular to height.</summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
