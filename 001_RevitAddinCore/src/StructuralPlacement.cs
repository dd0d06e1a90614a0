namespace RevitAddin.Core;

/// <summary>
/// Converts semantic structural coordinates in metres into the feet Revit
/// works in.
/// </summary>
public static class StructuralPlacement {
    /// <summary>
    /// Converts all three axes. Use PointAtLevel when Z is already a level elevation in feet, so it
    /// is not converted twice.
    /// </summary>
    public static PointXYZ Point(
        double xMeters, double yMeters, double zMeters) =>
        new(RevitLengthUnits.ToFeet(xMeters),
            RevitLengthUnits.ToFeet(yMeters),
            RevitLengthUnits.ToFeet(zMeters));

    /// <summary>A point on a level: X and Y convert from metres, Z is the
    /// level's elevation in feet, taken unchanged.
    /// </summary>
    public static PointXYZ PointAtLevel(
        double xMeters, double yMeters, double levelElevationFeet) =>
        new(RevitLengthUnits.ToFeet(xMeters),
            RevitLengthUnits.ToFeet(yMeters),
            levelElevationFeet);
}
