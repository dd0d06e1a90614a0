/*
 * Carries one nested framing member's data for JSON exchange through System.Text.Json, with each
 * property mapped to a snake_case key by attribute. Every property is optional and init-only, and
 * a null property is left out on writing, so output holds only the fields that were set. Being a
 * sealed record, it is changed by copying with a `with` expression.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Record equality compares every property, but the dictionary and list properties compare by
/// reference, so two instances with equal but separately built collections are not equal.
/// </summary>
public sealed record NestedMemberInstance
{
    /// <summary>
    /// Only null is skipped, so a depth of 0.0 is still written; null is how "unknown" differs from
    /// zero.
    /// </summary>
    [JsonPropertyName("cross_section_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionDepth { get; init; }

    /// <summary>
    /// Left out of the output when null; otherwise written in whatever shape the Angle type
    /// serializes to.
    /// </summary>
    [JsonPropertyName("cross_section_rotation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? CrossSectionRotation { get; init; }

    /// <summary>
    /// Same rule as depth: null is omitted, but zero is written.
    /// </summary>
    [JsonPropertyName("cross_section_width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionWidth { get; init; }

    /// <summary>
    /// Family type label
    /// </summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>
    /// How FamilyType was obtained
    /// </summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>
    /// Source of family_type
    /// </summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>
    /// Nominal fire rating in hours
    /// </summary>
    [JsonPropertyName("fire_rating_hours")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FireRatingHours { get; init; }

    /// <summary>
    /// IFC GlobalId
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// Nearest level/storey
    /// </summary>
    [JsonPropertyName("level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Level? Level { get; init; }

    /// <summary>
    /// Location line — the primary linear spine for framing members (beams, columns, studs). May be Line, Arc or Ellipse.
    /// </summary>
    [JsonPropertyName("location_line")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ILineOrArcOrEllipse? LocationLine { get; init; }

    /// <summary>
    /// Detail level
    /// </summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>
    /// Declared as an interface, so the JSON shape read or written depends on how that interface's
    /// serialization is configured.
    /// </summary>
    [JsonPropertyName("material_ref")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IMaterialOrMaterialLayerSet? MaterialRef { get; init; }

    /// <summary>
    /// OBJ mesh.
    /// </summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>
    /// Written only when set; an empty string is not null and is therefore still emitted.
    /// </summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>
    /// Element or instance name
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// Phase names are plain strings with no checking here; either phase may be present without the
    /// other.
    /// </summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>
    /// Three states: true and false are both written, and only null (unset) is omitted.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Cross-section profile.
    /// </summary>
    [JsonPropertyName("profile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IProfile? Profile { get; init; }

    /// <summary>
    /// Outer key is a property set name, inner key a property name; values stay raw JsonElement so
    /// any JSON value passes through unchanged. An empty dictionary still serializes as {}.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// Structural usage classification
    /// </summary>
    [JsonPropertyName("structural_usage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StructuralFramingUsage? StructuralUsage { get; init; }

    /// <summary>
    /// A null list is omitted, but an empty list is written as [].
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
}
