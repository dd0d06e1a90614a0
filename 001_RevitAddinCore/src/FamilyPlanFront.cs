/*
 * Infers a family's front side from its 3D points. It takes the overall box, then the plan box of
 * the points in roughly the top quarter of the height, and measures how far the centre of that
 * upper box sits from the overall centre. The side the top leans away from is the front. Null
 * covers no points, non-finite coordinates, flat geometry, and a lean on both axes or on neither.
 */
namespace RevitAddin.Core;

// Which plan side is the front, judged by how the geometry in the top of the body sits off centre.
public static class FamilyPlanFront
{
    // Points at or above just under three quarters of the height count as the top.
    private const double MaxUpperFraction = 0.749999;

    public static string? FromPoints(IReadOnlyList<(double X, double Y, double Z)> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
        {
            return null;
        }

        double minX = double.PositiveInfinity, minY = minX, minZ = minX;
        double maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
        foreach ((double x, double y, double z) in points)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
            {
                return null;
            }

            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
            minZ = Math.Min(minZ, z);
            maxZ = Math.Max(maxZ, z);
        }

        if (maxZ <= minZ)
        {
            return null;
        }

        double cutZ = minZ + MaxUpperFraction * (maxZ - minZ);
        // The upper box is never empty, because the point at maxZ always passes the cut.
        double cMinX = maxX, cMaxX = minX, cMinY = maxY, cMaxY = minY;
        foreach ((double x, double y, double z) in points)
        {
            if (z < cutZ)
            {
                continue;
            }

            cMinX = Math.Min(cMinX, x);
            cMaxX = Math.Max(cMaxX, x);
            cMinY = Math.Min(cMinY, y);
            cMaxY = Math.Max(cMaxY, y);
        }

        // The offset is twice the centre shift divided by the span. For example, an upper box
        // spanning x 0.6 to 1.0 in a body from 0 to 1 gives (1.6 - 1) / 1 = 0.6, which counts as a
        // lean on X.
        double offX = maxX <= minX ? 0 : (cMinX + cMaxX - minX - maxX) / (maxX - minX);
        double offY = maxY <= minY ? 0 : (cMinY + cMaxY - minY - maxY) / (maxY - minY);
        bool xSide = Math.Abs(offX) >= 0.5;
        bool ySide = Math.Abs(offY) >= 0.5;
        if (xSide == ySide)
        {
            return null;
        }

        // A top leaning toward +x makes -x the front, and the reverse.
        return xSide
            ? offX > 0 ? "-x" : "+x"
            : offY > 0 ? "-y" : "+y";
    }
}
