namespace RevitAddin.Core;

/// <summary>
/// One straight ramp flight: its origin and run direction in plan, its width, run length and slab
/// thickness, the elevations of the levels it runs between, and the level it is based on.
/// </summary>
public readonly record struct RampFlightData(
    double OriginXMeters,
    double OriginYMeters,
    double OriginZMeters,
    double DirectionX,
    double DirectionY,
    double WidthMeters,
    double RunLengthMeters,
    double ThicknessMeters,
    double BaseLevelElevationMeters,
    double TopLevelElevationMeters,
    LevelRef BaseLevelName = default)
{
    /// <summary>Moves the flight in plan only; elevations, direction and sizes stay as they are.</summary>
    public RampFlightData ShiftedBy(double dxMeters, double dyMeters) =>
        this with { OriginXMeters = OriginXMeters + dxMeters, OriginYMeters = OriginYMeters + dyMeters };
}
