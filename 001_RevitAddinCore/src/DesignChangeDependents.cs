using System.Collections.Immutable;

namespace RevitAddin.Core;

/// <summary>Finds the walls and rooms a re-established root changes by reaching, as opposed to a second root.</summary>
/// <remarks>
/// A root owns one element. What it changes can be more than that element: two walls join when an end of the
/// one lands on the other, and a room or floor outline reads the walls and separators its edges run along.
/// </remarks>
public static partial class DesignChangeDependents
{
    /// <summary>Slack on every test of where one element touches another: one centimetre.</summary>
    /// <remarks>
    /// A wall's end is computed by offsetting its line, and a room's corner comes out of a translation or
    /// a rotation on translated points, so neither is analytically the point an original build wrote down.
    /// This is far larger than floating round-off and far smaller than any wall or room the code describes.
    /// </remarks>
    private const double ToleranceMeters = 0.01;

    /// <summary>Sine within which two directions count as the same way, for a wall running along a separator.</summary>
    private const double ParallelSine = 0.01;

    /// <summary>
    /// Whether a change keeps an element's geometry and so its ties: moved or rotated, never regenerated.
    /// </summary>
    public static bool KeepsGeometry(HeldFields held) =>
        (held & (HeldFields.LocationLine | HeldFields.LocationCurve | HeldFields.Sketch | HeldFields.Position)) != 0;

    /// <summary>
    /// Whether a root about to be written commands a different thing than the last one this session wrote for that
    /// element.
    /// </summary>
    /// <remarks>
    /// The last write of a name is the design that element is, in this file, so comparing against it is comparing
    /// against the model. The first sight of a name has no last write to keep, and the root commands it afresh.
    /// </remarks>
    public static bool RootChanged(IElementCommand? lastWritten, IElementCommand design) =>
        lastWritten is null || !SamePlace(lastWritten, design);

    /// <summary>
    /// Whether a tie moves with the change from <paramref name="prior"/> to <paramref name="target"/>.
    /// </summary>
    /// <remarks>
    /// A joined wall follows when the end it joined at was one the change moved; a room or plan outline follows
    /// when the change drew the edge it was found on anew.
    /// </remarks>
    public static bool FollowsThisPass(DerivedRow row, IElementCommand prior, IElementCommand target) => row.Kind switch
    {
        NativeRelation.JoinedWall => EndSlid(prior, target, row.Part),
        NativeRelation.BoundedRoom or NativeRelation.PlanObject => EdgeIsNew(prior, target, row.Part),
        _ => throw new ArgumentOutOfRangeException(nameof(row), row.Kind, "not a tie a design change derives"),
    };

    /// <summary>Walls and rooms each of which another element reaches, named by the element that reaches them.</summary>
    /// <remarks>
    /// <para>
    /// Every test below is made in the plan, where a wall is its location line stamped with its thickness and
    /// band, and a room is its closed outline stamped with the band between its level and its height up.
    /// </para>
    /// <para>
    /// An element that never reaches a wall gets no row at all.
    /// </para>
    /// <para>
    /// Walls are first laid into a coarse grid, so only pairs whose cells meet get measured; the grid decides
    /// which pairs are measured, never the answer.
    /// </para>
    /// </remarks>
    public static Index Build(IReadOnlyList<IElementCommand> all)
    {
        ArgumentNullException.ThrowIfNull(all);
        var commandsBySource = ForwardTranslator.CommandsBySourceName(all);
        // runs is indexed like all, while grid ids are positions in walls. The second pass reuses
        // each reading and resolves candidates through walls.
        var runs = new WallRun?[all.Count];
        var walls = new List<WallRun>();
        var grid = new PlanGrid();
        // Every wall is in the grid before any search, so a wall also finds joins and edges with
        // walls later in the list.
        for (var i = 0; i < all.Count; i++)
        {
            if (WallRun.Of(all[i]) is { } run)
            {
                runs[i] = run;
                // This is added before walls.Add, so the id is the position the run is about to
                // take.
                grid.Add(walls.Count, run);
                walls.Add(run);
            }
        }
        var index = new Index(commandsBySource);
        for (var i = 0; i < all.Count; i++)
        {
            var command = all[i];
            // Only walls look for joined ends. Every command, wall or not, is tested for outline
            // edges.
            if (runs[i] is { } self)
            {
                AddJoinedEnds(index, grid, walls, self);
            }

            AddEdgesAlongWalls(index, grid, walls, command);
        }

        AddRoomsAlongSeparators(index, all);
        return index;
    }

