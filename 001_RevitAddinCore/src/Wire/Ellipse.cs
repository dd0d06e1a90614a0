using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A baked ellipse geometry entity (<c>{"kind":"ellipse",…}</c>); an arc is an ellipse with equal radii.
/// </summary>
public sealed record Ellipse : ILineOrArcOrEllipse
{
	/// <summary>
	/// The centre, in metres (always present).
	/// </summary>
	[JsonPropertyName("center")]
	public required Point Center { get; init; }

	/// <summary>
	/// The normal direction (unit).
	/// </summary>
	[JsonPropertyName("normal")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Vector? Normal { get; init; }

	/// <summary>
	/// The X radius, in metres.
	/// </summary>
	[JsonPropertyName("radius_x")]
	public required Length RadiusX { get; init; }

	/// <summary>
	/// The Y radius, in metres.
	/// </summary>
	[JsonPropertyName("radius_y")]
	public required Length RadiusY { get; init; }

	/// <summary>
	/// The X axis direction (unit).
	/// </summary>
	[JsonPropertyName("ref_direction")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Vector? RefDirection { get; init; }
	
	/// <summary>
	/// Start angle in radians.
	/// </summary>
	[JsonPropertyName("start_angle")]
	public required Angle StartAngle { get; init; }

	/// <summary>
	/// Sweep angle in radians.
	/// </summary>
	[JsonPropertyName("sweep_angle")]
	public required Angle SweepAngle { get; init; }
}
