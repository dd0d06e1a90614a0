/*
 * Pairs a required level name with a required elevation, serialized as name and elevation_m.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record LevelEntry
{
    [JsonPropertyName("elevation_m")]
    public required double ElevationM { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }
}
