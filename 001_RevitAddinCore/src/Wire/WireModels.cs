using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
    /// <summary>
    /// A placed instance of a family type within a project.
    /// </summary>
    public sealed record FamilyInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
    {
        /// <summary>Reference to the family type.</summary>
        [JsonPropertyName("family_type")]
        public required FamilyType FamilyType { get; init; }

        /// <summary>
        /// Source bucket of the family_type. Optional on the wire.
        /// See <see cref="TypeProvenance"/>.
        /// </summary>
        [JsonPropertyName("family_type_provenance")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TypeProvenance? FamilyTypeProvenance { get; init; }

        /// <summary>
        /// Human-readable provenance string explaining *why* the type
        /// is in its bucket. Optional.
        /// </summary>
        [JsonPropertyName("family_type_source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FamilyTypeSource { get; init; }

        /// <summary>UniqueId of the host element (wall, etc.).</summary>
        [JsonPropertyName("host_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? HostId { get; init; }

        /// <summary>IFC GlobalId for the instance.</summary>
        [JsonPropertyName("ifc_global_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? IfcGlobalId { get; init; }

        /// <summary>IFC entity type (e.g. "IfcFurnishingElement").</summary>
        [JsonPropertyName("ifc_type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? IfcType { get; init; }

        /// <summary>
        /// Object bag of per-instance parameters keyed by parameter name.
        /// </summary>
        [JsonPropertyName("instance_parameters")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, JsonElement>? InstanceParameters { get; init; }

        /// <summary>Level where the instance is placed.</summary>
        [JsonPropertyName("level")]
        public required Level Level { get; init; }

        /// <summary>Placement point.</summary>
        [JsonPropertyName("location")]
        public required PlacementPoint Location { get; init; }

        /// <summary>Level of detail.</summary>
        [JsonPropertyName("lod")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Lod? Lod { get; init; }

        /// <summary>
        /// Optional material reference.
        /// </summary>
        [JsonPropertyName("material_ref")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Material? MaterialRef { get; init; }

        /// <summary>MEP-specific data. Null for non-MEP families.</summary>
        [JsonPropertyName("mep")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MepFamilyData? Mep { get; init; }

        /// <summary>Embedded mesh data (optional).</summary>
        [JsonPropertyName("mesh")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Mesh? Mesh { get; init; }

        /// <summary>True if the instance is mirrored.</summary>
        [JsonPropertyName("mirrored")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Mirrored { get; init; }

        /// <summary>
        /// Externally assigned element UID. Optional.
        /// </summary>
        [JsonPropertyName("fennora_element_uid")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FennoRaElementUid { get; init; }

        /// <summary>Display name.</summary>
        [JsonPropertyName("name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Name { get; init; }

        /// <summary>Curve path (for line-based families).</summary>
        [JsonPropertyName("path")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Line? Path { get; init; }

        /// <summary>Phase when this instance was created.</summary>
        [JsonPropertyName("phase_created")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PhaseCreated { get; init; }

        /// <summary>Phase when this instance was demolished.</summary>
        [JsonPropertyName("phase_demolished")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PhaseDemolished { get; init; }

        /// <summary>Whether the instance is pinned.</summary>
        [JsonPropertyName("pinned")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Pinned { get; init; }

        /// <summary>
        /// Property sets attached to the instance, keyed by set name.
        /// </summary>
        [JsonPropertyName("property_sets")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

        /// <summary>Rotation.</summary>
        [JsonPropertyName("rotation")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Rotation? Rotation { get; init; }

        /// <summary>Validation suppression rules attached to this instance.</summary>
        [JsonPropertyName("validation_suppressions")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
    }

    /// <summary>
    /// A collection of family instances and levels for a project.
    /// </summary>
    public sealed record FamilyLibrary
    {
        /// <summary>The family instance entries in the library.</summary>
        [JsonPropertyName("entries")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<FamilyLibraryEntry>? Entries { get; init; }

        /// <summary>Whether the library has been modified by a human.</summary>
        [JsonPropertyName("human_changed")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? HumanChanged { get; init; }

        /// <summary>The level entries in the library.</summary>
        [JsonPropertyName("levels")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<LevelEntry>? Levels { get; init; }

        /// <summary>Source that produced this library.</summary>
        [JsonPropertyName("source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Source { get; init; }
    }

    /// <summary>
    /// Acknowledgement for a family library.
    /// </summary>
    public sealed record FamilyLibraryAck
    {
        /// <summary>Number of entries acknowledged.</summary>
        [JsonPropertyName("count")]
        public required long Count { get; init; }

        /// <summary>True if the library was stored successfully.</summary>
        [JsonPropertyName("stored")]
        public required bool Stored { get; init; }
    }
}
