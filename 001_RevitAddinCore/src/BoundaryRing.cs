namespace RevitAddin.Core;

/// <summary>
/// A boundary ring after the wire contract's cleaning rules were applied:
/// the surviving vertices, which source vertices each one came from, and whether a near-duplicate collapse fired.
/// </summary>
/// <param name="Vertices">The cleaned ring, in the original vertex order.</param>
/// <param name="KeptIndices">
/// For each cleaned vertex, the index it held in the source array. A surviving edge is the source edge whose
/// endpoints *survived* — which is how an edge that bridges a collapsed near-duplicate maps to no edge at all and the
/// command fails loud, rather than silently adopting a neighbouring edge's colour.
/// </param>
/// <param name="CollapsedNearDuplicate">True when a vertex closer than the tolerance, but not coincident, was dropped.</param>
public sealed record CleanedRing(
    IReadOnlyList<PointXY> Vertices,
    IReadOnlyList<int> KeptIndices,
    bool CollapsedNearDuplicate);

/// <summary>
/// The one implementation of the boundary-vertex cleaning contract, mirrored field-for-field on the C# and PHP
/// sides — never hand-copied between them (AGENTS.md rule 11). It exists once in the add-in because the only
/// consumer that can survive a Revit transaction is `CreateRoofCommand`; the `Room` document never carried an
/// outline, so this is the second consumer of a contract that already shipped.
/// </summary>
public static class BoundaryRing
{
    /// <summary>
    /// Clean a flat boundary ring. Returns <see langword="null"/> when fewer than three distinct vertices survive —
    /// a caller must then fail loud rather than build a degenerate profile (AGENTS.md rule 12).
    /// </summary>
    /// <remarks>
    /// A vertex within 1e-6 of the tolerance of the previous kept vertex is **removed** silently (the curve is
    /// unchanged); one under the minimum edge length but farther than that is also removed and reported as a
    /// near-duplicate collapse. Closure applies the same rules to the edge from the last vertex back to the first.
    /// An exactly-duplicated closing vertex is normalised separately by
    /// <see cref="WithoutExactClosingDuplicate"/>.
    /// </remarks>
    public static CleanedRing? Clean(IReadOnlyList<PointXY> vertices, double tolerance)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        if (tolerance <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), tolerance, "tolerance must be positive (it is a minimum edge length).");
        }

        // Example: tolerance 0.01 gives a coincident limit of 1e-8. Gaps up to that are dropped
        // silently; gaps above it but under 0.01 are dropped and flagged.
        double coincident = tolerance * 1e-6;
        var kept = new List<PointXY>();
        var keptIndices = new List<int>();
        bool collapsed = false;

        for (int index = 0; index < vertices.Count; index++)
        {
            PointXY vertex = vertices[index];
            // One non-finite vertex rejects the whole ring, even one that would have been dropped
            // as a duplicate.
            if (!IsFinite(vertex))
            {
                return null;
            }

            // The first vertex is always kept. Later gaps are measured from the last kept vertex,
            // not the last source one. With tolerance 1, x = 0, 0.6, 1.2 drops 0.6 and keeps 1.2.
            if (kept.Count == 0)
            {
                kept.Add(vertex);
                keptIndices.Add(index);
                continue;
            }

            double gap = Distance(kept[^1], vertex);
            // A gap exactly equal to the tolerance is kept.
            if (gap >= tolerance)
            {
                kept.Add(vertex);
                keptIndices.Add(index);
            }
            else if (gap > coincident)
            {
                // Near-duplicate. Collapse it and say so — never silent.
                collapsed = true;
            }
        }

        // Closure: the implicit edge from the last vertex back to the first is subject to the same rules.
        while (kept.Count >= 2 && Distance(kept[^1], kept[0]) < tolerance)
        {
            // Closure trims from the end only, so the first vertex always survives. It loops
            // because the new last vertex may also sit too close to the first.
            if (Distance(kept[^1], kept[0]) > coincident)
            {
                collapsed = true;
            }

            kept.RemoveAt(kept.Count - 1);
            keptIndices.RemoveAt(keptIndices.Count - 1);
        }

        // This also covers empty input and rings that close down to one or two vertices.
        if (kept.Count < 3)
        {
            return null;
        }

        return new CleanedRing(kept, keptIndices, collapsed);
    }

    /// <summary>
    /// Drop trailing vertices that coincide with the first vertex, leaving a ring that still closes implicitly. One
    /// vertex of a closed ring must never ride out as a zero-length Revit segment. Returns the original list unchanged
    /// when there is nothing to normalise (the common case).
    /// </summary>
    public static IReadOnlyList<PointXY> WithoutExactClosingDuplicate(IReadOnlyList<PointXY> vertices, double tolerance)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        if (tolerance <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), tolerance, "tolerance must be positive (it is a minimum edge length).");
        }

        double coincident = tolerance * 1e-6;
        // Nothing is rejected here. Non-finite values pass through for Clean to refuse.
        if (vertices.Count == 0 || !IsFinite(vertices[0]))
        {
            return vertices;
        }

        int end = vertices.Count;
        // Trimming stops at the first vertex from the end that is non-finite or farther than the
        // coincident limit. end > 1 keeps at least the first vertex.
        while (end > 1
            && IsFinite(vertices[end - 1])
            && Distance(vertices[end - 1], vertices[0]) <= coincident)
        {
            end--;
        }

        if (end == vertices.Count)
        {
            return vertices;
        }

        // A new array is made only when something was trimmed, so callers must not assume the
        // result is a fresh list.
        var normalised = new PointXY[end];
        for (int i = 0; i < end; i++)
        {
            normalised[i] = vertices[i];
        }

        return normalised;
    }

    /// <summary>
    /// The cleaned-ring index of a source edge, or <see langword="null"/> when an endpoint of that edge did not
    /// survive cleaning. The null is the signal: a command must then fail loud rather than adopt a neighbour's edge.
    /// </summary>
    public static int? RemapEdgeIndex(int originalEdgeIndex, IReadOnlyList<int> keptIndices, int originalVertexCount)
    {
        ArgumentNullException.ThrowIfNull(keptIndices);
        // An out-of-range edge yields null rather than an exception, the same signal as a lost
        // endpoint.
        if (originalVertexCount <= 0 || originalEdgeIndex < 0 || originalEdgeIndex >= originalVertexCount)
        {
            return null;
        }

        int from = originalEdgeIndex;
        // The last edge wraps to vertex 0. With 5 vertices, edge 4 runs 4 to 0.
        int to = (originalEdgeIndex + 1) % originalVertexCount;
        int fromCleaned = IndexOf(keptIndices, from);
        int toCleaned = IndexOf(keptIndices, to);
        // Cleaning keeps order, so two surviving consecutive endpoints stay adjacent. Example:
        // kept {0, 2, 3} of 4 maps edge 2 to 1, edge 3 to 2, and edge 1 to null.
        return fromCleaned < 0 || toCleaned < 0 ? null : fromCleaned;
    }

    private static double Distance(PointXY a, PointXY b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static bool IsFinite(PointXY p) => double.IsFinite(p.X) && double.IsFinite(p.Y);

    private static int IndexOf(IReadOnlyList<int> values, int target)
    {
        for (int i = 0; i < values.Count; i++)
        {
            if (values[i] == target)
            {
                return i;
            }
        }

        return -1;
    }
}
