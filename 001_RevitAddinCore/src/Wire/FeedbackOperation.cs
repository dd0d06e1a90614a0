/*
 * Reports one labelled operation with its start time and cancel flag; the end time is left out
 * while it is still null.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record FeedbackOperation
{
    [JsonPropertyName("canceled")]
    public required bool Canceled { get; init; }

    [JsonPropertyName("ended_at")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EndedAt { get; init; }

    [JsonPropertyName("label")]
    public required string Label { get; init; }

    [JsonPropertyName("started_at")]
    public required string StartedAt { get; init; }
}
