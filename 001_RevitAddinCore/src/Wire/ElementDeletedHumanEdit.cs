using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// <c>{ element_guid, element_id, type: "element_deleted" }</c> — synthetic
/// mutation produced by the Revit walker when an observed element no longer
/// appears in any walk.
/// </summary>
public sealed record ElementDeletedHumanEdit : IHumanEdit
{
    /// <summary>
    /// Required: deserialization fails when "element_guid" is missing.
    /// </summary>
    [JsonPropertyName("element_guid")]
    public required string ElementGuid { get; init; }

    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [JsonPropertyName("element_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ElementId { get; init; }

    [JsonPropertyName("type")]
    public string Type { get; init; } = "element_deleted";
}
