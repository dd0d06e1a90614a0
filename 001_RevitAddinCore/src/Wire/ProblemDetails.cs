/*
 * Maps the five standard problem members by their JSON names and keeps any other member of the
 * body.
 */
namespace RevitAddin.Core.Wire;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

/// RFC 7807 problem body returned with non-2xx responses.
public sealed record ProblemDetails {
    [JsonPropertyName("detail")]
    public required string Detail { get; init; }

    [JsonPropertyName("instance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Instance { get; init; }

    [JsonPropertyName("status")]
    public required long Status { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    /// <summary>
    /// Collects every JSON member not bound to a property above and writes them back as top-level
    /// members.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
