using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Analytical definition of an arc or circle (a special case with SweepAngle equal to a full
/// turn). Unlike a Polyline, an Arc carries the exact geometry of the curve: the values
/// StartPoint, EndPoint and Midpoint are evaluations at the parameters defined by StartAngle,
/// SweepAngle and Radius.
/// </summary>
/// <remarks>
/// Circles are serialized with this type too: a circle is just an arc with
/// <see cref="SweepAngle"/> equal to a full turn (360°).
/// </remarks>
public sealed record Arc : ILineOrArc, ILineOrArcOrEllipse, ILineOrArcOrHelixOrPolyline
{
    /// <summary>
    /// List of bounded segments of the arc. Omitted from the serialized output when null.
    /// </summary>
    [JsonPropertyName("bounded_segments")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<BoundedArcSegment>? BoundedSegments { get; init; }

    /// <summary>
    /// Center of the arc.
    /// </summary>
    [JsonPropertyName("center")]
    public required Point Center { get; init; }

    /// <summary>
    /// End point of the arc.
    /// </summary>
    [JsonPropertyName("end_point")]
    public required Point EndPoint { get; init; }

    /// <summary>
    /// The point of the arc evaluated at half <see cref="SweepAngle"/>.
    /// </summary>
    [JsonPropertyName("midpoint")]
    public required Point Midpoint { get; init; }

    /// <summary>
    /// Normal of the plane that contains the arc. Omitted from the serialized output when null.
    /// </summary>
    [JsonPropertyName("normal")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vector? Normal { get; init; }

    /// <summary>
    /// Radius of the arc.
    /// </summary>
    [JsonPropertyName("radius")]
    public required Length Radius { get; init; }

    /// <summary>
    /// Reference direction in the arc plane from which the <see cref="StartAngle"/> and
    /// <see cref="SweepAngle"/> are measured. Omitted from the serialized output when null.
    /// </summary>
    [JsonPropertyName("ref_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vector? RefDirection { get; init; }

    /// <summary>
    /// Angle at which the arc begins.
    /// </summary>
    [JsonPropertyName("start_angle")]
    public required Angle StartAngle { get; init; }

    /// <summary>
    /// Start point of the arc.
    /// </summary>
    [JsonPropertyName("start_point")]
    public required Point StartPoint { get; init; }

    /// <summary>
    /// Gets the sweep angle from start to end of the arc.
    /// </summary>
    [JsonPropertyName("sweep_angle")]
    public required Angle SweepAngle { get; init; }
}
