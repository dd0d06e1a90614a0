using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A helical path: an arc in plan about Center that climbs from StartZ to EndZ over its sweep. It
/// shares center, radius and the angles with Arc; start_z and end_z are its own keys.
/// </summary>
public sealed record Helix : ILineOrArcOrHelixOrPolyline
{
    [JsonPropertyName("center")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Point? Center { get; init; }

    /// <summary>
    /// A missing end height keeps the helix flat at its start height.
    /// </summary>
    [JsonPropertyName("end_z")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? EndZ { get; init; }

    /// <summary>
    /// Plan radius in meters. Required, so a value that matches no path member and lacks a radius
    /// is refused rather than read as a helix.
    /// </summary>
    [JsonPropertyName("radius")]
    public required double Radius { get; init; }

    [JsonPropertyName("start_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? StartAngle { get; init; }

    [JsonPropertyName("start_z")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? StartZ { get; init; }

    [JsonPropertyName("sweep_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? SweepAngle { get; init; }
}
