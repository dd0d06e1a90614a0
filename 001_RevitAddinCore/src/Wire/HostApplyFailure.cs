using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Why an apply run stopped: the hold that refused the queue, after how many failed passes, and
/// when. Detail is optional and left out when null; the others are required.
/// </summary>
public sealed record HostApplyFailure
{
    [JsonPropertyName("detail")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Detail { get; init; }

    /// <summary>Round-trip ("O") timestamp text.</summary>
    [JsonPropertyName("failed_at")]
    public required string FailedAt { get; init; }

    [JsonPropertyName("failed_passes")]
    public required long FailedPasses { get; init; }

    [JsonPropertyName("hold")]
    public required string Hold { get; init; }

    [JsonPropertyName("message")]
    public required string Message { get; init; }
}
