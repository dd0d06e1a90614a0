/*
 * Records memory, CPU time and uptime figures for the host process as JSON; all four are required,
 * so each must be set when an instance is created.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record FeedbackHostProcess
{
    [JsonPropertyName("private_bytes")]
    public required long PrivateBytes { get; init; }

    [JsonPropertyName("total_cpu_seconds")]
    public required double TotalCpuSeconds { get; init; }

    [JsonPropertyName("uptime_seconds")]
    public required double UptimeSeconds { get; init; }

    [JsonPropertyName("working_set_bytes")]
    public required long WorkingSetBytes { get; init; }
}
