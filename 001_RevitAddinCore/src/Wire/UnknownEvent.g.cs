using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

#pragma warning disable CS0108

/// <summary>
/// Fallback for events whose "type" this build does not model (future event added server-side).
/// Preserves the raw payload via [JsonExtensionData].
/// </summary>
public sealed record UnknownEvent: IEvent {
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
