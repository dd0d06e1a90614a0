/*
 * Checks that points read back after a move equal the originals shifted by (dx, dy), paired by
 * index, with Z unchanged, all within the tolerance.
 */
namespace RevitAddin.Core;

public static class RigidTranslationReadback
{
    public static bool Matches(
        IReadOnlyList<PointXYZ> before,
        IReadOnlyList<PointXYZ> after,
        double dx,
        double dy,
        double tolerance = 1e-7)
    {
        // Null, empty or unequal-length lists never match.
        if (before is null || after is null || before.Count == 0 || before.Count != after.Count)
            return false;
        return before.Select((point, index) => (point, after: after[index]))
            .All(pair =>
                Math.Abs(pair.after.X - pair.point.X - dx) <= tolerance &&
                Math.Abs(pair.after.Y - pair.point.Y - dy) <= tolerance &&
                Math.Abs(pair.after.Z - pair.point.Z) <= tolerance);
    }
}
