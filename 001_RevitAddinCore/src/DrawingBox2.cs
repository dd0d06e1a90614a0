/*
 * Immutable two-dimensional min/max box, serialized to JSON under the snake_case keys min_x,
 * min_y, max_x and max_y.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

public sealed record DrawingBox2(
    [property: JsonPropertyName("min_x")] double MinX,
    [property: JsonPropertyName("min_y")] double MinY,
    [property: JsonPropertyName("max_x")] double MaxX,
    [property: JsonPropertyName("max_y")] double MaxY);
