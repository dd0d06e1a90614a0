namespace RevitAddin.Core;

using System.Text.Json.Serialization;

/// <summary>Where a staircase section view stands, as pure vector math: its center, its
/// horizontal axis and its extents.</summary>
public static class StairSectionPlan
{
    /// <summary>Space kept clear past the flight, around and above it, in metres.</summary>
    public const double MarginMeters = 1.0;

    /// <summary>The least depth any section is framed to, in metres.</summary>
    public const double MinimumDepthMeters = 3.0;

    /// <summary>Frames along the walker's starting gaze over its head path. Null when the path has
    /// fewer than two points or the gaze is not level — a section plane cannot be tilted.</summary>
    public static SectionFrame? CameraFrame(StairWalkPlan.Walk walk)
    {
        // Only the head path is framed, so the gaze is measured from its first points and the
        // margins wrap the head heights, not the feet.
        var head = walk.HeadStairPathMeters;
        ArgumentNullException.ThrowIfNull(head);
        if (head.Count < 2)
            return null;
        var gaze = StairWalkPlan.StartGaze(head).Gaze;
        // Exact comparison: any nonzero vertical component, however small, gives no frame.
        if (gaze.Z != 0)
            return null;
        return FrameAlong(head, gaze);
    }

    /// <summary>The frame over the flight's footprint, along the flight's horizontal axis. Null
    /// when the path has fewer than two points or no axis is found.</summary>
    public static SectionFrame? Frame(IReadOnlyList<PointXYZ> walkPath)
    {
        ArgumentNullException.ThrowIfNull(walkPath);
        if (walkPath.Count < 2)
            return null;
        if (FlightAxis(walkPath) is not { } along)
            return null;
        return FrameAlong(walkPath, along);
    }

    /// <summary>One frame: the path's extent along the section, across it and in height, each
    /// widened by the margin. `along` must be a Z-component-free unit.</summary>
    private static SectionFrame FrameAlong(IReadOnlyList<PointXYZ> walkPath, PointXYZ along)
    {
        // Horizontal across the cut, a quarter turn left of `along`.
        var across = new PointXYZ(-along.Y, along.X, 0.0);
        var lengthLo = double.MaxValue; var lengthHi = double.MinValue;
        var widthLo = double.MaxValue; var widthHi = double.MinValue;
        var heightLo = double.MaxValue; var heightHi = double.MinValue;
        foreach (var p in walkPath)
        {
            var onLength = p.X * along.X + p.Y * along.Y;
            var onWidth = p.X * across.X + p.Y * across.Y;
            var aboveFloor = p.Z - StairWalkPlan.EyeHeightMeters; // the floor the walker stands on
            lengthLo = Math.Min(lengthLo, onLength); lengthHi = Math.Max(lengthHi, onLength);
            widthLo = Math.Min(widthLo, onWidth); widthHi = Math.Max(widthHi, onWidth);
            heightLo = Math.Min(heightLo, aboveFloor); heightHi = Math.Max(heightHi, aboveFloor);
        }
        // Example: head Z from 2.0 to 5.0 gives heights 0.4 to 3.4, so halfHeight is 1.5 + 1.0 =
        // 2.5.
        var halfHeight = (heightHi - heightLo) / 2.0 + MarginMeters;
        var lengthMid = (lengthLo + lengthHi) / 2.0;
        var widthMid = (widthLo + widthHi) / 2.0;
        var center = new PointXYZ(
            lengthMid * along.X + widthMid * across.X,
            lengthMid * along.Y + widthMid * across.Y,
            (heightLo + heightHi) / 2.0);
        // Depth spans the width plus a margin on each side, floored. Example: a 0.4 m wide path
        // gives 2.4, raised to 3.0.
        return new SectionFrame(center, along, (lengthHi - lengthLo) / 2.0 + MarginMeters, halfHeight, Math.Max(widthHi - widthLo + 2.0 * MarginMeters, MinimumDepthMeters));
    }

    /// <summary>The flight's axis: the segments' plan directions combined in doubled-angle form,
    /// each weighted by its rise (or by its plan length when no segment rises), so opposite
    /// directions along one line reinforce. `Sqrt((1±cos)/2)` recovers the axis, and its sign
    /// follows the segment that rises most. Null when no segment has plan extent.</summary>
    private static PointXYZ? FlightAxis(IReadOnlyList<PointXYZ> path)
    {
        // Once any segment rises, flat segments such as landings weigh nothing in the axis.
        var sloped = false;
        for (var i = 1; i < path.Count; i++)
        {
            sloped |= PlanLength(path[i - 1], path[i]) > 1e-6 && Math.Abs(path[i].Z - path[i - 1].Z) > 1e-9;
        }
        double sx = 0, sy = 0;
        (double DirX, double DirY, double Plan, double Rise) best = (0.0, 0.0, 0.0, 0.0);
        for (var i = 1; i < path.Count; i++)
        {
            var planLen = PlanLength(path[i - 1], path[i]);
            if (planLen <= 1e-6)
                continue;
            var dx = path[i].X - path[i - 1].X;
            var dy = path[i].Y - path[i - 1].Y;
            var rise = sloped ? Math.Abs(path[i].Z - path[i - 1].Z) : planLen;
            // Dividing by the squared plan length turns each term into a unit doubled-angle vector
            // scaled by the weight.
            var axialSigned = rise / (planLen * planLen);
            sx += (dx * dx - dy * dy) * axialSigned;
            sy += 2.0 * dx * dy * axialSigned;
            // Ties keep the earlier segment.
            if (rise > best.Rise + 1e-12)
                best = (dx, dy, planLen, rise);
        }
        if (best.Rise <= 1e-12)
            return null;
        var mag = Math.Sqrt(sx * sx + sy * sy);
        // Perpendicular flights of equal rise cancel, so the steepest segment's own direction is
        // used.
        if (mag <= 1e-9 * best.Rise)
            return new PointXYZ(best.DirX / best.Plan, best.DirY / best.Plan, 0.0);
        // Half-angle recovery gives cos θ ≥ 0; the sign of sin 2θ then fixes the sign of sin θ.
        var posX = Math.Sqrt(Math.Max(0.0, (1.0 + sx / mag) / 2.0));
        var wy = Math.Sqrt(Math.Max(0.0, (1.0 - sx / mag) / 2.0)) * (sy < 0 ? -1.0 : 1.0);
        // Example: a switchback rising along +X then -X adds to sx = 2, sy = 0, giving (1, 0),
        // turned to run the way the steepest segment goes.
        var flip = posX * best.DirX + wy * best.DirY < 0 ? -1.0 : 1.0;
        return new PointXYZ(flip * posX, flip * wy, 0.0);
    }

    /// <summary>Plan (XY) length of the segment from `a` to `b` — the horizontal run.</summary>
    private static double PlanLength(PointXYZ a, PointXYZ b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>A framed lens; every coordinate in metres.</summary>
    public readonly record struct SectionFrame(
        [property: JsonPropertyName("center")] PointXYZ Center,
        [property: JsonPropertyName("along")] PointXYZ Along,
        [property: JsonPropertyName("halfLength")] double HalfLength,
        [property: JsonPropertyName("halfHeight")] double HalfHeight,
        [property: JsonPropertyName("depth")] double Depth);
}
