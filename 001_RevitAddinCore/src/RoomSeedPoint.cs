using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Computes a point inside a polygon ring: the shared room seed derivation.
/// </summary>
/// <remarks>
/// The centroid is the textbook answer and the wrong one here — a narrow room's centroid can
/// sit outside the room. A polylabel-style search maximizes the distance to the polygon
/// boundary over a cell grid refined best-first: cells enter a priority queue ordered by the
/// best distance any point in them could achieve, the best so far starts at the bounding box's
/// centre, and a cell is split only while its potential beats the best by more than a
/// thousandth of the shorter bounding-box side.
/// </remarks>
public static class RoomSeedPoint
{
    /// <summary>
    /// Serves as the extent, squared-edge-length and final-distance threshold alike.
    /// </summary>
    private const double Epsilon = 1.0e-9;

    /// <summary>
    /// The interior point of <paramref name="boundaryMeters"/>, or <see langword="null"/>
    /// when the ring is degenerate (fewer than three vertices, or no extent) or no point
    /// found lies inside it. The search stops after a fixed number of refinements.
    /// </summary>
    public static PointXY? Interior(IReadOnlyList<PointXY>? boundaryMeters)
    {
        if (boundaryMeters is null || boundaryMeters.Count < 3)
            return null;

        var minX = boundaryMeters.Min(p => p.X);
        var maxX = boundaryMeters.Max(p => p.X);
        var minY = boundaryMeters.Min(p => p.Y);
        var maxY = boundaryMeters.Max(p => p.Y);
        var width = maxX - minX;
        var height = maxY - minY;
        // A zero extent would make the cell size zero and the grid loops below would never
        // advance.
        if (width <= Epsilon || height <= Epsilon)
            return null;

        // Square cells of the shorter side tile the box. A 10 × 2 m room gets 2 m cells, five
        // across and one high, with a 2 mm precision.
        var cellSize = Math.Min(width, height);
        var half = cellSize / 2.0;
        var precision = cellSize / 1000.0;

        var queue = new PriorityQueue<Cell, double>();
        for (var x = minX; x < maxX; x += cellSize)
        {
            for (var y = minY; y < maxY; y += cellSize)
            {
                var cell = MakeCell(x + half, y + half, half, boundaryMeters);
                // PriorityQueue dequeues the lowest priority first, so negating Max serves the
                // most promising cell first.
                queue.Enqueue(cell, -cell.Max);
            }
        }

        // A zero-size cell at the box centre. A rectangle returns its centre unless some cell's
        // centre lies deeper inside.
        var best = MakeCell(minX + width / 2.0, minY + height / 2.0, 0.0, boundaryMeters);

        var iterations = 0;
        // Caps the search at 100,000 dequeues. If the cap is hit, the best point so far is
        // returned.
        while (queue.Count > 0 && iterations++ < 100_000)
        {
            var cell = queue.Dequeue();
            if (cell.Distance > best.Distance)
                best = cell;
            // A cell that cannot beat the best by more than the precision is dropped unsplit. This
            // is what lets the queue drain.
            if (cell.Max - best.Distance <= precision)
                continue;
            var split = cell.Half / 2.0;
            var c1 = MakeCell(cell.X - split, cell.Y - split, split, boundaryMeters);
            queue.Enqueue(c1, -c1.Max);
            var c2 = MakeCell(cell.X + split, cell.Y - split, split, boundaryMeters);
            queue.Enqueue(c2, -c2.Max);
            var c3 = MakeCell(cell.X - split, cell.Y + split, split, boundaryMeters);
            queue.Enqueue(c3, -c3.Max);
            var c4 = MakeCell(cell.X + split, cell.Y + split, split, boundaryMeters);
            queue.Enqueue(c4, -c4.Max);
        }

        // A best distance that is not positive means no candidate lay inside the ring.
        return best.Distance > Epsilon ? new PointXY(best.X, best.Y) : null;
    }

    private readonly record struct Cell(double X, double Y, double Half, double Distance, double Max);

    private static Cell MakeCell(double x, double y, double half, IReadOnlyList<PointXY> ring)
    {
        var distance = SignedDistanceToBoundary(new PointXY(x, y), ring);
        // No point in a square lies farther from the boundary than its centre's distance plus the
        // half-diagonal, half times √2. That bound is what Max holds.
        return new Cell(x, y, half, distance, distance + (half * Math.Sqrt(2.0)));
    }

    private static double SignedDistanceToBoundary(PointXY point, IReadOnlyList<PointXY> ring)
    {
        var minimum = double.PositiveInfinity;
        // j trails i, so the closing edge from the last vertex to the first is included; the ring
        // need not repeat its first vertex.
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            minimum = Math.Min(minimum, PointToSegment(point, ring[j], ring[i]));
        // Positive inside and negative outside, so the search always prefers interior points.
        return PointInPolygon(point, ring) ? minimum : -minimum;
    }

    private static double PointToSegment(PointXY p, PointXY a, PointXY b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var squared = (dx * dx) + (dy * dy);
        // A zero-length edge from a repeated vertex is measured to its endpoint, avoiding division
        // by zero.
        if (squared <= Epsilon)
            return Distance(p, a);
        // Clamping to 0 to 1 keeps the nearest point on the segment rather than its extension.
        var t = Math.Clamp((((p.X - a.X) * dx) + ((p.Y - a.Y) * dy)) / squared, 0.0, 1.0);
        return Distance(p, new PointXY(a.X + (t * dx), a.Y + (t * dy)));
    }

    private static double Distance(PointXY a, PointXY b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    private static bool PointInPolygon(PointXY p, IReadOnlyList<PointXY> ring)
    {
        var inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            // Only edges that straddle the point's Y count. This also skips horizontal edges, so
            // the division below never divides by zero.
            if (ring[i].Y > p.Y == ring[j].Y > p.Y)
                continue;
            var crossing =
                ((ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y)) + ring[i].X;
            if (p.X < crossing)
                inside = !inside;
        }

        return inside;
    }
}
