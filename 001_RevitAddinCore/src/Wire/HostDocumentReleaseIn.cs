using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Body for a host document release request.
/// </summary>
public sealed record HostDocumentReleaseIn
{
    /// <summary>
    /// All three are required when constructing and when deserializing. Deserialization throws if
    /// any is absent.
    /// </summary>
    [JsonPropertyName("document_id")]
    public required string DocumentId { get; init; }

    [JsonPropertyName("host")]
    public required string Host { get; init; }

    [JsonPropertyName("path")]
    public required string Path { get; init; }
}
