/*
 * Three flags returned for a /project/context request; with System.Text.Json, a body missing any
 * of them fails to deserialise.
 */
namespace RevitAddin.Core.Wire;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

/// Acknowledgement of a /project/context request.
public sealed record ProjectContextAck {
    [JsonPropertyName("applied")]
    public required bool Applied { get; init; }

    [JsonPropertyName("enabled")]
    public required bool Enabled { get; init; }

    [JsonPropertyName("stored")]
    public required bool Stored { get; init; }
}