    /// <summary>The curve a wall runs along, or <c>null</c> for one that runs straight.</summary>
    private static EllipseAxis? CurveOf(IElementCommand command)
    {
        if (command is not CreateWallCommand wall)
        {
            return null;
        }

        if (wall.EllipseMeters is { } ellipse)
        {
            // A malformed ellipse gives no curve. The wall still reads as curved, joins by its
            // ends only and bounds no edge.
            return ellipse.IsWellFormed ? ellipse : null;
        }

        // The arc through the wall's two ends and its through point, kept to its plan points.
        return wall.PointOnArcMeters is { } through
            ? ArcThrough(
                new PointXY(wall.StartXMeters, wall.StartYMeters),
                new PointXY(wall.EndXMeters, wall.EndYMeters),
                new PointXY(through.X, through.Y))
            : null;
    }

    private static EllipseAxis? ArcThrough(PointXY from, PointXY to, PointXY middle)
    {
        // ElementAxis works in feet, and the centre and radius are converted back to metres below.
        static PointXYZ Feet(double x, double y) => new(RevitLengthUnits.ToFeet(x), RevitLengthUnits.ToFeet(y), 0);
        var axis = ElementAxis.ThroughPoint(Feet(from.X, from.Y), Feet(to.X, to.Y), Feet(middle.X, middle.Y));
        // Three points that fix no circle give no curve.
        if (!axis.TryGetCircle(out var centreFeet, out var radiusFeet))
        {
            return null;
        }

        var cx = RevitLengthUnits.ToMeters(centreFeet.X);
        var cy = RevitLengthUnits.ToMeters(centreFeet.Y);
        var radius = RevitLengthUnits.ToMeters(radiusFeet);
        // Sign of the cross product of (middle − from) and (to − from): +1 when the arc turns
        // counter-clockwise from start to end. Example: from (1, 0) to (0, 1) through (0.707,
        // 0.707) about the origin gives 0.414, so +1 and a sweep of +π/2.
        var turn = Math.Sign((middle.X - from.X) * (to.Y - from.Y) - (middle.Y - from.Y) * (to.X - from.X));
        var start = Math.Atan2(from.Y - cy, from.X - cx);
        var end = Math.Atan2(to.Y - cy, to.X - cx);
        // The sweep carries the turn's sign and a magnitude in [0, 2π). With the same ends and
        // turn −1, the magnitude is PositiveAngle(−π/2) = 3π/2, the long way round clockwise.
        return new EllipseAxis(
            new PointXYZ(cx, cy, 0),
            radius,
            radius,
            start,
            turn * PositiveAngle(turn * (end - start)),
            new PointXYZ(0, 0, 1),
            new PointXYZ(1, 0, 0));
    }

    /// <summary>Whether a straight segment lies along a curve, within <paramref name="band"/> of it at both ends and the middle.</summary>
    private static bool LiesAlongCurve(PointXY from, PointXY to, EllipseAxis curve, double band)
    {
        var start = ClosestOnCurve(from, curve);
        var end = ClosestOnCurve(to, curve);
        // The middle sample rejects a chord whose ends sit on the curve. On a 5 m radius, a 90°
        // chord lies 5 − 5·cos 45° ≈ 1.46 m off at its middle.
        var middle = new PointXY((from.X + to.X) / 2, (from.Y + to.Y) / 2);
        var chord = Distance(start, end);
        // If both ends project within a centimetre of each other, the edge crosses the curve or
        // both ends clamp to one arc end, so it is no run along it. The sine test below also
        // divides by this chord.
        if (chord <= ToleranceMeters
            || Distance(from, start) > band
            || Distance(to, end) > band
            || Distance(middle, ClosestOnCurve(middle, curve)) > band)
        {
            return false;
        }

        // The cross product over both lengths is the sine between the edge and the chord its ends
        // project to. 0.01 lets about 0.57° through, in either direction.
        var turn = (end.X - start.X) * (to.Y - from.Y) - (end.Y - start.Y) * (to.X - from.X);
        return (Math.Abs(turn) / (chord * Distance(from, to))) <= ParallelSine;
    }

