using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A quad corner mullion type, described by two depths and a name.
/// </summary>
public sealed record QuadCornerMullion : WireEntityData, ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion
{
    [JsonPropertyName("depth_1")]
    public required double Depth1 { get; init; }

    [JsonPropertyName("depth_2")]
    public required double Depth2 { get; init; }

    /// <summary>
    /// Hides the base Kind and defaults to "quad_corner", so this code is written without callers
    /// setting it.
    /// </summary>
    [JsonPropertyName("kind")]
    public new string Kind { get; init; } = "quad_corner";

    [JsonPropertyName("name")]
    public required string Name { get; init; }
}
