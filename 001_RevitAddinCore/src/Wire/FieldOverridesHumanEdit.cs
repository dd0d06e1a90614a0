/*
 * Serializable record for a human edit carrying field overrides for one element, keyed by GUID
 * with an optional numeric id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record FieldOverridesHumanEdit : IHumanEdit
{
    [JsonPropertyName("element_guid")]
    public required string ElementGuid { get; init; }

    [JsonPropertyName("element_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ElementId { get; init; }

    [JsonPropertyName("overrides")]
    public required IReadOnlyList<FieldOverrideItem> Overrides { get; init; }

    [JsonPropertyName("type")]
    public string Type { get; init; } = "field_overrides";
}
