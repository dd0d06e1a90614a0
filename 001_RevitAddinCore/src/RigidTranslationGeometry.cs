/*
 * Moves a 2D boundary or a 3D path by one horizontal offset in meters and returns new lists in the
 * input order.
 */
namespace RevitAddin.Core;

public static class RigidTranslationGeometry
{
    public static IReadOnlyList<PointXY> Shift(
        IReadOnlyList<PointXY> boundary,
        double dxMeters,
        double dyMeters)
    {
        ArgumentNullException.ThrowIfNull(boundary);
        // The input list is not modified; a fresh list of the same size is filled and returned.
        var result = new List<PointXY>(boundary.Count);
        foreach (var point in boundary)
            result.Add(new PointXY(point.X + dxMeters, point.Y + dyMeters));
        return result;
    }

    public static IReadOnlyList<PointXYZ> Shift(
        IReadOnlyList<PointXYZ> path,
        double dxMeters,
        double dyMeters)
    {
        ArgumentNullException.ThrowIfNull(path);
        var result = new List<PointXYZ>(path.Count);
        // Z is carried over unchanged, since the shift is horizontal only.
        foreach (var point in path)
            result.Add(new PointXYZ(point.X + dxMeters, point.Y + dyMeters, point.Z));
        return result;
    }
}
