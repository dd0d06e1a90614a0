// Stand-in for Revit's API (Autodesk.Revit.DB): whether a wall may join at its ends.
namespace Autodesk.Revit.DB;

public static partial class WallUtils
{
    public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => !wall.Get<bool>("JoinDisallowed" + CheckEnd(end));
    public static void DisallowWallJoinAtEnd(Wall wall, int end) => wall.Set("JoinDisallowed" + CheckEnd(end), true);
    public static void AllowWallJoinAtEnd(Wall wall, int end) => wall.Set("JoinDisallowed" + CheckEnd(end), false);

    private static int CheckEnd(int end)
        => end is 0 or 1 ? end : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(end), "A wall end is 0 or 1.");
}
