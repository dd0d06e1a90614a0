/*
 * Describes one toposolid element in the JSON wire format, plus a converter that maps its
 * site-role enum to and from lowercase strings. The record extends WireEntityData and implements
 * interfaces for the IFC id, the created and demolished phases, and the pinned flag. Boundary,
 * family type and level are required. Every other property is nullable and is dropped from written
 * JSON when null. The converter reads through WireJson.ReadString. It throws WireJson.NoMember's
 * exception for unrecognised strings, and on write it throws for any enum value other than the
 * four it names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RevitAddin.Core.Wire;
/// <summary>
/// Host has this same record type, so a chain of hosts is written as nested objects, one level
/// deeper for each host.
/// </summary>
public sealed record ToposolidInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    [JsonPropertyName("boundary")]
    public required Polygon Boundary { get; init; }
    [JsonPropertyName("family_type")]
    public required ToposolidType FamilyType { get; init; }
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }
    [JsonPropertyName("host")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ToposolidInstance? Host { get; init; }
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }
    [JsonPropertyName("level")]
    public required Level Level { get; init; }
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }
    [JsonPropertyName("origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Origin { get; init; }
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }
    [JsonPropertyName("points")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PlacementPoint>? Points { get; init; }
    /// <summary>
    /// Property sets are nested maps from set name to property name to raw JsonElement, so property
    /// values keep whatever JSON form they arrived in without a fixed schema.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }
    [JsonPropertyName("site_role")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ToposolidInstanceSiteRole? SiteRole { get; init; }
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
}
/// <summary>
/// Handles only the site-role enum, translating its members to the lowercase strings used on the
/// wire.
/// </summary>
internal sealed class ToposolidInstanceSiteRoleJsonConverter : JsonConverter<ToposolidInstanceSiteRole>
{
    public override ToposolidInstanceSiteRole Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = WireJson.ReadString(ref reader, nameof(ToposolidInstanceSiteRole));
        // Matching is exact and case-sensitive, so "Terrain" or "PAVING" falls through to the last
        // arm, which matches any non-null string and throws.
        return value switch
        {
            "terrain" => ToposolidInstanceSiteRole.Terrain,
            "subgrade" => ToposolidInstanceSiteRole.Subgrade,
            "paving" => ToposolidInstanceSiteRole.Paving,
            "planting" => ToposolidInstanceSiteRole.Planting,
            { } => throw WireJson.NoMember(nameof(ToposolidInstanceSiteRole), value),
        };
    }
    /// <summary>
    /// Emits the same four strings the reader accepts, so a value written here reads back as the
    /// same member. An integer cast to the enum that is not one of these four throws
    /// ArgumentOutOfRangeException instead of writing a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ToposolidInstanceSiteRole value, JsonSerializerOptions options) => writer.WriteStringValue(value switch
    {
        ToposolidInstanceSiteRole.Terrain => "terrain",
        ToposolidInstanceSiteRole.Subgrade => "subgrade",
        ToposolidInstanceSiteRole.Paving => "paving",
        ToposolidInstanceSiteRole.Planting => "planting",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    });
}
