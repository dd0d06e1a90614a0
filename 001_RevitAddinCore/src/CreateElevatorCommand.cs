namespace RevitAddin.Core;

/// <summary>
/// Builds an elevator at an origin in meters, spanning from a base elevation
/// to a top elevation, with the given cab width and depth. Translation moves
/// the origin in plan.
/// </summary>
public sealed record CreateElevatorCommand(
    string SourceName,
    RevitName FamilyTypeName,
    double OriginXMeters,
    double OriginYMeters,
    double OriginZMeters,
    double BaseElevationMeters,
    double TopElevationMeters,
    double CabWidthMeters,
    double CabDepthMeters,
    LevelRef BaseLevelName = default,
    RevitName Family = default,
    RevitName TypeName = default,
    string DslTypeName = "",
    string DslCategory = "",
    TypeAuthority Authority = TypeAuthority.Stated
) : IElementCommand
{
    public string Kind => "elevator";

    /// <summary>
    /// Elevators always report their origin as the anchor.
    /// </summary>
    public PointXY? PrimaryAnchor => new PointXY(OriginXMeters, OriginYMeters);

    /// <summary>
    /// Only the plan origin moves. OriginZ and the base and top elevations stay, so (5, 5) moved by
    /// (2, 0) becomes (7, 5).
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with { OriginXMeters = OriginXMeters + dxMeters, OriginYMeters = OriginYMeters + dyMeters };
}
