using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Wire format for a structural pile element.
/// </summary>
/// <remarks>
/// <see cref="Profile"/> is required. Every other field is optional and is
/// omitted from the JSON when null.
/// </remarks>
/// <seealso cref="PlacementPoint"/>
/// <seealso cref="FamilyType"/>
/// <seealso cref="Lod"/>
/// <seealso cref="IHasPinned"/>
/// <seealso cref="IHasIfcGlobalId"/>
public sealed record PileInstance : WireEntityData,
    IHasIfcGlobalId,
    IHasPhaseCreated,
    IHasPhaseDemolished,
    IHasPinned
{
    /// <summary>
    /// GUID reference to the parent pile cap this pile supports
    /// </summary>
    [JsonPropertyName("cap_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CapId { get; init; }

    /// <summary>
    /// Family type of this instance. Optional.
    /// </summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>
    /// Provenance tier of <see cref="FamilyType"/>. Optional.
    /// </summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>
    /// Source of <see cref="FamilyType"/>. Optional.
    /// </summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>
    /// IFC GlobalId of the element. Optional.
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// Design length of the pile. Optional.
    /// </summary>
    [JsonPropertyName("length")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Length { get; init; }

    /// <summary>
    /// Level of this instance. Optional.
    /// </summary>
    /// <seealso cref="Level"/>
    [JsonPropertyName("level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Level? Level { get; init; }

    /// <summary>
    /// Placement point for this instance. Optional.
    /// </summary>
    /// <seealso cref="PlacementPoint"/>
    [JsonPropertyName("location")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Location { get; init; }

    /// <summary>
    /// Level of detail of this instance. Optional.
    /// </summary>
    /// <seealso cref="Lod"/>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>
    /// Mesh payload. Optional.
    /// </summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>
    /// Client-supplied element identifier. Optional.
    /// </summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>
    /// Display label of this instance. Optional.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// Phase in which this instance was created. Optional.
    /// </summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>
    /// Phase in which this instance was demolished. Optional.
    /// </summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>
    /// Whether this instance is pinned. Optional.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Profile of this pile. Required.
    /// </summary>
    [JsonPropertyName("profile")]
    public required IProfile Profile { get; init; }

    /// <summary>
    /// Property sets, keyed by set name and then by property name. Optional.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// Validation suppression entries. Optional.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
}
