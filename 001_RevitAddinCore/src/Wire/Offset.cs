namespace RevitAddin.Core.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Signed vertical or normal distance from a reference (a level, a face), in meters.
/// </summary>
public sealed record Offset
{
    /// <summary>
    /// Required on read; negative values lie below (or behind) the reference.
    /// </summary>
    [JsonPropertyName("value")]
    public required double Value { get; init; }
}
