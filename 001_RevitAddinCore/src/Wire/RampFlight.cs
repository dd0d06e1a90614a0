using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
    /// <summary>
    /// A ramp flight.
    /// </summary>
    public sealed record RampFlight : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
    {
        /// <summary>
        /// Authored level the ramp flight hangs from.
        /// </summary>
        [JsonPropertyName("base_level")]
        public required Level BaseLevel { get; init; }

        /// <summary>
        /// Signed cross-slope percentage across the flight. Positive rises inward from pilot's right to left; only meaningful for Ramp + Stairs-ramp geometry.
        /// </summary>
        [JsonPropertyName("cross_slope")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? CrossSlope { get; init; }

        /// <summary>
        /// Horizontal direction the ramp travels; pilot derives the placement axis from origin / terminus / direction together.
        /// </summary>
        [JsonPropertyName("direction")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Vector? Direction { get; init; }

        /// <summary>
        /// Target Revit family; see also family_type_provenance for the resolution tier.
        /// </summary>
        [JsonPropertyName("family_type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FamilyType? FamilyType { get; init; }

        /// <summary>
        /// Catalog-resolution tier — explicit | ifc-hint-bridge | keyword. Surfaces which tier produced family_type. Non-normative; legacy emitters omit the field.
        /// </summary>
        [JsonPropertyName("family_type_provenance")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TypeProvenance? FamilyTypeProvenance { get; init; }

        /// <summary>
        /// Source IFC predefined type preserved verbatim.
        /// </summary>
        [JsonPropertyName("family_type_source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FamilyTypeSource { get; init; }

        /// <summary>
        /// 22-char compressed base64 IfcGUID for cross-format identity.
        /// </summary>
        [JsonPropertyName("ifc_global_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? IfcGlobalId { get; init; }

        /// <summary>
        /// AIA E202 LOD; optional.
        /// </summary>
        [JsonPropertyName("lod")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Lod? Lod { get; init; }

        /// <summary>
        /// Optional indexed-triangle Mesh fallback for elements without a shape representation.
        /// </summary>
        [JsonPropertyName("mesh")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Mesh? Mesh { get; init; }

        /// <summary>
        /// Optional upstream AI catalogue identifier that resolved to this Wire entity.
        /// </summary>
        [JsonPropertyName("fennora_element_uid")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FennoRaElementUid { get; init; }

        /// <summary>
        /// Optional human-readable label; omitted from JSON wire form when null.
        /// </summary>
        [JsonPropertyName("name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Name { get; init; }

        /// <summary>
        /// Bbox-geometry-centre authored placement.
        /// </summary>
        [JsonPropertyName("origin")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PlacementPoint? Origin { get; init; }

        /// <summary>
        /// Phase the element was created in.
        /// </summary>
        [JsonPropertyName("phase_created")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PhaseCreated { get; init; }

        /// <summary>
        /// Phase the element was demolished in.
        /// </summary>
        [JsonPropertyName("phase_demolished")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PhaseDemolished { get; init; }

        /// <summary>
        /// Anchor flag. Pins the instance against model-space sweeps; mirrors Revit Element.Pinned.
        /// </summary>
        [JsonPropertyName("pinned")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Pinned { get; init; }

        /// <summary>
        /// Per-pset property values. Outer keys are property set names (e.g. Pset_RampFlightCommon); inner keys are property names; values are JSON-native scalars, preserving IFC string/numeric/boolean distinctions.
        /// </summary>
        [JsonPropertyName("property_sets")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

        /// <summary>
        /// Axis-parallel extent along direction.
        /// </summary>
        [JsonPropertyName("run_length")]
        public required Length RunLength { get; init; }

        /// <summary>
        /// Optional structural depth.
        /// </summary>
        [JsonPropertyName("thickness")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Length? Thickness { get; init; }

        /// <summary>
        /// Authored top level the flight tops out against.
        /// </summary>
        [JsonPropertyName("top_level")]
        public required Level TopLevel { get; init; }

        /// <summary>
        /// Per-element sequence of validation rules the authored value knowingly violates, each split into rule and reason.
        /// </summary>
        [JsonPropertyName("validation_suppressions")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

        /// <summary>
        /// Axis-perpendicular width.
        /// </summary>
        [JsonPropertyName("width")]
        public required Length Width { get; init; }
    }
}
