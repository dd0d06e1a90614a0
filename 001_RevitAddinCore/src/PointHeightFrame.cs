namespace RevitAddin.Core;

/// <summary>
/// The signed height of a point-placed family's placement point: a
/// category whose frame keeps the point verbatim already reads it
/// level-relative, and every other category has the level's elevation
/// taken off.
/// </summary>
public static class PointHeightFrame
{
    /// <summary>
    /// The meters above the level for a family whose placement point is at
    /// <paramref name="zMeters"/>: the level elevation subtracted once
    /// where the category is not level-relative.
    /// </summary>
    public static double AboveLevel(double zMeters, ReverseFamilyKind category, double levelElevationMeters)
        => LevelRelative(category) ? zMeters : zMeters - levelElevationMeters;

    /// <summary>
    /// <see cref="AboveLevel"/>'s inverse: where the placement point sits
    /// when the same height is read off a level of
    /// <paramref name="levelElevationMeters"/>.
    /// </summary>
    public static double InFrame(double heightMeters, ReverseFamilyKind category, double levelElevationMeters)
        => LevelRelative(category) ? heightMeters : levelElevationMeters + heightMeters;

    /// <summary>
    /// The frame is read from the non-exported plan. For example, a non-relative category at z 5.2
    /// on a level at 3.0 gives 2.2, and InFrame(2.2) on that level gives back 5.2.
    /// </summary>
    private static bool LevelRelative(ReverseFamilyKind category)
        => FamilyReversePlacement.Plan(category, isCovering: false).ZFrame is ReverseZFrame.PointVerbatim;
}
