using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Represents a wire-format CableTrayInstance entity.
/// </summary>
public sealed record CableTrayInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished,
    IHasPinned
{
    /// <summary>
    /// Gets the required Level.
    /// </summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    /// <summary>
    /// Gets the required LocationLine.
    /// </summary>
    [JsonPropertyName("location_line")]
    public required Line LocationLine { get; init; }

    /// <summary>
    /// Gets the optional Diameter.
    /// </summary>
    [JsonPropertyName("diameter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length Diameter { get; init; }

    /// <summary>
    /// Gets the optional EndFlowDirection.
    /// </summary>
    [JsonPropertyName("end_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? EndFlowDirection { get; init; }

    /// <summary>
    /// Gets the optional EndSystemName.
    /// </summary>
    [JsonPropertyName("end_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EndSystemName { get; init; }

    /// <summary>
    /// Gets the optional FamilyType.
    /// </summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType FamilyType { get; init; }

    /// <summary>
    /// Gets the optional FamilyTypeProvenance.
    /// </summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>
    /// Gets the optional FamilyTypeSource.
    /// </summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>
    /// Gets the optional Height.
    /// </summary>
    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length Height { get; init; }

    /// <summary>
    /// Gets the optional IfcGlobalId.
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// Gets the optional InsulationThickness.
    /// </summary>
    [JsonPropertyName("insulation_thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length InsulationThickness { get; init; }

    /// <summary>
    /// Gets the optional Lod.
    /// </summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>
    /// Gets the optional FennoRaElementUid.
    /// </summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>
    /// Gets the optional Name.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// Gets the optional PhaseCreated.
    /// </summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>
    /// Gets the optional PhaseDemolished.
    /// </summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>
    /// Gets the optional Pinned.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Gets the optional PropertySets.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// Gets the optional Shape.
    /// </summary>
    [JsonPropertyName("shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConnectorShape? Shape { get; init; }

    /// <summary>
    /// Gets the optional StartFlowDirection.
    /// </summary>
    [JsonPropertyName("start_flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? StartFlowDirection { get; init; }

    /// <summary>
    /// Gets the optional StartSystemName.
    /// </summary>
    [JsonPropertyName("start_system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StartSystemName { get; init; }

    /// <summary>
    /// Gets the optional SystemName.
    /// </summary>
    [JsonPropertyName("system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SystemName { get; init; }

    /// <summary>
    /// Gets the optional TapConnectors.
    /// </summary>
    [JsonPropertyName("tap_connectors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Connector>? TapConnectors { get; init; }

    /// <summary>
    /// Gets the optional ValidationSuppressions.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>
    /// Gets the optional Width.
    /// </summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length Width { get; init; }

    /// <summary>
    /// Initializes a new instance of the <see cref="CableTrayInstance"/> class.
    /// </summary>
    public CableTrayInstance()
    {
    }

    /// <summary>
    /// Copy constructor that `with` expressions and cloning go through, replacing the one the
    /// compiler would otherwise generate. SetsRequiredMembers marks Level and LocationLine as
    /// assigned here, so callers need no object initializer for them. Private access is allowed
    /// because the record is sealed. Equality and printing stay compiler-generated and are
    /// unaffected.
    /// </summary>
    [SetsRequiredMembers]
    private CableTrayInstance(CableTrayInstance original)
        : base(original)
    {
        // Every property declared in this record must appear in this list. The base call copies
        // only what WireEntityData holds, so a property left out here would come back at its
        // default after a `with` copy.
        this.Diameter = original.Diameter;
        this.EndFlowDirection = original.EndFlowDirection;
        this.EndSystemName = original.EndSystemName;
        this.FamilyType = original.FamilyType;
        this.FamilyTypeProvenance = original.FamilyTypeProvenance;
        this.FamilyTypeSource = original.FamilyTypeSource;
        this.Height = original.Height;
        this.IfcGlobalId = original.IfcGlobalId;
        this.InsulationThickness = original.InsulationThickness;
        // These two lines are what make the SetsRequiredMembers claim true. Dropping either leaves
        // a required member unassigned on every copy.
        this.Level = original.Level;
        this.LocationLine = original.LocationLine;
        this.Lod = original.Lod;
        this.FennoRaElementUid = original.FennoRaElementUid;
        this.Name = original.Name;
        this.PhaseCreated = original.PhaseCreated;
        this.PhaseDemolished = original.PhaseDemolished;
        this.Pinned = original.Pinned;
        // Only the reference is copied, so the copy and the original share the same dictionary
        // instance. The same holds for TapConnectors and ValidationSuppressions.
        this.PropertySets = original.PropertySets;
        this.Shape = original.Shape;
        this.StartFlowDirection = original.StartFlowDirection;
        this.StartSystemName = original.StartSystemName;
        this.SystemName = original.SystemName;
        this.TapConnectors = original.TapConnectors;
        this.ValidationSuppressions = original.ValidationSuppressions;
        this.Width = original.Width;
    }
}
