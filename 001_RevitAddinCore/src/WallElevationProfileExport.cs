/*
 * Turns a wall's live elevation sketch, given as loops in feet, into a semicolon-separated list of
 * "x,y" outer-ring vertices in meters. It returns an empty profile, sometimes with a reason code,
 * when the sketch is empty, is a plain rectangle, has curves or holes, or has non-finite
 * coordinates.
 */
namespace RevitAddin.Core;


public static class WallElevationProfileExport
{
    private const double RectangleToleranceFeet = 0.003280839895013123;

    public static WallProfileProjection FromLiveSketch(
        IReadOnlyList<IReadOnlyList<PointXYZ>> loopsFeet,
        bool hasCurvedEdge = false)
    {
        ArgumentNullException.ThrowIfNull(loopsFeet);
        if (hasCurvedEdge)
        {
            return new(string.Empty, "curved_edges");
        }

        if (loopsFeet.Count == 0)
        {
            return new(string.Empty, null);
        }

        var (outer, holes) = WallElevationProfileUpdate.SplitBoundary(loopsFeet);
        if (outer is not null && holes.Count > 0)
        {
            return new(string.Empty, "multiple_loops");
        }

        if (outer is null || outer.Any(static point =>
                !double.IsFinite(point.X) || !double.IsFinite(point.Y)))
        {
            return new(string.Empty, "unreadable_sketch");
        }

        // A plain rectangle exports as empty, the same as an empty sketch, so only non-rectangular
        // outlines produce text.
        if (WallElevationProfileUpdate.IsPlainRectangle(outer, RectangleToleranceFeet))
        {
            return new(string.Empty, null);
        }

        // The invariant culture keeps '.' as the decimal mark and the "R" format round-trips each
        // double, giving text such as "0,0;3.5,0;3.5,2.7".
        return new(string.Join(";", outer.Select(static point =>
            FormattableString.Invariant(
                $"{RevitLengthUnits.ToMeters(point.X):R},{RevitLengthUnits.ToMeters(point.Y):R}"))), null);
    }
}
