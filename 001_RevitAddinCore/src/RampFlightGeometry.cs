namespace RevitAddin.Core;

/// <summary>
/// A ramp flight's rectangular floor footprint: four corners in internal feet,
/// all at the flight's base elevation.
/// </summary>
public readonly record struct RampFlightFootprint(
    PointXYZ Origin,
    PointXYZ FarBase,
    PointXYZ FarWidth,
    PointXYZ NearWidth)
{
    /// <summary>
    /// Builds the flight's floor as <see cref="CreateFloorCommand"/>'s
    /// outer boundary. The footprint's corners are translated to plan points
    /// in meters, and the floor's trough sits at the flight's base elevation
    /// relative to the host level.
    /// </summary>
    public CreateFloorCommand AsFloor(
        string sourceName,
        double hostLevelElevationMeters,
        double thicknessMeters,
        LevelRef levelName) => new(
        sourceName,
        [
            PlanPoint(Origin),
            PlanPoint(FarBase),
            PlanPoint(FarWidth),
            PlanPoint(NearWidth),
        ],
        hostLevelElevationMeters,
        thicknessMeters,
        structuralRole: "",
        layers: null,
        levelName: levelName,
        baseOffsetMeters:
            RevitLengthUnits.ToMeters(Origin.Z) - hostLevelElevationMeters);

    /// <summary>
    /// Z is dropped here; the floor carries elevation only through its trough offset.
    /// </summary>
    private static PointXY PlanPoint(PointXYZ point) =>
        new(RevitLengthUnits.ToMeters(point.X), RevitLengthUnits.ToMeters(point.Y));
}

/// <summary>
/// Explicit-footprint flight geometry.
/// </summary>
public static class RampFlightGeometry
{
    /// <summary>
    /// Walks the flight from its origin: the run direction is normalized, and
    /// the four corners are built by adding the run vector and the width
    /// vector (the run direction turned clockwise) to the origin.
    /// <paramref name="originZMeters"/> is how high this flight's own start
    /// sits above the base level; zero for a flight that starts at the base.
    /// </summary>
    public static RampFlightFootprint Footprint(
        double directionX,
        double directionY,
        double originXMeters,
        double originYMeters,
        double baseLevelElevationMeters,
        double runLengthMeters,
        double widthMeters,
        double originZMeters = 0)
    {
        // Normalizing makes the run and width lengths independent of the direction's magnitude;
        // direction (3, 4) has length 5 and unit (0.6, 0.8).
        var length = Math.Sqrt((directionX * directionX) + (directionY * directionY));
        // A zero direction degenerates the run and width vectors to zero
        // length rather than throwing.
        var unitX = length > 0 ? directionX / length : 0;
        var unitY = length > 0 ? directionY / length : 0;
        // This is the run turned clockwise, so run (0.6, 0.8) gives width (0.8, -0.6), and a run
        // along +X puts the width toward -Y.
        var widthUnitX = unitY;
        var widthUnitY = -unitX;

        var runFeet = RevitLengthUnits.ToFeet(runLengthMeters);
        var widthFeet = RevitLengthUnits.ToFeet(widthMeters);
        // The origin height is added before converting, so all four corners share one elevation:
        // base level plus this flight's own start.
        var baseLevelFeet = RevitLengthUnits.ToFeet(baseLevelElevationMeters + originZMeters);
        var originXFeet = RevitLengthUnits.ToFeet(originXMeters);
        var originYFeet = RevitLengthUnits.ToFeet(originYMeters);

        var origin = new PointXYZ(originXFeet, originYFeet, baseLevelFeet);
        // The corner order origin, far base, far width, near width traces the perimeter without
        // crossing, which the floor boundary relies on.
        var farBase = new PointXYZ(
            originXFeet + (unitX * runFeet),
            originYFeet + (unitY * runFeet),
            baseLevelFeet);
        var farWidth = new PointXYZ(
            originXFeet + (unitX * runFeet) + (widthUnitX * widthFeet),
            originYFeet + (unitY * runFeet) + (widthUnitY * widthFeet),
            baseLevelFeet);
        var nearWidth = new PointXYZ(
            originXFeet + (widthUnitX * widthFeet),
            originYFeet + (widthUnitY * widthFeet),
            baseLevelFeet);

        return new RampFlightFootprint(origin, farBase, farWidth, nearWidth);
    }
}
