using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A single column instance — structural OR architectural.
/// One class per concept with a <see cref="ColumnKind">Kind</see> discriminator.
/// Structural columns typically carry parametric cross-section dimensions
/// (Depth × Width for I/H/L shapes; Radius for circular hollow sections) or a
/// <see cref="Profile"/>; architectural columns usually carry <see cref="Mesh"/>
/// geometry, and the cross-section / profile fields may be null in that case.
/// </summary>
public sealed record ColumnInstance : WireEntityData, IHasIfcGlobalId,
    IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// The bottom level of the instance. Every instance has both
    /// base AND top levels populated.
    /// </summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    /// <summary>
    /// Offset of the instance's bottom face above <see cref="BaseLevel"/>.
    /// Omitted from the wire when null.
    /// </summary>
    [JsonPropertyName("base_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? BaseOffset { get; init; }

    /// <summary>
    /// I/H/L-shapes depth (front-to-back).
    /// </summary>
    [JsonPropertyName("cross_section_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionDepth { get; init; }

    /// <summary>
    /// Circular hollow section radius (half the outer diameter).
    /// </summary>
    [JsonPropertyName("cross_section_radius")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionRadius { get; init; }

    /// <summary>
    /// I/H/L-shapes width (side-to-side).
    /// </summary>
    [JsonPropertyName("cross_section_width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionWidth { get; init; }

    /// <summary>
    /// The element's family type.
    /// </summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>
    /// Origin of the family-type name emission: curated, derived from the
    /// type description, or passed through unchanged from the source.
    /// </summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>
    /// The actual source-side family-type identifier (never rewritten).
    /// The canonical <see cref="FamilyType"/> value may differ; this field
    /// preserves the original string for joins back to source-side queries.
    /// </summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>
    /// Per-instance fire rating in hours.
    /// </summary>
    [JsonPropertyName("fire_rating_hours")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FireRatingHours { get; init; }

    /// <summary>
    /// Overall column height.
    /// </summary>
    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Height { get; init; }

    /// <summary>
    /// IFC GUID. null on elements without one.
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// Discriminator distinguishing structural columns from architectural
    /// columns.
    /// </summary>
    [JsonPropertyName("kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ColumnKind? Kind { get; init; }

    /// <summary>
    /// World location of the column's centerline base.
    /// </summary>
    [JsonPropertyName("location")]
    public required PlacementPoint Location { get; init; }

    /// <summary>
    /// Level-of-detail tier of the instance.
    /// </summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>
    /// Either the linked material or material layer set; null when neither is set.
    /// </summary>
    [JsonPropertyName("material_ref")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IMaterialOrMaterialLayerSet? MaterialRef { get; init; }

    /// <summary>
    /// Surface mesh of the instance; null when the cross-section is
    /// described parametrically.
    /// </summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>
    /// Canonical Lanlafen-AI element UUID; null when absent.
    /// </summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>
    /// Instance-level Name parameter. Distinct from
    /// <see cref="FamilyType"/>; Name is the user-editable display name.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// Revit Phase the host was created in.
    /// </summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>
    /// Revit Phase the host was demolished in.
    /// </summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>
    /// Whether the instance is pinned.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Cross-section outline, expressed as a shape-discriminated
    /// <see cref="IProfile"/> record. Null when no profile is identified.
    /// </summary>
    [JsonPropertyName("profile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IProfile? Profile { get; init; }

    /// <summary>
    /// IfcPropertySet values. TWO-LEVEL SHAPE: outer key is the property-set
    /// name; inner key is the property name within that set. Each leaf is a
    /// raw <see cref="System.Text.Json.JsonElement"/>.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// Rotation of the instance; null when unknown.
    /// </summary>
    [JsonPropertyName("rotation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Rotation? Rotation { get; init; }

    /// <summary>
    /// Top level of the instance.
    /// </summary>
    [JsonPropertyName("top_level")]
    public required Level TopLevel { get; init; }

    /// <summary>
    /// Offset of the instance's top face above
    /// <see cref="TopLevel"/>. Omitted from the wire when null.
    /// </summary>
    [JsonPropertyName("top_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? TopOffset { get; init; }

    /// <summary>
    /// Per-instance validation-suppression markers.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
}
