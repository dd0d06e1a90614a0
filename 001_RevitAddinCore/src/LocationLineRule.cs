namespace RevitAddin.Core;

/// <summary>
///     How a host's live location line is compared with the reference line.
/// </summary>
public readonly record struct LocationLineRule(bool SlidesWithJoins, bool EitherEndOrder)
{
    /// <summary>One millimetre in feet: an end within it of the reference still matches.</summary>
    private const double Tolerance = 0.003280839895013123;

    public static LocationLineRule Joined { get; } = new(SlidesWithJoins: true, EitherEndOrder: false);
    public static LocationLineRule RoomSeparator { get; } = new(SlidesWithJoins: true, EitherEndOrder: true);
    public static LocationLineRule EitherOrder { get; } = new(SlidesWithJoins: false, EitherEndOrder: true);
    public static LocationLineRule Exact { get; } = new(SlidesWithJoins: false, EitherEndOrder: false);

    /// <param name="live">The line the host reads back as.</param>
    public bool Matches(ElementAxis? live, ElementAxis? reference)
    {
        // A missing reference never matches, even when the live line is missing too.
        if (reference is not { } intended) return false;
        // The stored end order is tried first. The reversed line is tried only under
        // EitherEndOrder.
        if (intended.Matches(live, Tolerance)) return true;
        return EitherEndOrder &&
               Reversed(intended) is { } turned &&
               turned.Matches(live, Tolerance);
    }

    /// <summary>
    ///     The comparison for a live line among joins, whose ends may have slid
    ///     (<see cref="WallLocationWrite.SameCurveAfterJoins"/>).
    /// </summary>
    public bool MatchesAfterJoins(ElementAxis? live, ElementAxis reference)
    {
        // Rules whose ends don't slide use the plain end-to-end comparison.
        if (!SlidesWithJoins)
            return Matches(live, reference);

        // A missing live line never matches a sliding rule.
        if (live is not { } read) return false;

        return WallLocationWrite.SameCurveAfterJoins(read, reference, Tolerance);
    }

    /// <summary>
    ///     The plan projection of a straight or arc span, or of an ellipse that already lies
    ///     in plan; null for anything else.
    /// </summary>
    public static ElementAxis? InPlan(ElementAxis? axis)
    {
        if (axis is not { } line) return null;

        switch (line.Kind)
        {
            case AxisKind.Straight:
            {
                return new ElementAxis(Flat(line.StartFeet), Flat(line.EndFeet), null);
            }
            case AxisKind.Arc:
            {
                var arc = line;
                // The arc is rebuilt through its flattened start, end and inner point. An arc is
                // taken to always carry that point.
                return ElementAxis.ThroughPoint(Flat(arc.StartFeet), Flat(arc.EndFeet), Flat(arc.PointOnArcFeet!.Value));
            }
        }

        // An ellipse is kept only when both its axes lie in plan (|Z| < 1e-12). Otherwise
        // flattening would change its shape, so null is returned.
        if (line.EllipseFeet is { } ellipse && line is { } flat &&
            Math.Abs(ellipse.XDirection.Z) < 1e-12 && Math.Abs(ellipse.YDirection.Z) < 1e-12)
        {
            return new ElementAxis(
                Flat(flat.StartFeet),
                Flat(flat.EndFeet),
                ellipse with { CenterFeet = Flat(ellipse.CenterFeet) });
        }

        return null;
    }

    /// <summary>A straight plan line from coordinates in metres, or null when no segment can be built.</summary>
    public static ElementAxis? PlanLine(
        double startXMeters,
        double startYMeters,
        double endXMeters,
        double endYMeters)
    {
        var segment = RoomSeparatorGeometry.BuildSegment(startXMeters, startYMeters,
            endXMeters, endYMeters, levelElevationFeet: 0);
        return segment is { } validated
            ? new ElementAxis(validated.StartFeet, validated.EndFeet, null)
            : null;
    }

    private static ElementAxis? Reversed(ElementAxis line) => line.Kind switch
    {
        AxisKind.Straight => new ElementAxis(line.EndFeet, line.StartFeet, null),
        AxisKind.Arc => ElementAxis.ThroughPoint(line.EndFeet, line.StartFeet, line.PointOnArcFeet!.Value),
        _ => null,
    };

    /// <summary>
    /// Drops height only. X and Y are kept as they are.
    /// </summary>
    private static PointXYZ Flat(PointXYZ point) => point with { Z = 0 };
}
