using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>One swept MEP run — a straight solid extruded along its centerline between connector
/// endpoints, in Revit as an oriented family instance (<see cref="FamilyType"/> currently
/// <c>DuctType</c> / <c>PipeType</c> / <c>CableTrayType</c> / <c>ConduitType</c>) and in IFC as
/// <c>IfcFlowSegment</c> or <c>IfcCableCarrierSegment</c>.
/// </summary>
public sealed record SweptMepRun : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>Nominal circular diameter in project-CRS metres. Omitted on noncircular runs
    /// (see <see cref="Width"/>); present on circular runs both adapters currently export.
    /// Not all runs are circular.</summary>
    [JsonPropertyName("diameter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Diameter { get; init; }

    /// <summary>Direction flow exits the run at <see cref="EndSystemName"/>. Optional — omitted
    /// when the source MEP system type carries no explicit flow direction. Same direction
    /// semantics as <see cref="StartFlowDirection"/>.</summary>
    [JsonPropertyName("end_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? EndFlowDirection { get; init; }

    /// <summary>The MEP system serving at the run's end — the post-recognition canonical
    /// system identifier matching <c>MepSystem.EndSystemId</c>'s resolution target.
    /// Symmetric with <see cref="StartSystemName"/>. Optional — omitted on terminal runs that
    /// don't carry an end-side system connector.</summary>
    [JsonPropertyName("end_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EndSystemName { get; init; }

    /// <summary>The run's family — Revit <c>DuctType</c>/<c>PipeType</c>/<c>CableTrayType</c>/
    /// <c>ConduitType</c>, IFC <c>IfcFlowSegment</c>/<c>IfcCableCarrierSegment</c>.</summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>Provenance of the emitted <see cref="FamilyType"/> per
    /// canonical-elements.md's Type-resolution rule — `Grounded` when
    /// the run's family type was sourced from the BIM; `Inferred` when Core's
    /// classification rule assigned it. Absent only in
    /// wire fixtures predating the type-resolution dimension.
    /// Symmetric with <see cref="WireBuildingElement.FamilyTypeProvenance"/> —
    /// same type + same on-the-wire semantics.
    /// <c>[JsonIgnore(WhenWritingNull)]</c> per the "Wire&nbsp;format&nbsp;&mdash;
    /// &nbsp;absence is never null" framing in invariant&nbsp;9.</summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>BIM-derived source identifier for <see cref="FamilyType"/>
    /// when <see cref="FamilyTypeProvenance"/> is <c>Grounded</c> per
    /// canonical-elements.md's Type-resolution rule (e.g.,
    /// <c>"Duct-Round-Insulated"</c>). Absent when Core's classification rule
    /// inferred the family type.
    /// <c>[JsonIgnore(WhenWritingNull)]</c> per the "Wire&nbsp;format&nbsp;&mdash;
    /// &nbsp;absence is never null" framing in invariant&nbsp;9.</summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>Nominal height in project-CRS metres (omitted for circular runs).</summary>
    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height { get; init; }

    /// <summary>The source element's IfcGUID. Optional — Revit-sourced runs omit it (the
    /// exchange identifies elements by the canonical wire ElementId);
    /// IFC-sourced runs populate it. Provenance-only, never an identity key — the
    /// same <c>IfcGlobalId</c> field shape on every <c>WireEntityData</c> subtype.</summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>Thickness of the run's external insulation layer in project-CRS metres. Omitted on
    /// unlined runs — no explicit 0.0 emit per "Wire&nbsp;format&nbsp;&mdash;&nbsp;absence
    /// is&nbsp;never&nbsp;null".</summary>
    [JsonPropertyName("insulation_thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? InsulationThickness { get; init; }

    /// <summary>The host <see cref="Wire.Level"/>
    /// (canonical-elements.md "IDs — application-assigned handles, not geometry").
    /// Required — every placed run has a host level on the Revit side, and an
    /// <c>IfcBuildingStorey</c>-containment-derived host on the IFC side.</summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    /// <summary>The run's level of development as a labeled tier. Optional; omitted when no LOD
    /// parameter resolves.</summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>The FennoRa canonical <c>Element.uid</c> string for this run. Revit emits
    /// the uid value or omits.
    /// Symmetric with <see cref="WireBuildingElement.FennoRaElementUid"/>
    /// and <see cref="WireStructuralElement.FennoRaElementUid"/>.</summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>The run's name — Revit instance name, IFC <c>IfcFlowSegment.Name</c>.</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>Create/demolish phase values — populated from the Revit instance's
    /// created/demolished phase when emitting within a Phase context.
    /// Optional — `[JsonIgnore(WhenWritingNull)]` per discipline (a) of
    /// the "Wire&nbsp;format&nbsp;&mdash;&nbsp;absence is&nbsp;never&nbsp;null"
    /// framing in invariant&nbsp;9.</summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <inheritdoc cref="PhaseCreated"/>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>Whether Revit's pin was active for this run. IFC source carries no pin
    /// concept and leaves it absent.</summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>The run's full standards property sets (Pset_DuctSegmentCommon, Pset_PipeSegmentCommon,
    /// Pset_CableCarrierSegmentCommon, …) —
    /// pset name to that pset's properties. Optional.</summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>Canonical-enum cross-section shape per canonical-elements.md Shape rule.
    /// Optional; omitted when no shape resolves.</summary>
    [JsonPropertyName("shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConnectorShape? Shape { get; init; }

    /// <summary>Direction flow enters the run at <see cref="StartSystemName"/>. Optional —
    /// omitted when the source MEP system type carries no explicit flow direction.</summary>
    [JsonPropertyName("start_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? StartFlowDirection { get; init; }

    /// <summary>The MEP system serving at the run's start — the post-recognition canonical
    /// system identifier matching <c>MepSystem.StartSystemId</c>'s resolution target.
    /// Symmetric with <see cref="EndSystemName"/>.</summary>
    [JsonPropertyName("start_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StartSystemName { get; init; }

    /// <summary>The run's serving MEP system — what the exchange recognizer produces
    /// into <c>MepSystem.ServedRunIds</c> on the system side.</summary>
    [JsonPropertyName("system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SystemName { get; init; }

    /// <summary>Per-entity validation suppressions — the entity's own kind of the shared
    /// "Validation&nbsp;suppressions" shape in <c>contracts/wire/wire-envelope.schema.json</c>.
    /// Present when at least one validation allow-list entry targets this
    /// run; absent otherwise. Each entry names the suppressed check under
    /// <see cref="ValidationSuppression.Code"/> and carries the decision-of-record citation and
    /// reason — surfaced, never silent.</summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>Nominal width in project-CRS metres (omitted for circular runs — see
    /// Diameter).</summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
