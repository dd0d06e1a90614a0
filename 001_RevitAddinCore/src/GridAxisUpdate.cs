using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Decides whether a live grid may be edited to a target axis and produces that
/// edit.
/// </summary>
public static class GridAxisUpdate
{
    // Short rounding-residue angles are treated as the same direction; anything
    // beyond this is deliberate and rotated exactly.
    private const double ParallelToleranceRadians = 1e-12;

    /// <summary>
    /// Whether a live value must be reconciled with what was last asked for:
    /// only when the host's read-back posts values, and then whenever a missing
    /// target, an unknown field or any posted value differs from the latest
    /// target.
    /// </summary>
    public static bool NeedsReverseReconcile(CreateGridCommand latest, LastWriteEvidence evidence)
    {
        // Without posted read-back values there is nothing live to compare against, so a reconcile
        // is never needed.
        if (!evidence.ReverseReadPosts) return false;
        // With no latest target, any posted value disagrees with it.
        if (latest is null) return true;
        foreach (var changed in evidence.ChangedFields)
        {
            // Only "line", "bottom_elevation" and "top_elevation" have a requested value. Any
            // other field maps to null and counts as a difference.
            object? requested = changed.Field switch
            {
                "line" => new GridAxisReadback(
                    latest.Tag.Value,
                    latest.StartXMeters,
                    latest.StartYMeters,
                    latest.EndXMeters,
                    latest.EndYMeters,
                    double.NaN,
                    double.NaN).ToLineFieldValue(),
                "bottom_elevation" => latest.BottomElevationMeters,
                "top_elevation" => latest.TopElevationMeters,
                _ => null,
            };
            // A value that cannot be put in canonical form on either side counts as a difference.
            // Doubt therefore leads to a reconcile, never to silence.
            if (requested is null
                || !ReverseReadValue.TryCanonical(requested, out var wanted)
                || !ReverseReadValue.TryCanonical(changed.Value, out var posted)
                || !ReverseReadValue.Equivalent(changed.Field, wanted, posted))
            {
                return true;
            }
        }
        // Also reached with no changed fields: nothing posted disagrees.
        return false;
    }

    /// <summary>
    /// Whether a slot's target was provably accepted, so the element will make
    /// no corrective write: the host says so outright, or it keeps what is
    /// written and everything still read agrees with the latest target.
    /// </summary>
    public static bool HasWriteEvidence(CreateGridCommand latest, LastWriteEvidence evidence)
    {
        // A field no longer read could hide a disagreement, so even one such field voids the
        // evidence. A null list also fails the pattern.
        return evidence is not null
            && evidence.FieldsNoLongerRead is { Count: 0 }
            && (evidence.Verdict == LastWriteVerdict.RevitShowsLastWrite
                || (evidence.ReverseReadPosts && !NeedsReverseReconcile(latest, evidence)));
    }

    /// <summary>The target in model feet.</summary>
    public static ElementAxis AxisOf(CreateGridCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return new ElementAxis(
            new PointXYZ(
                RevitLengthUnits.ToFeet(command.StartXMeters),
                RevitLengthUnits.ToFeet(command.StartYMeters),
                0),
            new PointXYZ(
                RevitLengthUnits.ToFeet(command.EndXMeters),
                RevitLengthUnits.ToFeet(command.EndYMeters),
                0), null);
    }

    /// <summary>Whether a live grid may be edited to <paramref name="target"/>, and how.</summary>
    /// <remarks>
    /// Comparison is in plan. NotComparable means the host could not be read
    /// and must not be guessed through.
    /// </remarks>
    public static GridAxisUpdateDecision Decide(
        ElementAxis target,
        ElementAxis? live,
        ElementAxis? lastWritten,
        WriteIntent intent,
        double toleranceFeet,
        bool pinned = false)
    {
        // Only straight-line datums can be compared; a null axis or any other kind is not judged.
        if (live is not { Kind: AxisKind.Straight })
        {
            return GridAxisUpdateDecision.NotComparable;
        }

        // Live Z is dropped so the comparison is in plan. A target from AxisOf already has Z = 0.
        var plan = InPlan(live.Value);

        // Either endpoint order counts as the same grid, so a reversed drawing is not an edit.
        if (SameSegment(target, plan, toleranceFeet))
        {
            return GridAxisUpdateDecision.Unchanged;
        }

        // A pinned grid that this edit would move is left to the host.
        if (pinned && Plan(plan, target).MovesTheLine)
        {
            return GridAxisUpdateDecision.HostOwnsIt;
        }

        // A person's edit is written even over a change the host made.
        if (intent == WriteIntent.HumanOriginated)
        {
            return GridAxisUpdateDecision.Write;
        }

        // An automated edit needs the last written axis to tell whether the host moved the grid
        // since; without it the answer is unknown.
        if (lastWritten is not { } prior)
        {
            return GridAxisUpdateDecision.NotComparable;
        }

        // If the live grid no longer matches what was last written, it changed in the host, so the
        // host keeps it.
        return !SameSegment(InPlan(prior), plan, toleranceFeet)
            ? GridAxisUpdateDecision.HostOwnsIt
            : GridAxisUpdateDecision.Write;
    }

