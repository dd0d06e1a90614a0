namespace RevitAddin.Core;

/// <summary>
/// Classifies corner mullion footprints from their points, by comparing their corners against the
/// generated L and V outlines, rather than from the shape believed to have been produced.
/// </summary>
public static class CornerMullionFootprint
{
    /// <summary>Two vertices nearer than this on each axis are one corner.</summary>
    /// <remarks>
    /// Half a millimetre, well over any double rounding, so a generated outline always reads back as
    /// its own corners.
    /// </remarks>
    public const double VertexToleranceMeters = 0.0005;

    /// <summary>
    /// The shape whose generated outline these corners match - the L or the V - and not the other.
    /// Null for a footprint that matches neither or both: an unedited T-intersection, a face-to-face
    /// join, or one an intersection edit reshaped past recognition.
    /// </summary>
    public static MullionShape? Classify(IReadOnlyList<PointXY> footprint, double leg1, double leg2,
        double thickness, double turn = double.Pi / 2d)
    {
        ArgumentNullException.ThrowIfNull(footprint);

        IReadOnlyList<PointXY> corners = Corners(footprint);
        bool asL = Matches(corners, LOutline(leg1, leg2, thickness, turn));
        bool asV = Matches(corners, VOutline(leg1, leg2, thickness, turn));
        // Equal flags cover both cases: a match to neither outline, or a match to both when the
        // two outlines coincide.
        return asL == asV ? null : asL ? MullionShape.L : MullionShape.V;
    }

    /// <summary>
    /// The outline's corner set: consecutive near-duplicate points and a closing repeat collapse,
    /// and vertices collinear with their neighbours drop out.
    /// </summary>
    public static IReadOnlyList<PointXY> Corners(IReadOnlyList<PointXY> points)
    {
        ArgumentNullException.ThrowIfNull(points);

        var distinct = new List<PointXY>();
        foreach (PointXY point in points)
        {
            // Only consecutive near-duplicates collapse. A point revisited later in the list
            // stays.
            if (distinct.Count == 0 || !Near(point, distinct[^1]))
            {
                distinct.Add(point);
            }
        }

        // This removes the closing repeat of a closed ring. The Count guard keeps a lone point
        // from being removed.
        if (distinct.Count > 1 && Near(distinct[0], distinct[^1]))
        {
            distinct.RemoveAt(distinct.Count - 1);
        }

        // Neighbours wrap around, so the first and last points are tested against each other. With
        // one or two distinct points, the neighbours coincide, every point reads as collinear, and
        // the result is empty.
        return [.. distinct.Where((point, i) =>
            !Collinear(distinct[(i + distinct.Count - 1) % distinct.Count], point, distinct[(i + 1) % distinct.Count]))];
    }

    private static bool Matches(IReadOnlyList<PointXY> corners, IReadOnlyList<PointXY> outline)
    {
        IReadOnlyList<PointXY> mine = Corners(outline);
        // The mirror across the x axis lets a footprint built with the turn on the other side
        // still match.
        PointXY[] mirrored = [.. mine.Select(point => new PointXY(point.X, -point.Y))];
        // Matching needs equal corner counts and a near footprint corner for every outline corner.
        // Order and winding are not compared.
        return corners.Count == mine.Count
            && (mine.All(point => corners.Any(corner => Near(corner, point)))
                || mirrored.All(point => corners.Any(corner => Near(corner, point))));
    }

    private static bool Near(PointXY a, PointXY b) =>
        Math.Abs(a.X - b.X) <= VertexToleranceMeters && Math.Abs(a.Y - b.Y) <= VertexToleranceMeters;

    /// <summary>A kink this small is a hair of the boundary, not a second corner.</summary>
    private static bool Collinear(PointXY a, PointXY b, PointXY c) =>
        Math.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) <= VertexToleranceMeters * 0.0005;

    /// <summary>The second leg's direction at the given turn, and points placed against it.</summary>
    private readonly struct Turn(double angle)
    {
        /// <summary>
        /// Miter and Cross divide by this sine, so a turn of 0 or π gives infinite or NaN
        /// coordinates.
        /// </summary>
        private readonly double _cos = Math.Cos(angle);
        private readonly double _sin = Math.Sin(angle);

        /// <summary>The point <paramref name="s"/> along the turned direction and <paramref name="m"/> across it.</summary>
        public PointXY Along(double s, double m) => new(s * _cos - m * _sin, s * _sin + m * _cos);

        /// <summary>A miter point between the first leg's and the turned leg's offset lines.</summary>
        public PointXY Miter(double n, double m) => new((n * _cos - m) / _sin, n);

        /// <summary>
        /// This is the projection onto the turned direction. At a turn of π/2 it is just y.
        /// </summary>
        public double Station(PointXY point) => point.X * _cos + point.Y * _sin;

        /// <summary>The point at x <paramref name="u"/> whose station along the turned direction is <paramref name="s"/>.</summary>
        public PointXY Cross(double u, double s) => new(u, (s - u * _cos) / _sin);
    }

    /// <summary>The L angle's outline: the corner gets a miter, both ends square.</summary>
    public static IReadOnlyList<PointXY> LOutline(double leg1, double leg2, double thickness, double turn)
    {
        Turn turned = new(turn);
        // The outline spans half the thickness either side of each leg's centre line. At π/2 with
        // thickness 0.1, the inner miter is (-0.05, 0.05).
        double half = thickness / 2d;
        return
        [
            new(-leg1, -half), new(-leg1, half), turned.Miter(half, half),
            turned.Along(leg2, half), turned.Along(leg2, -half), turned.Miter(-half, -half),
        ];
    }

    /// <summary>
    /// The V column's outline: a hexagon of the given thickness around the miter point of the two
    /// half legs.
    /// </summary>
    public static IReadOnlyList<PointXY> VOutline(double leg1, double leg2, double thickness, double turn)
    {
        Turn turned = new(turn);
        double half1 = leg1 / 2d;
        double half2 = leg2 / 2d;
        double half = thickness / 2d;
        // At π/2, the miter of (n, m) is (-m, n). With legs 2 and 4, the miter is (-2, 1) and its
        // station is 1.
        PointXY miter = turned.Miter(half1, half2);
        double u = miter.X;
        double s = turned.Station(miter);
        return
        [
            new(u - half, -half1), new(u + half, -half1), turned.Cross(u + half, s - half),
            turned.Along(s - half, -half2), turned.Along(s + half, -half2), turned.Cross(u - half, s + half),
        ];
    }
}
