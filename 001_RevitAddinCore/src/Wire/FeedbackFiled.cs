/*
 * Carries a feedback identifier and its expiry time as JSON, both kept as unparsed strings.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record FeedbackFiled
{
    [JsonPropertyName("expires_at")]
    public required string ExpiresAt { get; init; }

    [JsonPropertyName("feedback_id")]
    public required string FeedbackId { get; init; }
}
