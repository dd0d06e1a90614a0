/*
 * Carries one railing as an immutable record that System.Text.Json reads and writes, each property
 * mapped to a snake_case key by its JsonPropertyName attribute. Every property has an init-only
 * setter, so values are fixed by an object initializer, a with-expression or deserialization, and
 * are not changed afterwards. Every property is left out of written JSON while it is null, so the
 * output holds only the keys that were set. The record derives from WireEntityData and declares
 * the IHas interfaces shown on its declaration.
 */
#pragma warning disable CS1591
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>railing_instance feeds broad-band railing mesh discipline (handrail approximation through parametric-railing geometry). Fields follow the shared model-entity identity pattern; LOD, base provenance, mesh/path providers, and validation suppressions stay platform-neutral without Revit API leakage. The optional mesh, mesh_source_origin, and mesh_source_height triple belongs together: mesh alone is insufficient because the renderer must know WHERE the local geometry is anchored (mesh_source_origin) and at what reference height (mesh_source_height) to position it correctly in local space. Providers MUST emit all three together or none — a mesh without an origin is malformed. kind is an OPTIONAL discriminator between handrail and guardrail.</summary>
public sealed record RailingInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// Because of the ignore condition, a null value writes no key at all. On reading, a missing
    /// key leaves the property at its default, so a null value means "not supplied" rather than
    /// zero.
    /// </summary>
    [JsonPropertyName("baluster_spacing")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length BalusterSpacing { get; init; }

    [JsonPropertyName("base_level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Level BaseLevel { get; init; }

    [JsonPropertyName("base_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset BaseOffset { get; init; }

    /// <summary>
    /// Record equality compares this list by reference. Two records holding separate lists with the
    /// same ids are therefore not equal.
    /// </summary>
    [JsonPropertyName("derived_from_ids")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string> DerivedFromIds { get; init; }

    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType FamilyType { get; init; }

    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FamilyTypeSource { get; init; }

    [JsonPropertyName("grip_diameter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length GripDiameter { get; init; }

    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length Height { get; init; }

    [JsonPropertyName("host_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset HostOffset { get; init; }

    /// <summary>
    /// The type does not fix how many numbers the list holds. Any length, including an empty list,
    /// is carried through as-is.
    /// </summary>
    [JsonPropertyName("host_span")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<double> HostSpan { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string IfcGlobalId { get; init; }

    /// <summary>
    /// This is a nullable enum. A null value writes no key, which is not the same as writing any
    /// kind.
    /// </summary>
    [JsonPropertyName("kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RailingInstanceKind? Kind { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    [JsonPropertyName("max_opening")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length MaxOpening { get; init; }

    /// <summary>
    /// The ignore condition drops mesh, mesh_source_height and mesh_source_origin one by one. The
    /// written JSON therefore shows whichever of the three were set.
    /// </summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh Mesh { get; init; }

    [JsonPropertyName("mesh_source_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length MeshSourceHeight { get; init; }

    [JsonPropertyName("mesh_source_origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint MeshSourceOrigin { get; init; }

    [JsonPropertyName("mesh_source_path")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ILineOrArcOrHelixOrPolyline MeshSourcePath { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FennoRaElementUid { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Name { get; init; }

    [JsonPropertyName("path")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ILineOrArcOrHelixOrPolyline Path { get; init; }

    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PhaseCreated { get; init; }

    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PhaseDemolished { get; init; }

    /// <summary>
    /// This is a nullable bool, so there are three states. Null writes no key, while false and true
    /// are written as JSON booleans.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// This is a two-level map with string keys. The inner values stay as raw JsonElement, so any
    /// JSON value type, such as a number, string, array or object, passes through without being
    /// bound to a schema.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> PropertySets { get; init; }

    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression> ValidationSuppressions { get; init; }
}