    private static PointXY ClosestOnCurve(PointXY point, EllipseAxis curve)
    {
        var x = point.X - curve.CenterMeters.X;
        var y = point.Y - curve.CenterMeters.Y;
        var localX = (x * curve.RefDirection.X) + (y * curve.RefDirection.Y);
        var localY = (x * curve.InPlaneY.X) + (y * curve.InPlaneY.Y);
        var angle = ClosestEllipseAngle(localX, localY, curve.RadiusXMeters, curve.RadiusYMeters);
        // Measured from the start in the sweep's own direction, an angle within |sweep| lies on
        // the arc. The 1e-12 keeps an end point from dropping out by round-off.
        if (PositiveAngle(Math.Sign(curve.SweepAngleRadians) * (angle - curve.StartAngleRadians))
            <= Math.Abs(curve.SweepAngleRadians) + 1e-12)
        {
            return InPlan(curve.PointAt(angle));
        }

        // Outside the sweep the nearer end stands in; ties keep the start.
        var from = InPlan(curve.StartPoint);
        var to = InPlan(curve.EndPoint);
        return Distance(point, from) <= Distance(point, to) ? from : to;
    }

    /// <summary>The angle <c>a</c> at which the ellipse comes nearest <c>(x, y)</c>, by Eberly's method.</summary>
    /// <remarks>
    /// The nearest point lies on the normal from the target, which gives one equation in a single unknown;
    /// it is bisected between two bounds, and sixty-four halvings of that short range reach the last
    /// representable bit.
    /// </remarks>
    private static double ClosestEllipseAngle(double x, double y, double radiusX, double radiusY)
    {
        // On a circle, the parameter angle is the polar angle.
        if (radiusX == radiusY)
        {
            return Math.Atan2(y, x);
        }

        // The longer radius goes first. Equal radii returned above, so longer² − shorter² is never
        // zero below.
        var swap = radiusX < radiusY;
        var longer = Math.Max(radiusX, radiusY);
        var shorter = Math.Min(radiusX, radiusY);
        // After the swap, absY holds the target's coordinate along the longer axis and absX its
        // coordinate along the shorter one. Both are folded into the first quadrant, and the signs
        // come back at the end.
        var absY = Math.Abs(swap ? y : x);
        var absX = Math.Abs(swap ? x : y);
        var x2 = longer * longer;
        var y2 = shorter * shorter;

        double cos2, sin2;
        // On the longer axis's line the bracket below does not hold, so the nearest point is
        // solved directly: longer²·absY/(longer² − shorter²), capped at the axis end. Example:
        // radii 2 and 1, target (1, 0): 4/3 ≈ 1.333 and √(1 − 1.778/4) ≈ 0.745, a distance of
        // 0.816, nearer than the axis end at 1.
        if (absX == 0)
        {
            cos2 = Math.Min(longer, x2 * absY / (x2 - y2));
            sin2 = shorter * Math.Sqrt(Math.Max(0, 1 - (cos2 * cos2) / x2));
        }
        else
        {
            // Bisects for the root between its two bounds.
            var lower = -y2;
            // The root lies between −shorter², where the left side grows without bound because
            // absX is non-zero, and longer·absY + shorter·absX, where it is at most one. The sum
            // falls as the unknown rises, so a sum above one means the root lies higher.
            var upper = Math.Max(0, longer * absY + shorter * absX);
            for (var step = 0; step < 64; step++)
            {
                var middle = (lower + upper) / 2;
                var p = longer * absY / (middle + x2);
                var q = shorter * absX / (middle + y2);
                if ((p * p) + (q * q) > 1)
                {
                    lower = middle;
                }
                else
                {
                    upper = middle;
                }
            }

            var root = (lower + upper) / 2;
            // cos2 and sin2 are the nearest point's coordinates along the longer and shorter axis,
            // not a cosine and a sine.
            cos2 = x2 * absY / (root + x2);
            sin2 = y2 * absX / (root + y2);
        }

        // This undoes the swap and the sign folding. It then divides by each radius, turning the
        // point into the angle a of x = radiusX·cos a, y = radiusY·sin a.
        var cos = (swap ? sin2 : cos2) * (x < 0 ? -1 : 1);
        return Math.Atan2(
            (swap ? cos2 : sin2) * (y < 0 ? -1 : 1) / radiusY,
            cos / radiusX);
    }

