namespace RevitAddin.Core;

/// <summary>
/// A curtain cell's station interval along the wall and its height band, in meters.
/// </summary>
public readonly record struct CurtainCellSpan(double StartStation, double EndStation, double Bottom, double Top)
{
    /// <summary>
    /// Cells in one column share a midpoint, which Pick relies on to group them.
    /// </summary>
    public double MidStation => (StartStation + EndStation) / 2.0;

    /// <summary>Whether two spans describe the same cell, within reader noise.</summary>
    public bool SameCell(CurtainCellSpan other)
    {
        return Near(StartStation, other.StartStation) && Near(EndStation, other.EndStation) && Near(Bottom, other.Bottom) && Near(Top, other.Top);
    }

    /// <summary>
    /// This equals ReaderNoiseMeters.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) <= 1e-4;
}

/// <summary>Picks the curtain cell a door sits in.</summary>
public static class CurtainPanelDoorCell
{
    /// <summary>Tolerance for station and height comparisons.</summary>
    public const double ReaderNoiseMeters = 1e-4;

    /// <summary>
    /// Station interval and height band (meters) of an outline given in feet, measured against
    /// the wall's baseline and base elevation. Null for an empty outline or a degenerate baseline.
    /// </summary>
    public static CurtainCellSpan? SpanOf(IReadOnlyCollection<PointXYZ> outlineFeet, PointXYZ lineStartFeet, PointXYZ lineEndFeet, double baseZFeet)
    {
        ArgumentNullException.ThrowIfNull(outlineFeet);
        // A zero plan length would divide by zero in StationFeet.
        if (outlineFeet.Count == 0 || PlanLength(lineStartFeet, lineEndFeet) <= 0)
        {
            return null;
        }
        // Stations are plan projections onto the baseline, and Z is ignored. With start (0,0), end
        // (10,0) and point (3,5), the station is 3 ft. Points past either end give negative values
        // or values above the length.
        var stations = outlineFeet.Select(point => StationFeet(point, lineStartFeet, lineEndFeet)).ToArray();
        var heights = outlineFeet.Select(point => point.Z - baseZFeet).ToArray();
        return new CurtainCellSpan(
            RevitLengthUnits.ToMeters(stations.Min()), RevitLengthUnits.ToMeters(stations.Max()),
            RevitLengthUnits.ToMeters(heights.Min()), RevitLengthUnits.ToMeters(heights.Max()));
    }

    /// <summary>
    /// Station of a point along the baseline, in meters. A degenerate baseline returns <c>0</c>.
    /// </summary>
    public static double StationMeters(PointXYZ pointFeet, PointXYZ lineStartFeet, PointXYZ lineEndFeet)
    {
        return PlanLength(lineStartFeet, lineEndFeet) <= 0
            ? 0.0
            : RevitLengthUnits.ToMeters(StationFeet(pointFeet, lineStartFeet, lineEndFeet));
    }

    /// <summary>
    /// Index of the cell whose station interval holds the door, nearest midpoint first. Among the
    /// cells sharing that midpoint, the one whose height band holds the sill wins, else the first.
    /// Null when no cell holds the station.
    /// </summary>
    public static int? Pick(IReadOnlyList<CurtainCellSpan> cells, double doorStation, double doorSill)
    {
        ArgumentNullException.ThrowIfNull(cells);
        // Intervals are widened by the noise tolerance on both ends. Ties on the midpoint distance
        // are ordered by Bottom, lowest first.
        var doors = cells
            .Select((cell, index) => (Cell: cell, Index: index))
            .Where(entry => entry.Cell.StartStation - ReaderNoiseMeters <= doorStation
                    && doorStation <= entry.Cell.EndStation + ReaderNoiseMeters)
            .OrderBy(entry => Math.Abs(entry.Cell.MidStation - doorStation))
            .ThenBy(entry => entry.Cell.Bottom)
            .Select(entry => entry.Index)
            .ToArray();
        if (doors.Length == 0)
        {
            return null;
        }
        var nearestMid = cells[doors[0]].MidStation;
        // These are the cells stacked in the nearest column.
        var sharedStation = doors.Where(i => Math.Abs(cells[i].MidStation - nearestMid) <= ReaderNoiseMeters).ToArray();
        // The sill test includes Bottom and excludes Top, so a sill exactly on a shared edge goes
        // to the upper cell. With no hit, the lowest cell of the column is returned.
        return sharedStation.FirstOrDefault(i => cells[i].Bottom - ReaderNoiseMeters <= doorSill && doorSill < cells[i].Top, sharedStation[0]);
    }

    /// <summary>
    /// <see cref="Pick"/> for a model point given in feet, such as a door's bottom-center.
    /// </summary>
    public static int? PickAt(IReadOnlyList<CurtainCellSpan> cells, PointXYZ originFeet, PointXYZ lineStartFeet, PointXYZ lineEndFeet, double baseZFeet)
    {
        return Pick(cells, StationMeters(originFeet, lineStartFeet, lineEndFeet), RevitLengthUnits.ToMeters(originFeet.Z - baseZFeet));
    }

    /// <summary>Model point (feet) at the middle of the cell's bottom edge.</summary>
    public static PointXYZ BottomMidFeet(CurtainCellSpan cell, PointXYZ lineStartFeet, PointXYZ lineEndFeet, double baseZFeet)
    {
        var planLength = PlanLength(lineStartFeet, lineEndFeet);
        // The parameter is not clamped. A degenerate baseline yields the start point.
        var alongParameter = planLength <= 0 ? 0.0 : RevitLengthUnits.ToFeet(cell.MidStation) / planLength;
        return new PointXYZ(
            lineStartFeet.X + (lineEndFeet.X - lineStartFeet.X) * alongParameter,
            lineStartFeet.Y + (lineEndFeet.Y - lineStartFeet.Y) * alongParameter,
            baseZFeet + RevitLengthUnits.ToFeet(cell.Bottom));
    }

    private static double StationFeet(PointXYZ point, PointXYZ start, PointXYZ end)
    {
        var planLength = Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));
        return ((point.X - start.X) * (end.X - start.X) + (point.Y - start.Y) * (end.Y - start.Y)) / planLength;
    }

    private static double PlanLength(PointXYZ start, PointXYZ end)
    {
        return Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));
    }
}
