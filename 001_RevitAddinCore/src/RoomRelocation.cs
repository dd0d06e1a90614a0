using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// The room update judgment: decides, from seed presence and seed movement, whether a room is
/// placed, moved or left alone.
/// </summary>
/// <remarks>
/// Nothing is due without a boundary, without authorization to place, or when the boundary
/// yields no interior seed. A room with no current seed is placed; one whose seed lies within
/// the tolerance of the computed seed stays; any other is moved.
/// </remarks>
public static class RoomRelocation
{
    public static RoomUpdateDecision Decide(
        PointXY? currentSeed,
        IReadOnlyList<PointXY>? boundary,
        double epsilonMeters,
        bool placementAuthorized)
    {
        // These cheap checks come first so the seed search runs only when a placement could
        // follow.
        if (boundary is null || !placementAuthorized)
            return new RoomUpdateDecision(RoomUpdateAction.None, null);
        if (RoomSeedPoint.Interior(boundary) is not { } seed)
            return new RoomUpdateDecision(RoomUpdateAction.None, null);
        // A room with no current seed is placed outright; the tolerance plays no part.
        if (currentSeed is null)
            return new RoomUpdateDecision(RoomUpdateAction.Place, seed);

        var dx = seed.X - currentSeed.Value.X;
        var dy = seed.Y - currentSeed.Value.Y;
        // Squared distances spare a square root. A seed exactly at the tolerance stays put. For
        // example, with a 0.01 m tolerance, an offset of (0.003, 0.004) is 0.005 m away and stays.
        return (dx * dx) + (dy * dy) <= epsilonMeters * epsilonMeters
            ? new RoomUpdateDecision(RoomUpdateAction.None, null)
            : new RoomUpdateDecision(RoomUpdateAction.Move, seed);
    }
}
