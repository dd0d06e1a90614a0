/*
 * Describes one linked-context instance: a required display name, ids, status, transform numbers
 * and version stamp, plus an optional reason that is left out of the JSON when null.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record LinkedContextEntry
{
    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }

    [JsonPropertyName("instance_id")]
    public required string InstanceId { get; init; }

    [JsonPropertyName("link_document_id")]
    public required string LinkDocumentId { get; init; }

    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("status")]
    public required LinkedContextEntryStatus Status { get; init; }

    /// <summary>
    /// Serialized as a plain JSON array of numbers; the record does not check its length.
    /// </summary>
    [JsonPropertyName("transform")]
    public required IReadOnlyList<double> Transform { get; init; }

    [JsonPropertyName("version_stamp")]
    public required string VersionStamp { get; init; }
}
