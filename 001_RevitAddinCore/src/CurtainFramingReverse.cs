using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The compiler's curtain framing (ADR-0008 &#xa7;8; FO-0004) turned back into the
/// design's own descriptions, for what a diff puts in the design's words.
/// <c>Fences/FenceReverse.cs</c>'s private-placement rule, for the wall.
/// </summary>
public static class CurtainFramingReverse
{
    /// <summary>
    /// The design's sentence for what a member holds (ADR-0008 &#xa7;8). An empty slot reads
    /// back as <c>none</c>; a rectangle, a circle and a closed profile loop read back as a
    /// mullion of their size. A corner mullion (L, V, trapezoid or quad) reads back as its
    /// own compilable corner only when the design stated it in
    /// <c>vertical_border_2_mullion</c> (FO-0004); stated in any other slot it is refused.
    /// A profile that is not one closed loop, or a family the design cannot state, is
    /// refused too.
    /// </summary>
    public static ReverseSlot Slot(
        MullionSlot slot,
        MullionTypeRecord held,
        IReadOnlyList<PointXY>? profileLoop)
    {
        // A member with no type held reads back as an empty slot rather than a refusal.
        if (held is null)
        {
            return Value(new Dictionary<string, object?> { ["kind"] = "none" });
        }

        var field = CurtainMullionSlots.DslField(slot);
        // This runs before the shape switch, so a corner in any slot but vertical_border_2_mullion
        // is refused before its sizes are read.
        if (held.Shape is MullionShape.LCorner or MullionShape.VCorner
                or MullionShape.TrapezoidCorner or MullionShape.QuadCorner
            && slot != MullionSlot.VerticalBorder2)
        {
            return Refuse(field + " holds the corner mullion '" + held.Name + "', which the design states only in vertical_border_2_mullion");
        }

        // The guarded Profile arm must stay above the unguarded one, so only a loop of three or
        // more points reads back as a polygon.
        return held.Shape switch
        {
            MullionShape.Rectangular => Rectangle(field, held),
            MullionShape.Circular => Mullion(field, held, new Dictionary<string, object?>
            {
                ["kind"] = "circular", ["radius"] = Get(held, MullionParameter.Radius),
            }),
            MullionShape.Profile when profileLoop is { Count: >= 3 } => Mullion(field, held, Polygon(profileLoop)),
            MullionShape.Profile => Refuse($"{field} holds '{held.Name}', whose profile family '{held.ProfileFamilyName}' is not one closed loop of straight lines"),
            MullionShape.LCorner => Corner(field, held, "l_corner", ("leg_1", MullionParameter.Leg1), ("leg_2", MullionParameter.Leg2),
                ("thickness", MullionParameter.CornerThickness), ("offset", MullionParameter.Offset)),
            MullionShape.VCorner => Corner(field, held, "v_corner", ("leg_1", MullionParameter.Leg1), ("leg_2", MullionParameter.Leg2),
                ("thickness", MullionParameter.CornerThickness)),
            MullionShape.TrapezoidCorner => Corner(field, held, "trapezoid_corner", ("center_width", MullionParameter.CenterWidth), ("depth", MullionParameter.Depth)),
            MullionShape.QuadCorner => Corner(field, held, "quad_corner", ("depth_1", MullionParameter.Depth1), ("depth_2", MullionParameter.Depth2)),
            _ => Refuse(field + " holds '" + held.Name
                + "', a mullion of a family the design cannot state"),
        };
    }