    /// <summary>
    /// C#'s % keeps the dividend's sign, hence the added turn and the second modulo: −π/2 becomes
    /// 3π/2.
    /// </summary>
    private static double PositiveAngle(double angle) => ((angle % (2 * Math.PI)) + (2 * Math.PI)) % (2 * Math.PI);

    private static PointXY InPlan(PointXYZ point) => new(point.X, point.Y);

    /// <summary>
    /// Walls whose faces another wall's end reaches: the pair are joined, and moving the one end carries the
    /// join with it.
    /// </summary>
    private static void AddJoinedEnds(DesignChangeDependents.Index index, PlanGrid grid, List<WallRun> walls, WallRun self)
    {
        for (var part = 0; part < 2; part++)
        {
            var end = part is 0 ? self.Start : self.End;
            foreach (var candidate in grid.At(end))
            {
                var wall = walls[candidate];
                if (wall.Name == self.Name)
                {
                    continue;
                }

                index.CandidatesExamined++;

                // Both walls' thicknesses and one tolerance more.
                var reach = wall.Thickness + self.Thickness + ToleranceMeters;

                // The nearest point on the other wall's run rather than on its ends alone, so a joint mid-run
                // counts; a curved wall without a usable curve falls back to its ends.
                var gap = wall.Curve is { } arc ? Distance(end, ClosestOnCurve(end, arc)) : wall.Curved
                        ? Math.Min(Distance(end, wall.Start), Distance(end, wall.End))
                        : DistanceToSegment(end, wall.Start, wall.End);
                // The bands must share more than 1 cm of height. A wall whose bottom sits at
                // another's top overlaps it by zero and joins nothing.
                if (Overlap(self.Bottom, self.Top, wall.Bottom, wall.Top) > ToleranceMeters
                    && gap <= reach)
                {
                    // Part 0 is the start and part 1 the end, the index EndSlid reads back.
                    index.Add(self.Name, new DerivedRow(wall.Name, NativeRelation.JoinedWall, part));
                }
            }
        }
    }

    /// <summary>
    /// For a closed outline, each edge of it that runs along a wall: a bounded room for a room's outline, a plan
    /// object for any other.
    /// </summary>
    private static void AddEdgesAlongWalls(DesignChangeDependents.Index index, PlanGrid grid, List<WallRun> walls, IElementCommand command)
    {
        var ring = RingOf(command);
        // Fewer than three points enclose nothing.
        if (ring is null || ring.Count < 3)
        {
            return;
        }

        var relation = command is CreateRoomCommand ? NativeRelation.BoundedRoom : NativeRelation.PlanObject;
        for (var edge = 0; edge < ring.Count; edge++)
        {
            var from = ring[edge];
            var to = ring[(edge + 1) % ring.Count];
            // Edges of a centimetre or less are skipped. This also keeps the edge length that
            // LiesAlong and LiesAlongCurve divide by above zero.
            if (Distance(from, to) <= ToleranceMeters)
            {
                continue;
            }

            foreach (var candidate in grid.Along(from, to))
            {
                var wall = walls[candidate];
                index.CandidatesExamined++;

                // The wall has to stand at the outline's height as well as run along its edge in plan.
                if (StandsInBand(command, wall) && LiesAlong(from, to, wall))
                {
                    // The row's part is the edge's index in this ring, which EdgeIsNew looks up in
                    // the target's ring.
                    index.Add(command.SourceName, new DerivedRow(wall.Name, relation, edge));
                }
            }
        }
    }

    /// <summary>
    /// Whether a command stands at a wall's height: a room's band overlaps the wall's, and any other outline's
    /// elevation lies within one foot of the wall's band.
    /// </summary>
    private static bool StandsInBand(IElementCommand command, WallRun root)
    {
        if (command is CreateRoomCommand room)
        {
            var height = Math.Max(room.HeightMeters, 0.3048); // CreateRoom floors at one foot
            return Overlap(
                room.LevelElevationMeters,
                room.LevelElevationMeters + height,
                root.Bottom,
                root.Top) > ToleranceMeters;
        }

        // This is non-null here. For a non-room, RingOf only yields a ring through OutlineOf, and
        // AddEdgesAlongWalls has already returned on a null ring.
        var outline = BoundedRoomReach.OutlineOf(command)!.Value;
        const double slack = 0.3048;
        return outline.Elevation >= root.Bottom - slack && outline.Elevation <= root.Top + slack;
    }

