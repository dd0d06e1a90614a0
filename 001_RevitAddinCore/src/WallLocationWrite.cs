using System;

namespace RevitAddin.Core;

/// <summary>
/// Whether a wall's authored axis is written over the axis Revit holds, or Revit's axis is left as it
/// is. Revit's axis is kept when it matches neither the authored axis nor the one FennoRa wrote last.
/// </summary>
public static class WallLocationWrite
{
    /// <summary>
    /// Not comparable without a live axis, or without a last write when the live axis differs from the
    /// target; the host owns the axis when it matches neither. Otherwise the axis is written, unless the
    /// host keeps its profile and the live axis does not match the target in either order.
    /// </summary>
    public static WallLocationWriteDecision Decide(
        ElementAxis target,
        ElementAxis? live,
        ElementAxis? lastWritten,
        double toleranceFeet,
        bool hostKeepsItsProfile = false)
    {
        // Without a live axis there is nothing to compare.
        if (live is not { } liveAxis)
        {
            return WallLocationWriteDecision.NotComparable;
        }

        // A live axis already on the target is written, subject only to the kept-profile rule.
        if (SameCurveAfterJoins(liveAxis, target, toleranceFeet))
        {
            return WriteUnlessItMovesAKeptProfile();
        }

        // When the live axis is off the target and there is no last write, there is no basis for
        // telling a person's edit from FennoRa's own.
        if (lastWritten is not { } written)
        {
            return WallLocationWriteDecision.NotComparable;
        }

        // A live axis that matches neither the target nor the last write is left to the host.
        if (!SameCurveAfterJoins(liveAxis, written, toleranceFeet))
        {
            return WallLocationWriteDecision.HostOwnsIt;
        }

        return WriteUnlessItMovesAKeptProfile();

        // When the host keeps its profile, the axis is written only if
        // LocationLineRule.EitherOrder matches the live axis to the target.
        WallLocationWriteDecision WriteUnlessItMovesAKeptProfile() =>
            !hostKeepsItsProfile || LocationLineRule.EitherOrder.Matches(liveAxis, target)
                ? WallLocationWriteDecision.Write
                : WallLocationWriteDecision.HostOwnsProfile;
    }

    /// <summary>
    /// Whether both live endpoints lie within tolerance of the run's line. A run of no length accepts
    /// any live endpoints.
    /// </summary>
    public static bool LiesOnRun(PointXYZ liveStart, PointXYZ liveEnd, PointXYZ runStart, PointXYZ runEnd, double toleranceFeet)
    {
        // A run shorter than 1e-9 feet has no direction to measure from, so it accepts any
        // endpoints.
        if (ElementAxis.Distance(runStart, runEnd) <= 1e-9)
        {
            return true;
        }

        // Endpoints are measured off the run's line, not against its endpoints, so an end moved
        // along the line by a join still matches.
        return ElementAxis.OffChordDistance(runStart, runEnd, liveStart) <= toleranceFeet
            && ElementAxis.OffChordDistance(runStart, runEnd, liveEnd) <= toleranceFeet;
    }

    /// <summary>
    /// Whether a live circle has the reference arc's centre and radius within tolerance.
    /// </summary>
    public static bool LiesOnCircle(PointXYZ liveCenterFeet, double liveRadiusFeet, ElementAxis reference, double toleranceFeet)
    {
        // A reference that yields no circle never matches.
        return reference.TryGetCircle(out var center, out var radius)
            && RevitLengthUnits.CoincidentFeet(
                liveCenterFeet.X,
                liveCenterFeet.Y,
                liveCenterFeet.Z,
                center.X,
                center.Y,
                center.Z,
                toleranceFeet)
            && System.Math.Abs(liveRadiusFeet - radius) <= toleranceFeet;
    }

    /// <summary>
    /// Whether a live ellipse is the reference axis's ellipse within tolerance.
    /// </summary>
    public static bool LiesOnEllipse(HostEllipse liveEllipseFeet, ElementAxis reference, double toleranceFeet)
    {
        // A reference without an ellipse never matches a live ellipse.
        if (reference.EllipseFeet is not { } expected)
        {
            return false;
        }

        return ElementAxis.SameEllipse(liveEllipseFeet, expected, toleranceFeet);
    }

    /// <summary>
    /// Curve equality under a join rewrite: the two axes must be of one kind, and a straight live axis
    /// need only lie on the reference's line, since a joined end no longer sits at the authored point.
    /// </summary>
    public static bool SameCurveAfterJoins(ElementAxis live, ElementAxis reference, double toleranceFeet)
    {
        // Axes of different kinds never match, whatever the tolerance.
        if (live.Kind != reference.Kind)
        {
            return false;
        }

        // Every kind other than Straight and Arc is compared as an ellipse, and a live axis with
        // no ellipse fails.
        return reference.Kind switch
        {
            AxisKind.Straight => LiesOnRun(live.StartFeet, live.EndFeet, reference.StartFeet, reference.EndFeet, toleranceFeet),
            AxisKind.Arc => live.TryGetCircle(out var liveCenter, out var liveRadius) && LiesOnCircle(liveCenter, liveRadius, reference, toleranceFeet),
            _ => live.EllipseFeet is { } liveEllipse && LiesOnEllipse(liveEllipse, reference, toleranceFeet),
        };
    }
}
