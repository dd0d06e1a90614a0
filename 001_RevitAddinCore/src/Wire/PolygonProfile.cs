/*
 * A polygon profile whose coordinates travel as bare number arrays rather than Point records.
 */
namespace RevitAddin.Core.Wire;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

/// An arbitrary closed 2D shape.
public sealed record PolygonProfile : WireEntityData, IProfile, IRectangularProfileOrCircularProfileOrPolygonProfile {
    /// <summary>
    /// Keeps "polygon" when the JSON omits this member.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; init; } = "polygon";

    /// <summary>
    /// Each inner list holds one point's coordinates.
    /// </summary>
    [JsonPropertyName("points")]
    public required IReadOnlyList<IReadOnlyList<double>> Points { get; init; }
}
