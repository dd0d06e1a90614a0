/*
 * Defines the JSON shape of a "host_hold" event and the payload it wraps, for reading and writing
 * with System.Text.Json. Every optional member is left out of the output when null, so only the
 * fields that are set get written.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Host event with the "host_hold" wire type.
/// </summary>
public sealed record HostHoldEvent : IEvent
{
    [JsonPropertyName("actor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Actor { get; init; }

    [JsonPropertyName("base_hash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseHash { get; init; }

    /// <summary>
    /// Marked required, so System.Text.Json rejects incoming JSON that has no "payload" key.
    /// </summary>
    [JsonPropertyName("payload")]
    public required HostHoldPayload Payload { get; init; }

    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("source_project_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceProjectId { get; init; }

    /// <summary>
    /// Set to "host_hold" when the event is built in code. On reading, any incoming "type" value
    /// replaces it, and nothing here checks that value.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "host_hold";

    /// <summary>
    /// Holds any JSON properties that match no other member and writes them back out, so unknown
    /// fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// HostHoldPayload — the wrapped payload carried by every
/// "host_hold" wire event.
/// </summary>
public sealed record HostHoldPayload
{
    [JsonPropertyName("dialog")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostRevitDialog? Dialog { get; init; }

    [JsonPropertyName("element_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ElementId { get; init; }

    [JsonPropertyName("element_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ElementName { get; init; }

    [JsonPropertyName("hold")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Hold { get; init; }

    [JsonPropertyName("message")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; init; }
}
