/*
 * Turns a stair command into the fence check's inputs: travel landings from each buildable
 * landing's flight walk-throughs at that landing's level elevation, and authored rail segments
 * from each hosted rail path. The two lists are built independently and can be passed straight to
 * StairTravelCheck.Obstructions.
 */
namespace RevitAddin.Core;

/// Whole-stair travel-surface declaration for the fence check:
/// the walk-throughs of every landing with a buildable boundary,
/// and the authored rail segments.
public static class StairTravelScope
{
    public static IReadOnlyList<StairTravelCheck.TravelLanding> WalkThroughs(
        CreateStairCommand stair)
    {
        ArgumentNullException.ThrowIfNull(stair);
        var walkThroughs = new List<StairTravelCheck.TravelLanding>();
        foreach (var landing in stair.WholeStairLandings)
        {
            if (!landing.HasBuildableBoundary)
            {
                continue;
            }
            // Each landing keeps its walk-through, so Covers and CanFence test that walk-through
            // instead of the full landing boundary.
            walkThroughs.AddRange(RailPathPlan.FlightWalkThroughs(
                landing.BoundaryMeters,
                stair.WholeStairFlights)
                .Select(walk => new StairTravelCheck.TravelLanding(
                    walk.Boundary,
                    landing.LevelElevationMeters,
                    walk)));
        }
        return walkThroughs;
    }

    public static IReadOnlyList<StairTravelCheck.Seg> AuthoredRailSegments(
        CreateStairCommand stair)
    {
        ArgumentNullException.ThrowIfNull(stair);
        var segments = new List<StairTravelCheck.Seg>();
        foreach (var rail in stair.WholeStairHostedRails)
        {
            // Pairs each path point with the one before it, so three points give two segments and
            // a path under two points gives none; only X and Y are kept.
            for (var i = 1; i < rail.PathMeters.Count; i++)
            {
                var a = rail.PathMeters[i - 1];
                var b = rail.PathMeters[i];
                segments.Add(new StairTravelCheck.Seg(new PointXY(a.X, a.Y), new PointXY(b.X, b.Y)));
            }
        }
        return segments;
    }
}