    /// <summary>Whether a straight edge runs along a wall, within its faces at both ends and overlapping its run.</summary>
    private static bool LiesAlong(PointXY from, PointXY to, WallRun root)
    {
        if (root.Curved)
        {
            // A curved wall whose curve could not be read never bounds an edge.
            return root.Curve is { } curve && LiesAlongCurve(from, to, curve, root.Thickness + ToleranceMeters);
        }

        var runLength = Distance(root.Start, root.End);
        var edgeLength = Distance(from, to);
        // A run of 1 cm or less has no usable direction.
        if (runLength <= ToleranceMeters)
        {
            return false;
        }

        var dx = (root.End.X - root.Start.X) / runLength;
        var dy = (root.End.Y - root.Start.Y) / runLength;

        // Perpendicular distance of both of the edge's ends from the run's line, and how far along the run
        // the pair's overlap falls. A wall that runs the other way reads as the same pair of offsets about
        // its own reversed parameter, which the overlap has to allow.
        var slide = Math.Abs(dx * (to.Y - from.Y) - dy * (to.X - from.X)) / edgeLength;
        // slide, the sine between edge and run, is held to 0.01: a 5 m edge drifting 3 cm sideways
        // gives 0.006 and passes. Each end may then sit up to thickness + 1 cm off the location
        // line, so an edge on either face passes: 0.21 m for a 0.2 m wall.
        var offsetA = Math.Abs(dx * (from.Y - root.Start.Y) - dy * (from.X - root.Start.X));
        var offsetB = Math.Abs(dx * (to.Y - root.Start.Y) - dy * (to.X - root.Start.X));
        // Positions along the run are sorted, so the edge's direction does not matter. Their span
        // must overlap [0, runLength] by more than 1 cm: a 4 m run and an edge projecting to 3…6 m
        // overlap by 1 m.
        var reachA = dx * (from.X - root.Start.X) + dy * (from.Y - root.Start.Y);
        var reachB = dx * (to.X - root.Start.X) + dy * (to.Y - root.Start.Y);
        var overlap = Overlap(Math.Min(reachA, reachB), Math.Max(reachA, reachB), 0, runLength);
        var allowance = root.Thickness + ToleranceMeters;
        return slide <= ToleranceMeters
            && offsetA <= allowance
            && offsetB <= allowance
            && overlap > ToleranceMeters;
    }

    /// <summary>Whether a joint's end is where the change moved it, measured against the ends the prior design read.</summary>
    private static bool EndSlid(IElementCommand? prior, IElementCommand target, int part)
    {
        // With no prior, or a target that reads as no wall, the joined wall stays put.
        if (prior is null || WallRun.Of(target) is not { } now)
        {
            return false;
        }

        var end = part == 0 ? now.Start : now.End;
        // A prior that was no wall counts as moved. Otherwise the end moved only if it is more
        // than 1 cm from both prior ends, so swapping start and end reads as no move.
        return WallRun.Of(prior) is not { } before
            || (Distance(end, before.Start) > ToleranceMeters && Distance(end, before.End) > ToleranceMeters);
    }

