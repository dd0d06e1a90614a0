/*
 * Carries one room-separator line on the wire as an immutable record derived from WireEntityData.
 * BaseLevel, Line and Name are required and always serialized; every other property is nullable
 * and left out of the JSON when null. It declares IHasIfcGlobalId, IHasPhaseCreated,
 * IHasPhaseDemolished and IHasPinned, so code written against those interfaces can handle it
 * without knowing this type.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

using RevitAddin.Core.Wire;
using static RevitAddin.Core.Wire.WireJson;

namespace RevitAddin.Core.Wire {
/// <summary>
/// A 2D line at a given Level that defines a Revit room boundary.
///
/// RoomSeparators do NOT have to form closed loops; they are explicit
/// room-boundary lines.
/// </summary>
public sealed record RoomSeparator : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned {
    /// <summary>The Level the room separator sits on.</summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public global::RevitAddin.Core.Wire.TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>The single straight-line or circular-arc boundary segment.</summary>
    [JsonPropertyName("line")]
    public required ILineOrArc Line { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public global::RevitAddin.Core.Wire.Lod? Lod { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>
    /// Unlike the optional properties, Name has no ignore condition, so it is written even when
    /// empty. Because it is a required member, System.Text.Json rejects input lacking "name" with a
    /// JsonException, as it does for "base_level" and "line".
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>Pinned state. Pinned elements cannot be moved, deleted,
    /// or rotated.
    /// </summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// WhenWritingNull omits only null: an empty list is still written as [], so leave this null to
    /// drop the key from the output.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>
    /// Because BaseLevel, Line and Name are required, a call to this constructor compiles only
    /// inside an object initializer that sets all three.
    /// </summary>
    public RoomSeparator()
    {
    }
}
}
