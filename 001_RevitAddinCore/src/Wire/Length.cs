namespace RevitAddin.Core.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Single scalar measurement.
/// </summary>
public sealed record Length
{
    /// <summary>
    /// Carries no unit, so the reader must know it from context. Required on read.
    /// </summary>
    [JsonPropertyName("value")]
    public required double Value { get; init; }
}
