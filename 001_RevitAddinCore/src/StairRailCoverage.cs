namespace RevitAddin.Core;

public static class StairRailCoverage
{
    /// <summary>
    /// Vertical slack allowed between a rail's extent and a covering box.
    /// </summary>
    public const double VerticalToleranceMeters = 1.2;

    /// <summary>
    /// Horizontal run margin, much tighter than vertical.
    /// </summary>
    public const double PlanMarginMeters = 0.3;

    /// <summary>
    /// The <paramref name="hostedRails"/> whose world extents no box among
    /// <paramref name="associatedRailBoxes"/> covers. Rails without a usable path are
    /// skipped.
    /// </summary>
    public static IReadOnlyList<CreateRailingCommand> Uncovered(
        IReadOnlyList<CreateRailingCommand> hostedRails,
        IReadOnlyList<RailBox> associatedRailBoxes)
    {
        ArgumentNullException.ThrowIfNull(hostedRails);
        ArgumentNullException.ThrowIfNull(associatedRailBoxes);
        var uncovered = new List<CreateRailingCommand>();
        foreach (var rail in hostedRails)
        {
            // A rail with fewer than two path points is skipped and is never reported as
            // uncovered.
            if (!TryWorldExtent(rail, out var extent))
                continue;
            var covered = false;
            foreach (var box in associatedRailBoxes)
            {
                // Any single box that covers the rail is enough.
                if (Covers(box, extent))
                {
                    covered = true;
                    break;
                }
            }
            if (!covered)
                uncovered.Add(rail);
        }
        return uncovered;
    }

    /// <summary>
    /// Vertically, a box only needs to come within 1.2 m of the rail's top and bottom: a rail
    /// spanning 0 to 1 m is covered by a box starting at 1.1 m. In plan, the rail must lie inside
    /// the box grown by 0.3 m.
    /// </summary>
    private static bool Covers(RailBox box, RailBox rail) =>
        box.MaxZ >= rail.MaxZ - VerticalToleranceMeters &&
        box.MinZ <= rail.MinZ + VerticalToleranceMeters &&
        box.MinX - PlanMarginMeters <= rail.MinX &&
        box.MaxX + PlanMarginMeters >= rail.MaxX &&
        box.MinY - PlanMarginMeters <= rail.MinY &&
        box.MaxY + PlanMarginMeters >= rail.MaxY;

    /// <summary>
    /// A rail's world-meter box from its path: path heights are relative to the rail's
    /// base elevation, and the box reaches up by the rail's height.
    /// </summary>
    private static bool TryWorldExtent(CreateRailingCommand rail, out RailBox extent)
    {
        extent = default;
        // The pattern rejects both a null path and one with fewer than two points.
        if (rail.PathMeters is not { Count: >= 2 } path)
            return false;
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var maxZ = double.MinValue;
        foreach (var point in path)
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            minZ = Math.Min(minZ, point.Z);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
            maxZ = Math.Max(maxZ, point.Z);
        }

        // Path heights are shifted by the base elevation, and the top is raised by the rail
        // height.
        extent = new RailBox(
            minX, minY, rail.BaseElevationMeters + minZ,
            maxX, maxY, rail.BaseElevationMeters + maxZ + rail.HeightMeters);
        return true;
    }

    public readonly record struct RailBox(
        double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ);
}
