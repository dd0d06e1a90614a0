namespace RevitAddin.Core;

/// <summary>
/// Width runs along X and projection along Y from the origin. Origin (2,3), width 1.2 and
/// projection 0.9 give corners (2,3), (3.2,3), (3.2,3.9) and (2,3.9).
/// </summary>
public sealed record CreateWindowWellCommand(
    string SourceName,
    double OriginXMeters,
    double OriginYMeters,
    double LevelElevationMeters,
    double ProjectionMeters,
    double WidthMeters,
    double DepthBelowSillMeters,
    double SillOffsetMeters,
    double FloorTopOffsetMeters,
    double FloorThicknessMeters,
    bool HasGrate,
    LevelRef LevelName = default) : IElementCommand
{
    /// <summary>
    /// Every window well states its type authority; none infers it.
    /// </summary>
    public TypeAuthority Authority => TypeAuthority.Stated;

    public string Kind => "window_well";

    /// <inheritdoc/>
    public PointXY? PrimaryAnchor => new PointXY(OriginXMeters, OriginYMeters);

    /// <inheritdoc/>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with
        {
            OriginXMeters = OriginXMeters + dxMeters,
            OriginYMeters = OriginYMeters + dyMeters,
        };

    /// <summary>
    /// The well's footprint corners on the XY plane, in metres: the origin, then the
    /// corners reached along the width and the projection.
    /// </summary>
    public IReadOnlyList<PointXY> PadCornersMeters() =>
    [
        new PointXY(OriginXMeters, OriginYMeters),
        new PointXY(OriginXMeters + WidthMeters, OriginYMeters),
        new PointXY(OriginXMeters + WidthMeters, OriginYMeters + ProjectionMeters),
        new PointXY(OriginXMeters, OriginYMeters + ProjectionMeters),
    ];
}
