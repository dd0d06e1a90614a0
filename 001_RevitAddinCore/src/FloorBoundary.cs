namespace RevitAddin.Core;

/// <summary>One floor boundary vertex, in Revit feet in the model frame.</summary>
/// <remarks>
/// The coordinates are the command's 2D outline plus the floor level's elevation.
/// </remarks>
public readonly record struct FloorBoundaryVertex(double XFeet, double YFeet, double ZFeet);

/// <summary>
/// A floor boundary ready for native Revit writing: world feet, at the floor level's elevation, in
/// ring order.
/// </summary>
/// <param name="Vertices">The cleaned ring, first vertex not repeated at the end.</param>
/// <param name="KeptIndices">For each kept vertex, its index in the cleaned command outline.</param>
/// <param name="CollapsedNearDuplicate">The ring began and ended with near-duplicate vertices.</param>
public sealed record FloorRing(
    IReadOnlyList<FloorBoundaryVertex> Vertices,
    IReadOnlyList<int> KeptIndices,
    bool CollapsedNearDuplicate);

/// <summary>Cleans an authored floor boundary and translates it into Revit feet at level elevation.</summary>
public static class FloorBoundary
{
    /// <summary>
    /// Cleans <paramref name="boundaryMeters"/> — a 2D outline, in metres, world frame — and lifts it
    /// to Revit feet at the floor level's elevation. Null when the outline cannot be made a ring.
    /// </summary>
    public static FloorRing? BuildRing(
        IReadOnlyList<PointXY> boundaryMeters,
        double levelElevationFeet,
        double shortCurveToleranceFeet)
    {
        // Metres are converted to feet before cleaning so the short-curve tolerance, given in
        // feet, is compared against lengths in the same unit.
        ArgumentNullException.ThrowIfNull(boundaryMeters);

        var inFeet = new List<PointXY>(boundaryMeters.Count);
        foreach (var vertex in boundaryMeters)
        {
            inFeet.Add(new PointXY(RevitLengthUnits.ToFeet(vertex.X), RevitLengthUnits.ToFeet(vertex.Y)));
        }

        // Null here means the outline cannot form a ring. KeptIndices from this result index the
        // feet outline, which keeps the input's order, so they also index the input.
        var cleaned = BoundaryRing.Clean(inFeet, shortCurveToleranceFeet);
        if (cleaned is null)
        {
            return null;
        }

        var vertices = new List<FloorBoundaryVertex>(cleaned.Vertices.Count);
        foreach (var vertex in cleaned.Vertices)
        {
            // Every vertex takes the level's elevation, so the ring is flat at that height
            // whatever the input held.
            vertices.Add(new FloorBoundaryVertex(vertex.X, vertex.Y, levelElevationFeet));
        }

        return new FloorRing(vertices, cleaned.KeptIndices, cleaned.CollapsedNearDuplicate);
    }
}

/// <summary>
/// The native floor's boundary made reproducible, for checking whether a push that could not write it
/// still holds the model it would write.
/// </summary>
public static class FloorBoundaryIdempotency
{
    /// <summary>
    /// Whether two boundaries describe one outline within tolerance, read in plan. Every target vertex
    /// needs a current vertex within the offset, and the counts must agree. <see cref="RingsMatch"/>
    /// keeps the elevation for a caller that needs it.
    /// </summary>
    public static bool PlanRingsMatch(
        IReadOnlyList<PointXYZ> existing,
        IReadOnlyList<PointXYZ> target,
        double toleranceFeet)
    {
        return RingsMatch(InPlan(existing), InPlan(target), toleranceFeet);
    }

    /// <summary>Whether two feet-unit outlines agree within tolerance.</summary>
    public static bool RingsMatch(
        IReadOnlyList<PointXYZ> existing,
        IReadOnlyList<PointXYZ> target,
        double toleranceFeet)
    {
        // The vertex test below only asks that each target vertex has some nearby current vertex.
        // Without equal counts, a current ring with extra vertices would still match.
        if (existing.Count != target.Count)
        {
            return false;
        }

        // Order-free: a ring that starts at another vertex or runs the other way still matches.
        // Each target vertex is checked against every current vertex.
        return target.All(t => existing.Any(e =>
            RevitLengthUnits.CoincidentFeet(e.X, e.Y, e.Z, t.X, t.Y, t.Z, toleranceFeet)));
    }

    /// <summary>The outline seen from above: the same plan, at zero elevation.</summary>
    private static List<PointXYZ> InPlan(IReadOnlyList<PointXYZ> ring)
    {
        // Zeroing Z makes rings at different elevations compare by plan alone.
        return ring.Select(point => new PointXYZ(point.X, point.Y, 0d)).ToList();
    }
}
