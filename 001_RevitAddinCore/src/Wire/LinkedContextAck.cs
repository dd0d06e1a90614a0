/*
 * Acknowledges linked-context data with a required status and stored flag; the reason is optional
 * and is left out of the JSON when null.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record LinkedContextAck
{
    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("status")]
    public required LinkedContextAckStatus Status { get; init; }

    [JsonPropertyName("stored")]
    public required bool Stored { get; init; }
}
