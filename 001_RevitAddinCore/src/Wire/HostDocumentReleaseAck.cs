using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Body returned by the host in reply to a document release request.
/// </summary>
public sealed record HostDocumentReleaseAck
{
    /// <summary>
    /// Required, so a reply without "released" fails to deserialize instead of reading as false.
    /// </summary>
    [JsonPropertyName("released")]
    public required bool Released { get; init; }
}
