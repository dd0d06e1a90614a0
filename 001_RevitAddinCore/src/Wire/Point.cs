namespace RevitAddin.Core.Wire;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

/// One 1D, 2D or 3D point in some frame. If frame is null it defaults to the local frame that the point appears in; in the case of a point returned by the server as part of a response, that should always be explicit anyway.
public sealed record Point {
    /// <summary>
    /// Left out of the JSON when null, so a receiver falls back to the frame the point appears in.
    /// </summary>
    [JsonPropertyName("frame")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PointFrame? Frame { get; init; }
    [JsonPropertyName("x")]
    public required double X { get; init; }
    [JsonPropertyName("y")]
    public required double Y { get; init; }
    /// <summary>
    /// Left out when null, so a 2D point is written with no "z" key.
    /// </summary>
    [JsonPropertyName("z")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Z { get; init; }
}
