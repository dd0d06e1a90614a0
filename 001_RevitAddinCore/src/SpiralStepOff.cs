namespace RevitAddin.Core;

public static class SpiralStepOff
{
    private const double AngleToleranceRadians = 1e-6;

    /// The CURVE-side angular end of a real (non-landing) spiral flight's OUTER guard.
    /// Exactly the curve-end angle `SpiralPartition` materializes its outer sections at.
    /// Undefined for any flight that
    /// never has a guard at all (straight, degenerate run, or no landing span).
    public static double? OuterGuardEndAngle(StairFlightData flight)
    {
        // There is no guard without a curved flight, a positive landing span and a nonzero sweep.
        if (flight.IsStraight || flight.LandingAngleRadians <= 0 || flight.SweepAngleRadians == 0)
            return null;
        // Half a landing short of the curve end along the sweep. With start 0, sweep π and landing
        // 0.4 this gives π − 0.2; with sweep −π it gives −π + 0.2.
        return flight.StartAngleRadians + flight.SweepAngleRadians
            - Math.Sign(flight.SweepAngleRadians) * flight.LandingAngleRadians / 2;
    }

    /// True only for a point genuinely PAST the OUTERMOST guard's angular end in
    /// the flight's OWN sweep direction: the
    /// guard is always the EXTRUDED flight's OUTER portion, so its angular endpoint
    /// identifies it without any inner/outer radius classification of the point itself.
    /// Works identically for both sweep directions the flight's `Math.Sign(SweepAngleRadians)`
    /// already handles everywhere else.
    public static bool PastGuardEnd(StairFlightData flight, PointXY point)
    {
        var guardEnd = OuterGuardEndAngle(flight);
        if (guardEnd is not { } end)
            return false;
        // Multiplying by the sweep sign makes positive mean further along the flight's own
        // direction.
        var dAngle = Math.Sign(flight.SweepAngleRadians)
            * (Math.Atan2(
                    point.Y - flight.CenterYMeters,
                    point.X - flight.CenterXMeters) - end);
        // Folds into [0, 2π). A point 0.1 rad before the end becomes about 6.18 rad, so it counts
        // as past only if the landing span exceeds that.
        var normalized = dAngle - 2 * Math.PI * Math.Floor(dAngle / (2 * Math.PI));
        return normalized > AngleToleranceRadians
            && normalized < flight.LandingAngleRadians + AngleToleranceRadians;
    }

    /// True only for a point on the flight's OUTER half (radius past
    /// `InnerRadiusMeters + WidthMeters / 2`, the flight's own bisector radius -- see
    /// `SpiralBoundaries.Ranges`). Used to EXCLUDE an outer section's own edges
    /// from the straight-endpoint landing test.
    public static bool OnOuterHalf(StairFlightData flight, PointXY point)
    {
        var radius = Math.Sqrt(
            Math.Pow(point.X - flight.CenterXMeters, 2)
            + Math.Pow(point.Y - flight.CenterYMeters, 2));
        // Strict comparison: a point exactly on the bisector radius counts as inner.
        return radius > flight.InnerRadiusMeters + flight.WidthMeters / 2;
    }
}