    /// <summary>
    /// Whether a room's edge was laid off for the first time by the change: the design's outline draws it and the
    /// prior design's did not trace it in either direction.
    /// </summary>
    private static bool EdgeIsNew(IElementCommand? prior, IElementCommand target, int edge)
    {
        var design = RingOf(target);
        // An edge index beyond the design's outline names none of its edges, and nothing follows.
        if (design is null || edge >= design.Count)
        {
            return false;
        }

        // With no prior outline, every edge counts as drawn anew.
        var before = RingOf(prior);
        if (before is null)
        {
            return true;
        }

        var from = design[edge];
        var to = design[(edge + 1) % design.Count];
        // Every consecutive pair of the prior ring is compared, the closing pair included. A ring
        // that starts at another vertex or runs the other way therefore still matches.
        for (var i = 0; i < before.Count; i++)
        {
            var a = before[i];
            var b = before[(i + 1) % before.Count];
            if ((Same(from, a) && Same(to, b))
                || (Same(from, b) && Same(to, a)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether the two commands place an element alike in plan.</summary>
    private static bool SamePlace(IElementCommand written, IElementCommand design) =>
        InPlan(WallJoinReach.Of(written)) == InPlan(WallJoinReach.Of(design))
        && SameWallCurve(written, design);

    /// <summary>The plan component of a wall's reading, so heights and levels from two levels compare alike.</summary>
    private static WallJoinReach? InPlan(WallJoinReach? reach) =>
        reach is null ? null : reach with { BottomMeters = 0, TopMeters = 0 };

    /// <summary>
    /// Whether the two walls' curve parameters and location line are the same, which the end points alone
    /// cannot say: a straight wall and an arc between the same two ends share them.
    /// </summary>
    private static bool SameWallCurve(IElementCommand written, IElementCommand design)
    {
        // A straight and an arced wall between the same ends read alike in plan, as does the same
        // arc on another location line or flipped. These fields tell them apart, compared exactly
        // with no tolerance.
        if (written is CreateWallCommand before && design is CreateWallCommand after)
        {
            return before.PointOnArcMeters == after.PointOnArcMeters
                && before.EllipseMeters == after.EllipseMeters
                && before.LocationLineRef == after.LocationLineRef
                && before.Flipped == after.Flipped;
        }

        // Unless both are walls, the plan reading alone decides.
        return true;
    }

    /// <summary>The outline of a command's closed shape, in plan metres.</summary>
    private static IReadOnlyList<PointXY>? RingOf(IElementCommand? command)
    {
        if (command is CreateRoomCommand room)
        {
            return room.BoundaryMeters;
        }

        return command is not null ? BoundedRoomReach.OutlineOf(command)?.Boundary : null;
    }

    private static bool Same(PointXY a, PointXY b) => Distance(a, b) <= ToleranceMeters;

    /// <summary>How far two intervals' intersection reaches, negative when they do not meet.</summary>
    private static double Overlap(double lowA, double highA, double lowB, double highB) =>
        Math.Min(highA, highB) - Math.Max(lowA, lowB);

    private static double Distance(PointXY a, PointXY b) => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

    /// <summary>The plan distance from a point to the nearest point on a segment.</summary>
    private static double DistanceToSegment(PointXY point, PointXY start, PointXY end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = (dx * dx) + (dy * dy);
        // A zero-length segment measures to its start, and the clamp keeps the foot between the
        // ends.
        var t = lengthSquared <= 0 ? 0 : Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared, 0, 1);
        var foot = new PointXY(start.X + (t * dx), start.Y + (t * dy));
        return Distance(point, foot);
    }

    /// <summary>
    /// Each room's plan separators: every room separator is laid into its own grid, then each room's
    /// outline edges are measured against it.
    /// </summary>
    private static void AddRoomsAlongSeparators(DesignChangeDependents.Index index, IReadOnlyList<IElementCommand> all)
    {
        var separators = new List<WallRun>();
        var grid = new PlanGrid();
        foreach (var command in all)
        {
            // A separator is a line at its base elevation with no thickness or height.
            if (command is CreateRoomSeparatorCommand separator)
            {
                var run = new WallRun(separator.SourceName,
                    new PointXY(separator.StartXMeters, separator.StartYMeters),
                    new PointXY(separator.EndXMeters, separator.EndYMeters),
                    separator.BaseElevationMeters, separator.BaseElevationMeters, 0,
                    separator.PointOnArcMeters is not null,
                    separator.PointOnArcMeters is { } through
                        ? ArcThrough(new PointXY(separator.StartXMeters, separator.StartYMeters),
                            new PointXY(separator.EndXMeters, separator.EndYMeters), through)
                        : null);
                grid.Add(separators.Count, run);
                separators.Add(run);
            }
        }

        if (separators.Count == 0)
        {
            return;
        }

        foreach (var command in all)
        {
            if (command is CreateRoomCommand room && RingOf(room) is { Count: >= 3 } ring)
            {
                AddRoomEdgesAlongSeparators(index, grid, separators, room, ring);
            }
        }
    }

    /// <summary>A room's roots: the plan separators standing on each edge of its outline.</summary>
    private static void AddRoomEdgesAlongSeparators(DesignChangeDependents.Index index, PlanGrid grid, List<WallRun> separators, CreateRoomCommand room, IReadOnlyList<PointXY> ring)
    {
        // Height has the same one-foot floor as in StandsInBand.
        var ceiling = room.LevelElevationMeters + Math.Max(room.HeightMeters, 0.3048);
        for (var edge = 0; edge < ring.Count; edge++)
        {
            var from = ring[edge];
            var to = ring[(edge + 1) % ring.Count];
            if (Distance(from, to) <= ToleranceMeters)
            {
                continue;
            }

            foreach (var candidate in grid.Along(from, to))
            {
                var wall = separators[candidate];
                index.CandidatesExamined++;

                // A separator counts where it stands from the room's level up to below its ceiling.
                if (wall.Bottom >= room.LevelElevationMeters - ToleranceMeters
                    && wall.Bottom < ceiling - ToleranceMeters
                    && LiesAlong(from, to, wall))
                {
                    // Separators are recorded only as boundaries, never as rows, so RootsOf does
                    // not list them.
                    index.AddRoomBoundary(room.SourceName, wall.Name);
                }
            }
        }
    }

    /// <summary>Every derived root the last applied command set derives, indexed by the element that has it as a root.</summary>
    public sealed class Index
    {
        private readonly IReadOnlyDictionary<string, IElementCommand> _commands;
        private readonly Dictionary<string, List<DerivedRow>> _rootsByDependent = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> _roomsByBoundary = new(StringComparer.Ordinal);

        internal Index(IReadOnlyDictionary<string, IElementCommand> commands)
        {
            _commands = commands;
        }

        /// <summary>Pairs examined while building: candidates only, never every pair.</summary>
        internal long CandidatesExamined { get; set; }

        /// <summary>The walls and rooms the named element reaches, in the order they were found.</summary>
        public IReadOnlyList<DerivedRow> RootsOf(string dependent) =>
            _rootsByDependent.TryGetValue(dependent, out var roots) ? roots : None;

        /// <summary>The rooms the named wall bounds, in the order they were found.</summary>
        public IReadOnlyList<string> RoomsBoundedBy(string boundary) =>
            _roomsByBoundary.TryGetValue(boundary, out var rooms) ? rooms : Array.Empty<string>();

        /// <summary>The command an element last applied, or <c>null</c> when the visit has none.</summary>
        public IElementCommand? CommandOf(string name) => _commands.GetValueOrDefault(name);

        internal void Add(string dependent, DerivedRow row)
        {
            if (!_rootsByDependent.TryGetValue(dependent, out var rows))
            {
                rows = new List<DerivedRow>();
                _rootsByDependent[dependent] = rows;
            }

            // Rows are not merged: a room gets one row per edge and wall pair, and a wall one per
            // end.
            rows.Add(row);

            // A room is listed once per boundary, however many of its edges run along it.
            if (row.Kind == NativeRelation.BoundedRoom)
            {
                AddRoomBoundary(dependent, row.Root);
            }
        }

        internal void AddRoomBoundary(string room, string boundary)
        {
            if (!_roomsByBoundary.TryGetValue(boundary, out var rooms))
            {
                rooms = new List<string>();
                _roomsByBoundary[boundary] = rooms;
            }

            // A linear scan keeps each room once per boundary, in first-found order.
            if (!rooms.Contains(room, StringComparer.Ordinal))
            {
                rooms.Add(room);
            }
        }

        /// <summary>The empty list of roots.</summary>
        static readonly IReadOnlyList<DerivedRow> None = Array.Empty<DerivedRow>();
    }

    private readonly record struct WallRun(string Name, PointXY Start, PointXY End, double Bottom, double Top, double Thickness, bool Curved, EllipseAxis? Curve)
    {
        /// <summary>The plan-side reading of a command that carries a location line, or <c>null</c> for one that stands alone.</summary>
        public static WallRun? Of(IElementCommand? command) => command is not null && WallJoinReach.Of(command) is { } reach
            ? new WallRun(
                command.SourceName,
                new PointXY(reach.StartXMeters, reach.StartYMeters),
                new PointXY(reach.EndXMeters, reach.EndYMeters),
                reach.BottomMeters,
                reach.TopMeters,
                reach.ThicknessMeters,
                command is CreateWallCommand { PointOnArcMeters: not null } or CreateWallCommand { EllipseMeters: not null },
                DesignChangeDependents.CurveOf(command))
            : null;
    }

    /// <summary>Segment reach over fixed cells, so a test between walls meets only those a cell also meets.</summary>
    /// <remarks>
    /// A run is rasterised with a cell of slack on every side, so a pair that meets nowhere here meets nowhere
    /// under the measured tolerances either. The grid decides which pairs get measured, never the answer.
    /// </remarks>
    private sealed class PlanGrid
    {
        const double CellMeters = 3;

        readonly Dictionary<(long, long), List<int>> _cells = new();

        /// <summary>Indexes a wall's run, a cell of slack on each side.</summary>
        public void Add(int wall, WallRun run)
        {
            // visited keeps a wall from entering a cell twice when neighbouring samples share
            // cells, so At lists each wall at most once.
            var visited = new HashSet<(long, long)>();
            foreach (var (x, y) in Samples(run))
            {
                // The 3×3 block gives a cell, 3 m, of slack on every side of each sample.
                for (var dx = -1; dx <= 1; dx++)
                {
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        if (visited.Add((x + dx, y + dy)))
                        {
                            CellAt((x + dx, y + dy)).Add(wall);
                        }
                    }
                }
            }
        }

        /// <summary>Walls whose cells a point falls in.</summary>
        public IReadOnlyList<int> At(PointXY point) =>
            _cells.TryGetValue(CellOf(point), out var walls) ? walls : Array.Empty<int>();

        /// <summary>Walls whose cells an edge's cells fall in, once each.</summary>
        public IReadOnlyList<int> Along(PointXY from, PointXY to)
        {
            // The sorted set yields each wall once per edge, in ascending wall order, which fixes
            // the order rows are added.
            var found = new SortedSet<int>();
            foreach (var cell in Samples(from, to))
            {
                if (_cells.TryGetValue(cell, out var walls))
                {
                    found.UnionWith(walls);
                }
            }

            return found.ToArray();
        }

        private List<int> CellAt((long X, long Y) cell)
        {
            if (!_cells.TryGetValue(cell, out var walls))
            {
                walls = new List<int>();
                _cells[cell] = walls;
            }

            return walls;
        }

        private static IEnumerable<(long, long)> Samples(PointXY from, PointXY to)
        {
            // Samples are at most half a cell, 1.5 m, apart: a 10 m edge takes ceil(6.67) = 7
            // steps and 8 samples. Only consecutive repeats are dropped.
            var steps = Math.Max(1, (int)Math.Ceiling(Distance(from, to) / (CellMeters / 2)));
            (long, long)? previous = null;
            for (var step = 0; step <= steps; step++)
            {
                var u = step / (double)steps;
                var cell = CellOf(new PointXY(from.X + (u * (to.X - from.X)), from.Y + (u * (to.Y - from.Y))));
                if (previous is null || cell != previous.Value)
                {
                    yield return cell;
                    previous = cell;
                }
            }
        }

        private static IEnumerable<(long, long)> Samples(WallRun run)
        {
            if (run.Curve is not { } curve)
            {
                return Samples(run.Start, run.End);
            }

            // An arc is sampled as points at most half a cell apart along it; the slack on top absorbs what
            // falls between two samples, and the exact test of every candidate decides.
            var steps = Math.Max(1, (int)Math.Ceiling(Math.Max(curve.RadiusXMeters, curve.RadiusYMeters)
                * Math.Abs(curve.SweepAngleRadians) / (CellMeters / 2)));
            // The larger radius times the sweep is never shorter than the arc, so samples stay
            // within half a cell. Repeats are left to the visited set in Add.
            return Enumerable.Range(0, steps + 1).Select(step => CellOf(InPlan(curve.PointAt(
                curve.StartAngleRadians + (curve.SweepAngleRadians * step / steps)))));
        }

        /// <summary>
        /// Floor rather than truncation sends −0.5 m to cell −1, not to cell 0 beside +0.5 m.
        /// </summary>
        private static (long X, long Y) CellOf(PointXY point) => new(
            (long)Math.Floor(point.X / CellMeters),
            (long)Math.Floor(point.Y / CellMeters));
    }
}
