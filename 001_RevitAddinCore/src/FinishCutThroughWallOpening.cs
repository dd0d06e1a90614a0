/*
 * Works with rectangles on a wall face, measured by station along the wall and by height. Clip
 * intersects an opening with a finish rectangle. IsStale checks whether an existing cut still
 * lines up with any current host cut. Both methods put stations in ascending order first, because
 * a rectangle may give them in either order.
 */
namespace RevitAddin.Core;

public static class FinishCutThroughWallOpening
{
    public static WallFaceRect? Clip(WallFaceRect opening, WallFaceRect finish, double noise)
    {
        var clipped = new WallFaceRect(
            Math.Max(Math.Min(opening.StartStation, opening.EndStation), Math.Min(finish.StartStation, finish.EndStation)),
            Math.Min(Math.Max(opening.StartStation, opening.EndStation), Math.Max(finish.StartStation, finish.EndStation)),
            Math.Max(opening.Bottom, finish.Bottom),
            Math.Min(opening.Top, finish.Top));
        // For example, an opening spanning stations 0–4 and a finish spanning 3–10 clip to 3–4.
        // Edges that only touch leave zero width, so the result is null.
        return clipped.EndStation - clipped.StartStation > noise && clipped.Top - clipped.Bottom > noise ? clipped : null;
    }

    /// <summary>A cut is stale when it matches no current host cut in station, sill and rail.</summary>
    public static bool IsStale(WallFaceRect ownCut, IEnumerable<WallFaceRect> hostCuts, double noise)
    {
        var own = Normalized(ownCut);
        // With no host cuts, Any is false, so the cut counts as stale.
        return !hostCuts.Select(Normalized).Any(host =>
            Math.Abs(host.StartStation - own.StartStation) <= noise &&
            Math.Abs(host.EndStation - own.EndStation) <= noise &&
            Math.Abs(host.Bottom - own.Bottom) <= noise &&
            Math.Abs(host.Top - own.Top) <= noise);
    }

    private static WallFaceRect Normalized(WallFaceRect rect) => new(
        Math.Min(rect.StartStation, rect.EndStation), Math.Max(rect.StartStation, rect.EndStation),
        Math.Min(rect.Bottom, rect.Top), Math.Max(rect.Bottom, rect.Top));
}
