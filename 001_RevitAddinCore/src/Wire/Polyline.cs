namespace RevitAddin.Core.Wire;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

/// A polyline with straight segments. 1D (IfcCurve) in its base form. 2D if IfcBoundedCurve. 3D if IfcGradientCurve. Primary form in the schema.
public sealed record Polyline : ILineOrArcOrHelixOrPolyline {
    /// <summary>
    /// Each consecutive pair forms one straight segment, so n points give n-1 segments, e.g. 3
    /// points give 2.
    /// </summary>
    [JsonPropertyName("points")]
    public required IReadOnlyList<Point> Points { get; init; }
}
