/*
 * Describes the host document and its active view as JSON; every field is optional, and a null
 * field is left out of the output rather than written as null.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record FeedbackHostDocument
{
    [JsonPropertyName("active_view_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActiveViewType { get; init; }

    [JsonPropertyName("active_view_unique_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActiveViewUniqueId { get; init; }

    [JsonPropertyName("document_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DocumentId { get; init; }

    /// <summary>
    /// Nullable so that an unknown sharing state is omitted instead of being reported as false.
    /// </summary>
    [JsonPropertyName("is_workshared")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsWorkshared { get; init; }

    [JsonPropertyName("project_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectId { get; init; }
}
