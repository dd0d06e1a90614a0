namespace RevitAddin.Core;


/// <summary>Pure helpers for wall-hosted openings: the world origin is the declared origin (plus a window's sill
/// height) lifted to the host level's elevation.</summary>
public static class WallHostedPlacement
{
    /// <param name="levelElevationFeet">The resolved Revit level's elevation in feet.</param>
    public static PointXYZ OpeningWorldPoint(CreateOpeningCommand command, double levelElevationFeet) => WorldPoint(
        command.OriginXMeters,
        command.OriginYMeters,
        command.OriginZMeters + (command.IsWindow ? command.SillHeightMeters : 0),
        levelElevationFeet);

    /// <summary>The opening's sill height — its world origin/sill lift above its resolved host level's elevation.</summary>
    /// <param name="levelElevationFeet">From the resolved Revit level, exactly as <see cref="OpeningWorldPoint"/> takes it.</param>
    public static double OpeningSillHeightMeters(CreateOpeningCommand command, double levelElevationFeet) =>
        RevitLengthUnits.ToMeters(
            OpeningWorldPoint(command, levelElevationFeet).Z - levelElevationFeet);

    /// <summary>True when the resolved level's elevation differs from the requested storey elevation by more than
    /// the tolerance (1 mm by default).</summary>
    public static bool HasStoryDrift(double resolvedLevelElevationFeet, double requestedLevelElevationMeters, double toleranceMeters = 0.001) =>
        Math.Abs(resolvedLevelElevationFeet - RevitLengthUnits.ToFeet(requestedLevelElevationMeters)) >
        RevitLengthUnits.ToFeet(toleranceMeters);

    /// <summary>Declared package-meter origin → model-local feet world point on a level whose elevation is already
    /// feet.</summary>
    public static PointXYZ WorldPoint(
        double originXMeters,
        double originYMeters,
        double originZMeters,
        double levelElevationFeet) => new(
        RevitLengthUnits.ToFeet(originXMeters),
        RevitLengthUnits.ToFeet(originYMeters),
        levelElevationFeet + RevitLengthUnits.ToFeet(originZMeters));
}
