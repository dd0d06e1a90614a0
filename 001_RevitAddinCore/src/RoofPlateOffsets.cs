namespace RevitAddin.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The plate offset of one roof edge, in meters.
/// </summary>
public readonly record struct RoofEdgePlateOffset(int EdgeIndex, double OffsetMeters);

/// <summary>
/// Reads, compares and writes the per-edge plate offsets of a roof.
/// </summary>
public static class RoofPlateOffsets
{
    /// <summary>
    /// The reverse field the plate offsets are reported under.
    /// </summary>
    public const string ReverseField = "plate_offset_from_base";

    /// <summary>
    /// The offsets as the <c>plate_offset_from_base</c> reverse value — one row per set edge, in
    /// edge order.
    /// </summary>
    public static List<Dictionary<string, object?>> ReverseValue(IReadOnlyList<RoofEdgePlateOffset> offsets)
    {
        ArgumentNullException.ThrowIfNull(offsets);

        // Rows come out sorted by edge index whatever the input order. An empty list gives no
        // rows.
        return
        [
            .. offsets
                .OrderBy(edge => edge.EdgeIndex)
                .Select(edge => new Dictionary<string, object?>
                {
                    ["edge_index"] = edge.EdgeIndex,
                    ["value"] = edge.OffsetMeters,
                }),
        ];
    }

    /// <summary>
    /// The plate offsets a command carries: only where the edge defines a non-zero slope.
    /// </summary>
    public static IReadOnlyList<RoofEdgePlateOffset> Of(CreateRoofCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        // Edges that define no slope, or have a slope ratio of 0, carry no plate offset and are
        // left out.
        return
        [
            .. command.EdgeSlopes
                .Where(edge => edge.DefinesSlope && edge.SlopeRatio != 0)
                .Select(edge => new RoofEdgePlateOffset(edge.EdgeIndex, edge.PlateOffsetFromBaseMeters))
                .OrderBy(edge => edge.EdgeIndex),
        ];
    }

    public static bool Same(IReadOnlyList<RoofEdgePlateOffset> a, IReadOnlyList<RoofEdgePlateOffset> b)
    {
        // A null list never matches, even when both are null.
        if (a is null || b is null)
        {
            return false;
        }

        // A duplicate edge index makes ToDictionary throw.
        Dictionary<int, double> left = a.ToDictionary(edge => edge.EdgeIndex, edge => edge.OffsetMeters);
        Dictionary<int, double> right = b.ToDictionary(edge => edge.EdgeIndex, edge => edge.OffsetMeters);

        // An edge in only one list is compared against 0, so an absent edge and a zero offset read
        // as the same.
        return left.Keys.Union(right.Keys).All(index =>
            RevitLengthUnits.SameLengthMeters(
                left.GetValueOrDefault(index),
                right.GetValueOrDefault(index)));
    }

    /// <summary>
    /// The target's slopes, each carrying the plate offset written for the same edge.
    /// </summary>
    public static IReadOnlyList<RoofEdgeSlopeSpec> WithOffsetsOf(
        IReadOnlyList<RoofEdgeSlopeSpec> target,
        IReadOnlyList<RoofEdgeSlopeSpec> written)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(written);

        // Each target slope is kept and only takes the plate offset of the first written row with
        // the same edge index.
        return
        [
            .. target.Select(edge => edge with
            {
                PlateOffsetFromBaseMeters = written.FirstOrDefault(other => other.EdgeIndex == edge.EdgeIndex).PlateOffsetFromBaseMeters,
            }),
        ];
    }

    /// <summary>
    /// The slopes with their plate offsets cleared.
    /// </summary>
    public static IReadOnlyList<RoofEdgeSlopeSpec> PitchOf(IReadOnlyList<RoofEdgeSlopeSpec> slopes)
    {
        ArgumentNullException.ThrowIfNull(slopes);

        // Every field other than the plate offset is kept.
        return [.. slopes.Select(edge => edge with { PlateOffsetFromBaseMeters = 0 })];
    }

    /// <summary>
    /// For each ring side, the live edge that spans exactly it — ignoring orientation, and
    /// nothing where it does not resolve to one.
    /// </summary>
    public static int?[] MatchEdges(
        IReadOnlyList<PointXY> ringFeet,
        IReadOnlyList<(PointXY Start, PointXY End)> liveEdgesFeet,
        double toleranceFeet)
    {
        ArgumentNullException.ThrowIfNull(ringFeet);
        ArgumentNullException.ThrowIfNull(liveEdgesFeet);

        // One entry per ring side; an empty ring gives an empty array.
        int?[] matched = new int?[ringFeet.Count];

        for (int index = 0; index < ringFeet.Count; index++)
        {
            PointXY start = ringFeet[index];
            // The modulo closes the ring, so the last side runs from the last point back to the
            // first.
            PointXY end = ringFeet[(index + 1) % ringFeet.Count];
            // A live edge matches in either direction.
            int[] live = [.. Enumerable.Range(0, liveEdgesFeet.Count).Where(
                j => (Near(liveEdgesFeet[j].Start, start, toleranceFeet) && Near(liveEdgesFeet[j].End, end, toleranceFeet))
                    || (Near(liveEdgesFeet[j].Start, end, toleranceFeet) && Near(liveEdgesFeet[j].End, start, toleranceFeet)))];

            // No match, or more than one, leaves the side null.
            matched[index] = live.Length == 1 ? live[0] : null;
        }

        return matched;
    }

    /// <summary>
    /// Each axis is checked on its own, a square rather than a circle. With a tolerance of 0.01 ft,
    /// a point 0.01 ft off in both X and Y, about 0.014 ft away, is still near.
    /// </summary>
    private static bool Near(PointXY p, PointXY q, double toleranceFeet) =>
        Math.Abs(p.X - q.X) <= toleranceFeet && Math.Abs(p.Y - q.Y) <= toleranceFeet;
}
