using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// The project's display formats for area, length and volume.
/// </summary>
public sealed record ProjectUnitsProfile
{
    /// <summary>
    /// All three entries are required; deserializing JSON that lacks any of them throws.
    /// </summary>
    [JsonPropertyName("area")]
    public required ProjectFormat Area { get; init; }

    [JsonPropertyName("length")]
    public required ProjectFormat Length { get; init; }

    [JsonPropertyName("volume")]
    public required ProjectFormat Volume { get; init; }
}
