namespace RevitAddin.Core.Wire;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

/// A closed polygon as an ordered list of vertices. The first and last vertex are assumed connected to each other. Used for profiles, honeycomb cells, etc.
public sealed record Polygon {
    /// <summary>
    /// Order matters: each vertex joins the next, and the last joins back to the first.
    /// </summary>
    [JsonPropertyName("vertices")]
    public required IReadOnlyList<Point> Vertices { get; init; }
}
