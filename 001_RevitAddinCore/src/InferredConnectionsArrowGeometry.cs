using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// Pure geometry for the inferred-connections overlay's 3-D arrows: the
/// quadratic-Bezier drape of each arc, the ribbon's side vector and the
/// arrowhead's vertices. It has no SDK or document dependency.
/// </summary>
public static class InferredConnectionsArrowGeometry
{
    /// <summary>
    /// Sample the drape B(t) = (1-t)² P0 + 2t(1-t) P1 + t² P2. P0 is the
    /// source anchor and P2 the target anchor. P1 is the midpoint raised
    /// along world +Z by twice <paramref name="lift"/>, so the arc's apex
    /// sits <paramref name="lift"/> above the midpoint. The result holds
    /// <paramref name="segments"/> + 1 points from start to end.
    /// </summary>
    public static IReadOnlyList<Vec3> SampleArc(Vec3 start, Vec3 end, double lift, int segments)
    {
        // At least one segment keeps the division below defined and yields both endpoints.
        ArgumentOutOfRangeException.ThrowIfLessThan(segments, 1);
        var midpoint = start.Plus(end).Scaled(0.5);
        // At t = 0.5 the weights are 0.25, 0.5 and 0.25, so the apex is the midpoint plus half the
        // control's raise. For example, lift 1 raises the control by 2 and the apex by 1.
        var control = new Vec3(midpoint.X, midpoint.Y, midpoint.Z + (2 * lift));

        var points = new Vec3[segments + 1];
        for (var index = 0; index <= segments; index++)
        {
            // t = 0 and t = 1 give weights (1, 0, 0) and (0, 0, 1), so the first and last points
            // equal start and end.
            var t = (double)index / segments;
            var inverse = 1 - t;
            var first = inverse * inverse;
            var second = 2 * t * inverse;
            var third = t * t;
            points[index] = start.Scaled(first).Plus(control.Scaled(second)).Plus(end.Scaled(third));
        }
        return points;
    }

    /// <summary>
    /// The ribbon's half-width vector: the cross product of the segment
    /// direction and the world-space view direction, normalised and scaled
    /// to <paramref name="halfWidth"/>. When the segment is parallel to the
    /// view direction the side vanishes, and a world reference is used
    /// instead.
    /// </summary>
    public static Vec3 RibbonHalfWidthVector(Vec3 segmentDirection, Vec3 viewDirection, double halfWidth)
    {
        var side = segmentDirection.Cross(viewDirection);
        // A near-zero cross product means the segment runs along the view direction, and
        // normalising it would give no usable side.
        if (side.Length < 1e-9)
        {
            // For a near-vertical segment use world X as the reference,
            // otherwise world Z.
            var reference = Math.Abs(segmentDirection.Z) < 0.9
                ? new Vec3(0, 0, 1)
                : new Vec3(1, 0, 0);
            side = segmentDirection.Cross(reference);
        }
        // The result has length halfWidth whatever the input magnitudes.
        return side.Normalized().Scaled(halfWidth);
    }

    /// <summary>
    /// The arrowhead's cone vertices: the apex, the base centre
    /// <paramref name="length"/> back along the axis, and
    /// <paramref name="segments"/> base points at
    /// <paramref name="baseRadius"/> around it. The orthonormal basis picks
    /// its reference axis the same way as
    /// <see cref="RibbonHalfWidthVector"/>.
    /// </summary>
    public static (Vec3 Apex, Vec3 Center, IReadOnlyList<Vec3> Base) ConeVertices(
        Vec3 apex,
        Vec3 axisDirection,
        double length,
        double baseRadius,
        int segments)
    {
        // Fewer than three base points cannot enclose a base.
        ArgumentOutOfRangeException.ThrowIfLessThan(segments, 3);
        var axis = axisDirection.Normalized();
        var center = apex.Minus(axis.Scaled(length));
        // The 0.9 cutoff keeps the reference axis far from parallel to the axis, so the cross
        // product below has a usable length.
        var reference = Math.Abs(axis.Z) < 0.9
            ? new Vec3(0, 0, 1)
            : new Vec3(1, 0, 0);
        var first = axis.Cross(reference).Normalized();
        // first and second are both perpendicular to the axis and to each other, so together they
        // span the base plane.
        var second = axis.Cross(first).Normalized();
        var basePoints = new Vec3[segments];
        for (var index = 0; index < segments; index++)
        {
            // The base points are evenly spaced. For example, 4 segments give angles of 0, 90, 180
            // and 270 degrees.
            var angle = 2 * Math.PI * index / segments;
            var radial = first.Scaled(Math.Cos(angle) * baseRadius)
                .Plus(second.Scaled(Math.Sin(angle) * baseRadius));
            basePoints[index] = center.Plus(radial);
        }
        return (apex, center, basePoints);
    }
}
