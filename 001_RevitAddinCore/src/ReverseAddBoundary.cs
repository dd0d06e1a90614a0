using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The shape a new boundary is sent in, and the vertex count it must reach to
/// be one.
/// </summary>
public static class ReverseAddBoundary
{
    /// <summary>The fewest vertices a boundary can have.</summary>
    public const int MinVertices = 3;

    /// <summary>
    /// The boundary's vertices as one dictionary per vertex with "x", "y" and
    /// "z" in metres, or null when there are too few vertices for a boundary.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, object?>>? FromVertices(
        IReadOnlyList<PointXYZ> verticesMeters)
    {
        // Below 3 the vertices cannot name a plane, so there is no ring to carry.
        if (verticesMeters.Count < MinVertices)
        {
            // Null rather than an empty list, so callers can tell "too few" from a boundary. Only
            // the count is checked, so collinear or repeated points pass.
            return null;
        }
        var vertices = new List<IReadOnlyDictionary<string, object?>>(verticesMeters.Count);
        foreach (var v in verticesMeters)
        {
            // Coordinates are stored unconverted, so the input must already be in metres.
            vertices.Add(new Dictionary<string, object?>
            {
                ["x"] = v.X,
                ["y"] = v.Y,
                ["z"] = v.Z,
            });
        }
        return vertices;
    }
}