    /// <summary>
    /// A panel type's sentence. <c>offset</c> is the panel's outward axis offset, zero for
    /// a panel flush to the glazing line, so it is always stated, so the drift detector
    /// sees how the panel sits; the thickness is read back in metres, as what the
    /// compiler measures.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> Panel(CurtainPanelTypeRecord panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        return new Dictionary<string, object?>
        {
            ["name"] = panel.Name,
            ["offset"] = panel.OffsetMeters,
            ["thickness"] = panel.ThicknessMeters,
        };
    }

    /// <summary>
    /// An existing member's profile as its loop of points, read from
    /// <paramref name="segments"/>, each an outline line's two endpoints. The loop starts
    /// at the first segment's start, each segment after the first joining at either end,
    /// in either direction; fewer than three segments, or segments that do not close into
    /// one loop, give null.
    /// </summary>
    public static IReadOnlyList<PointXY>? Loop(IReadOnlyList<(PointXY Start, PointXY End)> segments)
    {
        ArgumentNullException.ThrowIfNull(segments);
        if (segments.Count < 3)
        {
            return null;
        }

        // The first segment seeds the loop, and the rest are matched off one at a time until none
        // remain.
        var remaining = segments.Skip(1).ToList();
        var loop = new List<PointXY> { segments[0].Start };
        var at = segments[0].End;
        while (remaining.Count > 0)
        {
            // The first remaining segment touching the current end is taken, whichever of its two
            // ends touches.
            var next = remaining.FindIndex(segment => Near(segment.Start, at) || Near(segment.End, at));
            if (next < 0)
            {
                return null;
            }

            // The joining point is recorded once, so a closed square of four segments gives four
            // points with the start not repeated.
            loop.Add(at);
            // Walk to the far end of the matched segment, which reverses a segment drawn
            // backwards.
            at = Near(remaining[next].Start, at) ? remaining[next].End : remaining[next].Start;
            remaining.RemoveAt(next);
        }

        // Every segment has been used, but the walk must also end back at the start to count as a
        // closed loop.
        return Near(at, loop[0]) ? loop : null;
    }

    /// <summary>
    /// A rectangle type, read back: a rectangle set off the wall's plane (a non-zero
    /// <c>offset</c>) is refused; equal sides read back as a rectangular profile of their
    /// summed width, unequal ones as the polygon of its four corners.
    /// </summary>
    private static ReverseSlot Rectangle(string field, MullionTypeRecord held)
    {
        var sideOne = Get(held, MullionParameter.WidthSide1);
        var sideTwo = Get(held, MullionParameter.WidthSide2);
        var thickness = Get(held, MullionParameter.Thickness);
        // An absent offset counts as on the plane; only an offset that is present and non-zero is
        // refused.
        if (held.Values.TryGetValue(MullionParameter.Offset, out var rectangleOffset)
            && !SymbolParamPlan.Matches(rectangleOffset, 0))
        {
            return Refuse($"{field} holds '{held.Name}', a rectangle set {rectangleOffset} m off the wall's plane, which the design cannot state");
        }

        // Equal sides give a width of their sum, e.g. sides of 0.05 and 0.05 read back as width
        // 0.1.
        if (SymbolParamPlan.Matches(sideOne, sideTwo))
        {
            return Mullion(field, held, new Dictionary<string, object?>
            {
                ["kind"] = "rectangular", ["width"] = sideOne + sideTwo, ["depth"] = thickness,
            });
        }

        // The profile is centred on thickness, with side one along +X and side two along -X; sides
        // 0.06 and 0.04 with thickness 0.1 give x from -0.04 to 0.06 and y from -0.05 to 0.05.
        var d = thickness / 2;
        return Mullion(field, held, Polygon(
        [
            new PointXY(-sideTwo, -d), new PointXY(sideOne, -d),
            new PointXY(sideOne, d), new PointXY(-sideTwo, d),
        ]));
    }

    private static Dictionary<string, object?> Polygon(IReadOnlyList<PointXY> points) => new()
    {
        ["kind"] = "polygon", ["points"] = points.Select(point => new[] { point.X, point.Y }).ToArray(),
    };

    private static ReverseSlot Mullion(string field, MullionTypeRecord held, Dictionary<string, object?> profile)
    {
        // Get marks an unread size as NaN, and a NaN among the profile's own numeric values or
        // point coordinates refuses the slot instead of stating a size.
        if (profile.Values.OfType<double>().Any(double.IsNaN)
            || profile.Values.OfType<double[][]>().Any(points => points.Any(point => point.Any(double.IsNaN))))
        {
            return Refuse(field + " holds '" + held.Name + "', whose size could not be read");
        }

        return Value(new Dictionary<string, object?>
        {
            ["kind"] = "mullion", ["name"] = held.Name, ["profile"] = profile,
        });
    }

    /// <summary>
    /// A corner mullion back as its own compilable corner &#x2014; every size its compile
    /// needs, read back in metres, as what the compiler measures, under its kind, by the
    /// name the corner's own members carry.
    /// </summary>
    private static ReverseSlot Corner(string field, MullionTypeRecord held, string kind,
        params (string Key, MullionParameter Parameter)[] sizes)
    {
        var stated = new Dictionary<string, object?> { ["kind"] = kind, ["name"] = held.Name };
        foreach (var (key, parameter) in sizes)
        {
            // Corner sizes are read directly rather than through Get, so a missing one is refused
            // by its key name.
            if (!held.Values.TryGetValue(parameter, out var value))
            {
                return Refuse($"{field} holds '{held.Name}', whose {key} could not be read");
            }

            stated[key] = value;
        }

        return Value(stated);
    }

    private static double Get(MullionTypeRecord held, MullionParameter parameter)
        => held.Values.TryGetValue(parameter, out var value) ? value : double.NaN;

    private static bool Near(PointXY a, PointXY b) => SymbolParamPlan.Matches(a.X, b.X) && SymbolParamPlan.Matches(a.Y, b.Y);

    /// <summary>
    /// A slot carries either a value or a refusal reason, never both.
    /// </summary>
    private static ReverseSlot Value(object value) => new(value, null);

    private static ReverseSlot Refuse(string reason) => new(null, reason);
}
