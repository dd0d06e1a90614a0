namespace RevitAddin.Core;

/// <summary>
/// One roof flat edge whose observed SDK slope carries an UNKNOWN keyword (kind 15/16)
/// and whose signed rise/run came from the edge's own Forma.Geometry curve. Positioned
/// by edge index against the command's CurvesPerBoundaryLoop; the creator lowers each to
/// a rad(..) expression applied via Forma.Slope.SetAutoFlatEdgeLengths after add-fit.
/// </summary>
public readonly record struct RoofSlopedEdge(int EdgeIndex, double RiseRun);

/// <summary>The shared identity-free encoding for observed roof slope evidence.</summary>
public static class RoofSlopedEdges
{
    /// <summary>Both sides must observe the same runtime type plus edge key/rise-run encoding.</summary>
    public const string ReverseField = "rise_run";

    /// <summary>Absolute rise/run tolerance used when comparing equivalent SDK observations.</summary>
    public const double RiseRunTolerance = 1e-6;

    /// <summary>
    /// Sorts by edge index, so the same edges in any input order encode identically. A null list
    /// throws.
    /// </summary>
    public static List<Dictionary<string, object>> ReverseValue(IReadOnlyList<RoofSlopedEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(edges);
        return edges.OrderBy(static edge => edge.EdgeIndex)
            .Select(edge => new Dictionary<string, object>
            {
                ["edge_index"] = edge.EdgeIndex,
                [ReverseField] = edge.RiseRun,
            })
            .ToList();
    }

    /// <summary>
    /// Edges that define no slope, or have a zero ratio, are left out. A flat edge and an edge
    /// without a slope therefore give the same evidence.
    /// </summary>
    public static IReadOnlyList<RoofSlopedEdge> Of(CreateRoofCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return command.EdgeSlopes
            .Where(edge => edge.DefinesSlope && edge.SlopeRatio != 0)
            .Select(edge => new RoofSlopedEdge(edge.EdgeIndex, edge.SlopeRatio))
            .OrderBy(edge => edge.EdgeIndex)
            .ToList();
    }

    /// <summary>Exact indexes and rise/run within <see cref="RiseRunTolerance"/>.</summary>
    public static bool Same(
        IReadOnlyList<RoofSlopedEdge>? a, IReadOnlyList<RoofSlopedEdge>? b)
    {
        // Missing evidence on either side, even on both, never counts as a match.
        if (a is null || b is null) return false;
        // This throws if b repeats an edge index.
        var right = b.ToDictionary(
            static edge => edge.EdgeIndex, static edge => edge.RiseRun);
        // Indexes must match exactly, and rise/run only within tolerance. For example, 0.5 and
        // 0.5000008 match, but 0.5 and 0.500002 do not.
        return a.Count == right.Count &&
            a.All(edge => right.TryGetValue(edge.EdgeIndex, out var riseRun) &&
                Math.Abs(edge.RiseRun - riseRun) <= RiseRunTolerance);
    }
}
