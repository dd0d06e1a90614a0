/*
 * Describes one MEP system as a wire record: Name is the only required field, and every other
 * property is left out of the JSON when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record MepSystem : WireEntityData, IHasIfcGlobalId
{
    [JsonPropertyName("abbreviation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Abbreviation { get; init; }

    /// <summary>
    /// When it has a value, the nullable enum still goes through
    /// MepSystemClassificationJsonConverter, so it is written as a snake_case string such as
    /// "supply_air".
    /// </summary>
    [JsonPropertyName("classification")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MepSystemClassification? Classification { get; init; }

    [JsonPropertyName("drained_as")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MepSystemClassification? DrainedAs { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Maps a set name to property names with raw, unparsed JsonElement values. Record equality
    /// compares this dictionary by reference, so systems holding equal but separate dictionaries
    /// are not equal.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets
    {
        get; init;
    }

    [JsonPropertyName("system_type_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SystemTypeName { get; init; }
}
