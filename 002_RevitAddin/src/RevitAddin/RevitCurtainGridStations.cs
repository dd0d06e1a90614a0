using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitCurtainGridStations
{
    // One millimetre in project feet.
    private const double ToleranceFeet = 0.003280839895013123;

    /// <summary>
    /// Returns null, rather than a partial result, when the wall's location curve is not a line,
    /// arc or ellipse, when it has no curtain grid or base datum, or when any one grid line cannot
    /// be read.
    /// </summary>
    public static RevitAddin.Core.CurtainGridStations? Read(Wall wall)
    {
        if (wall.Location is not LocationCurve { Curve: Line or Arc or Ellipse } ||
            wall.CurtainGrid is not { } grid || BottomFeet(wall) is not { } bottom) return null;
        List<PointXY> vertical = []; var horizontal = new List<double>();
        // U and V lines are read together; each is sorted as vertical or horizontal by its own
        // geometry, not by which set holds it.
        foreach (var id in grid.GetUGridLineIds().Concat(grid.GetVGridLineIds()))
        {
            // Only unpinned, unlocked grid lines with no removed segment are read; anything else
            // is not a plain set of stations.
            if (wall.Document.GetElement(id) is not CurtainGridLine line || line.Pinned || line.Lock ||
                RevitReplacementProtection.HasRemovedSegment(line)) return null;
            var curve = line.FullCurve;
            if (curve is not Line && curve is not Arc && curve is not Ellipse) return null;
            var a = curve.GetEndPoint(0); var b = curve.GetEndPoint(1);
            // End heights more than a millimetre apart mark a vertical line. Otherwise the line is
            // treated as horizontal.
            if (Math.Abs(a.Z - b.Z) > ToleranceFeet)
            {
                // A vertical grid line must be a straight, plumb Line; only its plan position is kept.
                if (curve is not Line || Math.Abs(a.X - b.X) > ToleranceFeet ||
                    Math.Abs(a.Y - b.Y) > ToleranceFeet) return null;
                vertical.Add(new PointXY(RevitLengthUnits.ToMeters(a.X), RevitLengthUnits.ToMeters(a.Y)));
            }
            else
            {
                // Every tessellated point is checked, not just the ends, because an arc or ellipse
                // can rise or fall between ends at the same height.
                if (curve.Tessellate().Any(point => Math.Abs(point.Z - a.Z) > ToleranceFeet)) return null;
                // Stored as height above the wall bottom, in metres. For example, a line at
                // 13.2808 ft on a wall whose bottom is at 10 ft gives 3.2808 ft, which is 1.0 m.
                horizontal.Add(RevitLengthUnits.ToMeters(a.Z - bottom));
            }
        }
        return new RevitAddin.Core.CurtainGridStations(vertical, horizontal);
    }
    // The written grid ids are returned only when the explicit grid reads back as the command wrote it.
    public static IEnumerable<long> ProvenWrittenGridIds(Wall wall, CreateCurtainWallCommand written) =>
        CurtainWallGeometry.UsesExplicitGrid(written) && (Read(wall)?.Matches(written) ?? false)
            ? wall.CurtainGrid.GetUGridLineIds().Concat(wall.CurtainGrid.GetVGridLineIds()).Select(id => id.Value)
            : [];

    internal static double? BottomFeet(Wall wall) =>
        // Wall-base level plus wall-base offset is the native vertical datum for the horizontal
        // grid. The datum check uses this same formula to decide whether a wall drifted.
        wall.Document.GetElement(wall.LevelId) is Level level &&
            wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET) is { StorageType: StorageType.Double } offset
                ? BottomFeet(level, offset.AsDouble()) : null;
    // Revit's double parameters are project feet for every unit display setting, including
    // meters; the accepted command's metric value was converted once at this native boundary.
    private static double BottomFeet(Level level, double offsetFeet) =>
        RevitLevelElevation.ProjectFeet(level) + offsetFeet;
    internal static Func<bool>? TargetDatumCheck(
        Wall wall, CreateCurtainWallCommand target, IReadOnlyCollection<ElementField> fields)
    {
        // No check is produced unless the level or the base offset was among the written fields.
        if (!fields.Contains(ElementField.Level) && !fields.Contains(ElementField.BaseOffset)) return null;
        // The closure holds only the id and unique id and fetches the wall again later, so an
        // element that has since taken that id does not pass.
        var document = wall.Document; var id = wall.Id; var uid = wall.UniqueId;
        var level = fields.Contains(ElementField.Level) ? RevitCreatorSupport.ResolveNearestLevel(document, target.BaseElevationMeters, target.BaseLevelName)
                                                        : document.GetElement(wall.LevelId) as Level;
        var offset = fields.Contains(ElementField.BaseOffset)
            ? RevitLengthUnits.ToFeet(target.BaseOffsetMeters)
            : (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET) is { StorageType: StorageType.Double } existing
                ? existing.AsDouble() : (double?)null);
        // The expected bottom is fixed now. If the level or the offset could not be resolved, the
        // check always fails.
        var expected = level is not null && offset is { } ? BottomFeet(level, offset.Value) : (double?)null;
        // The tolerance is tiny because the expected and actual values come from the same formula.
        return () => expected is { } value && double.IsFinite(value) &&
                     document.GetElement(id) is Wall native && native.UniqueId == uid &&
                     BottomFeet(native) is { } actual && Math.Abs(actual - value) <= 1e-9;
    }
}