    private static ElementAxis InPlan(ElementAxis axis)
    {
        return axis with
        {
            StartFeet = axis.StartFeet with { Z = 0 },
            EndFeet = axis.EndFeet with { Z = 0 },
        };
    }

    private static bool SameSegment(ElementAxis a, ElementAxis b, double toleranceFeet)
    {
        if (a.Matches(b, toleranceFeet))
        {
            return true;
        }

        // The same segment drawn end to start.
        var reversed = b with { StartFeet = b.EndFeet, EndFeet = b.StartFeet };
        return a.Matches(reversed, toleranceFeet);
    }

    /// <summary>
    /// The target's endpoints in the order the view draws the line: reversed
    /// when the view's direction opposes the model's. Lines pointing the same
    /// way come back unchanged.
    /// </summary>
    public static (PointXYZ Start, PointXYZ End) InViewOrder(
        ElementAxis target,
        PointXYZ modelStart,
        PointXYZ modelEnd,
        PointXYZ viewStart,
        PointXYZ viewEnd)
    {
        // The sign of the dot product of the two directions decides the order. Perpendicular
        // directions (dot 0) count as the same way. Example: model (1,0), view (-1,0) gives dot
        // -1, so the order is reversed.
        var sameWay = !(
            (modelEnd.X - modelStart.X) * (viewEnd.X - viewStart.X)
            + (modelEnd.Y - modelStart.Y) * (viewEnd.Y - viewStart.Y)
            < 0);
        return sameWay ? (target.StartFeet, target.EndFeet) : (target.EndFeet, target.StartFeet);
    }

    /// <summary>
    /// The plan of turning <paramref name="live"/> into <paramref name="target"/>
    /// without redrawing it: a rotation about the live line's start point,
    /// folded to within half a turn, and the offset that carries that start
    /// onto the target's line, perpendicular to the target's direction.
    /// Parallel-enough lines come back with zero rotation.
    /// </summary>
    public static GridAxisEditPlan Plan(ElementAxis live, ElementAxis target)
    {
        var liveAngle = Math.Atan2(
            live.EndFeet.Y - live.StartFeet.Y,
            live.EndFeet.X - live.StartFeet.X);
        var targetAngle = Math.Atan2(
            target.EndFeet.Y - target.StartFeet.Y,
            target.EndFeet.X - target.StartFeet.X);
        // Remainder by π folds into [-π/2, π/2], because a grid line has no direction. Example:
        // live 0°, target 170° gives -10°, not a near half-turn.
        var rotation = Math.IEEERemainder(targetAngle - liveAngle, Math.PI);
        if (Math.Abs(rotation) <= ParallelToleranceRadians)
        {
            rotation = 0;
        }

        // This is the target start relative to the live start, less its part along the target
        // direction, leaving the perpendicular offset. Example: target along +X, dx = 3, dy = 2
        // gives along = 3 and an offset of (0, 2).
        var dx = target.StartFeet.X - live.StartFeet.X;
        var dy = target.StartFeet.Y - live.StartFeet.Y;
        var cos = Math.Cos(targetAngle);
        var sin = Math.Sin(targetAngle);
        var along = dx * cos + dy * sin;
        dx -= along * cos;
        dy -= along * sin;

        // Offsets within 1e-9 ft snap to zero, so rounding residue plans no move.
        return new GridAxisEditPlan(
            rotation,
            live.StartFeet,
            Math.Abs(dx) <= 1e-9 ? 0d : dx,
            Math.Abs(dy) <= 1e-9 ? 0d : dy);
    }
}
