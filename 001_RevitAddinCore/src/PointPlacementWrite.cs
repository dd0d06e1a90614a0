namespace RevitAddin.Core;

/// <summary>
/// What one element still says at its step moment: positions in meters,
/// its angle a signed delta, each moving the full distance.
/// </summary>
public readonly record struct PointPlacementStep(double DxMeters, double DyMeters, double DzMeters, double TurnRadians)
{
    /// <summary>
    /// An exact comparison is enough here because StepFrom has already zeroed components within
    /// tolerance.
    /// </summary>
    public bool Moves => DxMeters != 0 || DyMeters != 0 || DzMeters != 0;

    public bool Turns => TurnRadians != 0;
}

/// <summary>
/// A point-placed element's placement write and the player's way of
/// getting there: the target reads the design over what the document says
/// now, and the step is its component-wise difference, the coordinate
/// moves returning the raw delta and the angle one shortest fold.
/// </summary>
public static class PointPlacementWrite
{
    /// <summary>
    /// The placement the asserter writes: the design's values for the
    /// fields asked for, the height through
    /// <see cref="PointHeightFrame"/>'s frame rule, the document's own
    /// everywhere else.
    /// </summary>
    public static PointPlacementLive Target(PointPlacementLive live, DesignPlacement design, IReadOnlyCollection<ElementField> fields, ReverseFamilyKind category, double levelElevationMeters)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(fields);
        // One Position flag covers both X and Y together.
        var position = fields.Contains(ElementField.Position);
        // Height and rotation keep the live value when the field is not asked for or the design
        // carries none.
        return new PointPlacementLive(
            position ? design.Position.X : live.XMeters,
            position ? design.Position.Y : live.YMeters,
            fields.Contains(ElementField.Height) && design.HeightMeters is { } height ? PointHeightFrame.InFrame(height, category, levelElevationMeters) : live.ZMeters,
            fields.Contains(ElementField.Rotation) && design.RotationRadians is { } rotation ? rotation : live.PlanAngleRadians);
    }

    /// <summary>
    /// The signed difference target - live per component; coordinates
    /// carry the raw delta (trip-step trimming is a shared-player concern,
    /// not a placement one), the angle the shortest fold between the two
    /// readings, dropped when within a micro-radian.
    /// </summary>
    public static PointPlacementStep StepFrom(PointPlacementLive live, PointPlacementLive target)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(target);
        // With either angle unknown there is no turn. The fold takes the short way. For example,
        // target PI and live −PI/2 give 3PI/2, which folds to −PI/2.
        var turn = target.PlanAngleRadians is { } to && live.PlanAngleRadians is { } from ? PlanRotation.Delta(to, from) : 0d;
        return new(
            Beyond(target.XMeters - live.XMeters),
            Beyond(target.YMeters - live.YMeters),
            Beyond(target.ZMeters - live.ZMeters),
            Math.Abs(turn) > 1e-6 ? turn : 0d);
    }

    /// <summary>Whether <paramref name="live"/> already sits where <paramref name="target"/> asks, inside the shared tolerance on every component.</summary>
    public static bool Reached(PointPlacementLive live, PointPlacementLive target)
    {
        // Reached goes through StepFrom, so it uses exactly the same length and angle tolerances.
        var step = StepFrom(live, target);
        return !step.Moves && !step.Turns;
    }

    /// <summary>A raw component as-is when it is a true difference, zero where it reads as the same length as zero.</summary>
    private static double Beyond(double meters) => RevitLengthUnits.SameLengthMeters(meters, 0d) ? 0d : meters;
}
