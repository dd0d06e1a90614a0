/*
 * Holds up to three per-axis angles. Any axis left null is omitted, so a Rotation with no axes set
 * serializes as {}.
 */
namespace RevitAddin.Core.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Rotation about each axis.
/// </summary>
public sealed record Rotation
{
    [JsonPropertyName("x")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? X { get; init; }

    [JsonPropertyName("y")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? Y { get; init; }

    [JsonPropertyName("z")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? Z { get; init; }
}
