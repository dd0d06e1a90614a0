namespace RevitAddin.Core;

/// <summary>
/// The level a wall cut's top is bound to: its Id, and its elevation in metres.
/// </summary>
public readonly record struct WallCutTopBinding(long LevelId, double LevelElevationMeters);

/// <summary>
/// How tall a void cuts into a wall: its own height when it stands on its own, or an offset
/// above the level its top is bound to.
/// </summary>
public abstract record WallCutTop
{
    /// <summary>
    /// The private constructor limits the derived types to the two nested records, so matching on
    /// Unconnected and BoundTo covers every case.
    /// </summary>
    private WallCutTop()
    {
    }

    /// <summary>
    /// A void that stands on its own.
    /// </summary>
    public sealed record Unconnected(double HeightMeters) : WallCutTop;

    /// <summary>
    /// A void whose top is bound to a level, at an offset above that level's elevation, so it
    /// rises with what the level becomes.
    /// </summary>
    public sealed record BoundTo(long LevelId, double TopOffsetMeters) : WallCutTop;

    /// <summary>
    /// The cut's own height when no binding is given; otherwise the level bound to, with the
    /// opening's top measured from that level's elevation.
    /// </summary>
    public static WallCutTop For(CreateSlabOpeningCommand cut, WallCutTopBinding? replacedBinding)
    {
        ArgumentNullException.ThrowIfNull(cut);
        if (replacedBinding is not { } binding)
        {
            // With no binding, the command's origin and level elevation play no part in the
            // result.
            return new Unconnected(cut.HeightMeters);
        }

        // Worked example: level 3.0 m, origin 0.9 m and height 2.1 m give an absolute top of 6.0
        // m. Bound to a level at 7.0 m, the offset is -1.0 m, so offsets can be negative.
        var openingTop = cut.LevelElevationMeters + cut.OriginZMeters + cut.HeightMeters;
        return new BoundTo(binding.LevelId, openingTop - binding.LevelElevationMeters);
    }
}
