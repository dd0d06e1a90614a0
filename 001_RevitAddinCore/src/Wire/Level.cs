/*
 * Describes a level as an immutable sealed record extending WireEntityData, serialized by
 * System.Text.Json with snake_case names. Name and Elevation are required; all other members are
 * nullable and omitted from JSON when null. This makes the bool flags three-valued, with false
 * written out and null dropped.
 */
namespace RevitAddin.Core.Wire;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Floor plate / elevation reference.
/// </summary>
public sealed record Level : WireEntityData, IHasIfcGlobalId
{
    [JsonPropertyName("containing_story")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ContainingStory { get; init; }

    [JsonPropertyName("elevation")]
    public required Elevation Elevation { get; init; }

    [JsonPropertyName("enclosed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enclosed { get; init; }

    [JsonPropertyName("floor_plate")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Polygon? FloorPlate { get; init; }

    /// <summary>
    /// Because this may be null, a level still satisfies IHasIfcGlobalId without any IFC id.
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    [JsonPropertyName("invented_by_import")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? InventedByImport { get; init; }

    [JsonPropertyName("is_building_story")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsBuildingStory { get; init; }

    /// <summary>
    /// Being nullable, an unset kind is omitted instead of serializing as the enum's default
    /// member.
    /// </summary>
    [JsonPropertyName("kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LevelKind? Kind { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Keyed by set name, then property name, with values kept as raw JsonElement.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }
}
