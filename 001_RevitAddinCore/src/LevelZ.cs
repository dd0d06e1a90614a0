
namespace RevitAddin.Core;

/// An absolute world Z in metres — DXF/DSL coordinates are world coordinates.
public readonly record struct WorldZ(double Meters);

/// A Z relative to a level's elevation, in metres.
public readonly record struct LevelRelativeZ(double Meters);

/// Conversions between world Z and a Z relative to a level's elevation.
public static class LevelZ
{
    public static LevelRelativeZ ToLevelRelative(WorldZ world, double levelElevationMeters)
    {
        // Example: world 7.5 m on a level at 3.0 m gives 4.5 m relative.
        return new LevelRelativeZ(world.Meters - levelElevationMeters);
    }

    public static WorldZ ToWorld(LevelRelativeZ relative, double levelElevationMeters)
    {
        // This is the inverse of ToLevelRelative, so 4.5 m on a 3.0 m level gives 7.5 m.
        return new WorldZ(levelElevationMeters + relative.Meters);
    }
}
