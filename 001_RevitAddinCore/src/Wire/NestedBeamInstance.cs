using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A beam instance nested inside a host element.
/// </summary>
public sealed record NestedBeamInstance
{
    // === Optional geometry override ===

    /// <summary>
    /// Height of the nested beam's cross-section at element end E0,
    /// feet.  Optional: this and <see cref="CrossSectionWidth" /> are
    /// supplied together or omitted together.  <c>NestedBeamInstance</c>
    /// fields are independent of the host element's overrides — each
    /// nested beam carries its own.
    /// </summary>
    [JsonPropertyName("cross_section_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionDepth { get; init; }

    /// <summary>
    /// Width of the nested beam's cross-section at element end E0, feet.
    /// Optional — see <see cref="CrossSectionDepth" />.
    /// </summary>
    [JsonPropertyName("cross_section_width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionWidth { get; init; }

    /// <summary>
    /// Family type identifier for the nested beam.
    /// </summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>
    /// How the writer should obtain the declared family type for this
    /// nested beam.
    /// </summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>
    /// Family source text shipped with the family type.
    /// </summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>
    /// Numeric fire-resistance rating, hours.
    /// </summary>
    [JsonPropertyName("fire_rating_hours")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FireRatingHours { get; init; }

    /// <summary>
    /// 22-char compressed IFC GlobalId of the element this nested beam
    /// was reconstructed from.
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// The host Level the nested beam is hosted on.
    /// </summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    // === Location line ===

    /// <summary>
    /// The nested beam's reference axis — a line, arc or ellipse.
    /// </summary>
    [JsonPropertyName("location_line")]
    public required ILineOrArcOrEllipse LocationLine { get; init; }

    // === Level of Detail ===

    /// <summary>
    /// Target Level of Development for the nested beam.
    /// </summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    // === Material assignment ===

    /// <summary>
    /// Physical material assignment for the nested beam, or
    /// <c>null</c> when no material has been resolved yet.
    /// </summary>
    [JsonPropertyName("material_ref")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IMaterialOrMaterialLayerSet? MaterialRef { get; init; }

    // === Mesh availability gating ===

    /// <summary>
    /// Optional polymesh fallback for the nested beam.
    /// </summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>
    /// Lanlafen AI's stable per-element identifier.  Null means "absent";
    /// an authored value is never overwritten.
    /// </summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>
    /// Authored element Name, byte-exact — never merged, truncated, or
    /// trimmed.  Null means "absent".
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// Native creation-phase name of the nested beam.  Optional.
    /// </summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>
    /// Native demolition-phase name (see <see cref="PhaseCreated" />).
    /// Optional.
    /// </summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>
    /// Whether the nested beam is pinned (immovable).  Optional.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    // === Cross-section profile (optional override) ===

    /// <summary>
    /// Optional cross-section profile for the nested beam.
    /// </summary>
    [JsonPropertyName("profile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IProfile? Profile { get; init; }

    // === Authored property sets ===

    /// <summary>
    /// Optional authored property sets, keyed by set name and then by
    /// property name, with each property's value as authored.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    // === Per-instance structural usage ===

    /// <summary>
    /// Optional structural-usage code of the nested beam.
    /// </summary>
    [JsonPropertyName("structural_usage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StructuralFramingUsage? StructuralUsage { get; init; }

    // === Per-element validation-suppression diagnostics ===

    /// <summary>
    /// Optional diagnostic suppression entries emitted by upstream
    /// pipelines.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
}
