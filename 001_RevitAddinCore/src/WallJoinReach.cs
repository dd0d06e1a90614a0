namespace RevitAddin.Core;

/// <summary>
/// One wall's footprint, reduced to what a join is measured from: the curve's endpoints, its vertical
/// span, and its thickness, all in metres.
///
/// The span starts at the base elevation plus the base offset and rises by the wall's height; a
/// curtain wall's thickness is its mullion depth.
/// </summary>
public sealed record WallJoinReach(
    double StartXMeters,
    double StartYMeters,
    double EndXMeters,
    double EndYMeters,
    double BottomMeters,
    double TopMeters,
    double ThicknessMeters)
{
    /// <summary>
    /// Example: base elevation 3, base offset 0.5 and height 2.8 give bottom 3.5 and top 6.3. Any
    /// other command kind gives null.
    /// </summary>
    public static WallJoinReach? Of(IElementCommand command) => command switch
    {
        CreateWallCommand wall => new WallJoinReach(
            wall.StartXMeters, wall.StartYMeters, wall.EndXMeters, wall.EndYMeters,
            BottomMeters: wall.BaseElevationMeters + wall.BaseOffsetMeters,
            TopMeters: wall.BaseElevationMeters + wall.BaseOffsetMeters + wall.HeightMeters,
            ThicknessMeters: wall.ThicknessMeters),
        CreateCurtainWallCommand wall => new WallJoinReach(
            wall.StartXMeters, wall.StartYMeters, wall.EndXMeters, wall.EndYMeters,
            BottomMeters: wall.BaseElevationMeters + wall.BaseOffsetMeters,
            TopMeters: wall.BaseElevationMeters + wall.BaseOffsetMeters + wall.HeightMeters,
            ThicknessMeters: wall.MullionDepthMeters),
        _ => null,
    };
}
