/*
 * Checks that a finish patch wall's native Revit body matches an expected solid, and works out
 * which cuts the patch should carry from openings in the wall it covers. Refusal compares the
 * single native solid with the expected body in both directions. It then discounts any missing
 * volume explained by host inserts and rectangular host openings, each swept straight through both
 * walls. HostHoles hands out lazy hole factories so HostHolesAreReadable can probe them before any
 * check relies on them. UncutHostWallOpenings and OwnedFinishCuts project host openings into a
 * station/height frame along the host's location line, clip them to the patch's extent, and
 * compare them with the patch's geometry and its FennoRa-marked openings.
 */
namespace RevitAddin;

using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.Exceptions;

using RevitAddin.Core;

using Serilog;

// The native base layer is the wall before boolean opening cuts, so prove its
// cut-out list as well as its raw layer body: solid count/volume alone would
// miss an equal extra/missing hole.
internal static class RevitCladdingBodyMatch
{
    /// <summary>
    /// Returns null when the native body matches, otherwise a refusal naming the failed stage.
    /// Extra volume is always fatal, while missing volume is fatal only after subtracting host
    /// holes. Every refusal is also logged with the patch and host ids.
    /// </summary>
    internal static CladdingBodyRefusal? Refusal(Wall patchWall, Element? host, Func<Solid> buildExpected)
    {
        var geometry = patchWall.get_Geometry(new Options());
        // Zero-volume solids are dropped, so an empty geometry element or a null geometry yields a
        // count of 0 and is refused like two or more bodies.
        var solids = (geometry?.OfType<Solid>().Where(solid => solid.Volume > 0).ToArray())
            ?? [];
        if (solids.Length != 1)
        {
            Log.Warning(
                "cladding body readback refused patch={PatchId} host={HostId} stage=solid_count actual={Count} expected=1",
                patchWall.Id.Value,
                host?.Id.Value,
                solids.Length);
            return CladdingBodyRefusal.SolidCount(solids.Length);
        }

        // stage is updated before each geometry step so the catch block can report which step
        // threw.
        var stage = "expected_extrusion";
        try
        {
            using var wantedBody = buildExpected();
            stage = "extra_boolean_difference";
            // extra is native minus expected (material the patch should not have); missing below
            // is expected minus native (material cut away or never built).
            using var extra = BooleanOperationsUtils.ExecuteBooleanOperation(
                solids[0],
                wantedBody,
                BooleanOperationsType.Difference);
            stage = "missing_boolean_difference";
            using var missing = BooleanOperationsUtils.ExecuteBooleanOperation(
                wantedBody,
                solids[0],
                BooleanOperationsType.Difference);
            // Relative tolerance with an absolute floor: a 50 ft³ expected body allows 0.0005 ft³,
            // while a near-empty body still allows 1e-9.
            var tolerance = System.Math.Max(1e-9, wantedBody.Volume * 1e-5);
            var extraVolume = extra.Volume;
            if (extraVolume > tolerance)
            {
                Log.Warning(
                    "cladding body readback refused patch={PatchId} host={HostId} stage=extra_volume nativeFt3={NativeVolume} expectedFt3={ExpectedVolume} extraFt3={ExtraVolume} missingFt3={MissingVolume} toleranceFt3={Tolerance}",
                    patchWall.Id.Value,
                    host?.Id.Value,
                    solids[0].Volume,
                    wantedBody.Volume,
                    extraVolume,
                    missing.Volume,
                    tolerance);
                return CladdingBodyRefusal.ExtraVolume(
                    solids[0].Volume,
                    wantedBody.Volume,
                    extraVolume);
            }
            stage = "host_cut_boolean_difference";
            // Missing volume is allowed only where a host insert or opening also passes through
            // the patch, since those cuts are expected on top of the raw layer body.
            var uncutMissing = VolumeNotCutByHostInserts(
                missing,
                patchWall,
                host);
            if (uncutMissing > tolerance)
            {
                Log.Warning(
                    "cladding body readback refused patch={PatchId} host={HostId} stage=missing_volume nativeFt3={NativeVolume} expectedFt3={ExpectedVolume} extraFt3={ExtraVolume} missingFt3={MissingVolume} unaccountedFt3={UnaccountedVolume} toleranceFt3={Tolerance}",
                    patchWall.Id.Value,
                    host?.Id.Value,
                    solids[0].Volume,
                    wantedBody.Volume,
                    extraVolume,
                    missing.Volume,
                    uncutMissing,
                    tolerance);
                return CladdingBodyRefusal.MissingVolume(
                    solids[0].Volume,
                    wantedBody.Volume,
                    uncutMissing);
            }
            return null;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException or System.ArgumentException)
        {
            Log.Warning(
                exception,
                "cladding body readback refused patch={PatchId} host={HostId} stage={Stage} reason=geometry_exception",
                patchWall.Id.Value,
                host?.Id.Value,
                stage);
            return CladdingBodyRefusal.GeometryFailed(stage);
        }
    }

    /// <summary>
    /// Builds a prism from a closed polygon. The last point links back to the first, so the loop
    /// must not repeat its start point. A negative distance extrudes the other way: -0.5 along +Y
    /// becomes 0.5 along -Y.
    /// </summary>
    internal static Solid Extrude(
        IReadOnlyList<XYZ> loop,
        XYZ direction,
        double distance)
    {
        if (distance < 0)
        {
            direction = direction.Negate();
            distance = -distance;
        }
        var curves = loop
            .Select((point, index) => Line.CreateBound(point, loop[(index + 1) % loop.Count]))
            .ToList();
        var curveLoop = CurveLoop.Create(curves);
        // The loop is flipped to wind counterclockwise about the extrusion direction, so the
        // caller's point order does not matter.
        if (!curveLoop.IsCounterclockwise(direction)) curveLoop.Flip();
        return GeometryCreationUtilities.CreateExtrusionGeometry(
            [curveLoop],
            direction,
            distance);
    }

    /// <summary>
    /// Removes each host hole body from the missing solid in turn and returns what is left. If the
    /// host is not a wall, nothing is subtracted. If any hole cannot be built, the full missing
    /// volume comes back, so the check refuses.
    /// </summary>
    private static double VolumeNotCutByHostInserts(
        Solid missing,
        Wall patchWall,
        Element? host)
    {
        if (missing.Volume <= 0 || host is not Wall hostWall) return missing.Volume;
        var voids = new List<Solid>();
        try
        {
            // remainder starts as the caller's solid, which is disposed by the caller; only hole
            // bodies and intermediate differences go into voids.
            var remainder = missing;
            foreach (var hole in HostHoles(patchWall, hostWall))
            {
                var holeBody = hole();
                if (holeBody is null) return missing.Volume;
                voids.Add(holeBody);
                remainder = BooleanOperationsUtils.ExecuteBooleanOperation(
                    remainder,
                    holeBody,
                    BooleanOperationsType.Difference);
                voids.Add(remainder);
            }
            // The volume is read before the finally block disposes the last remainder.
            return remainder.Volume;
        }
        finally
        {
            voids.ForEach(solid => solid.Dispose());
        }
    }

    /// <summary>
    /// Probes every hole factory once and disposes each body at once. It reports false on the first
    /// null body or listed geometry exception, and true for non-wall hosts or when there are no
    /// holes.
    /// </summary>
    internal static bool HostHolesAreReadable(Wall patchWall, Element? host)
    {
        if (host is not Wall hostWall) return true;
        foreach (var hole in HostHoles(patchWall, hostWall))
            try
            {
                using var body = hole();
                if (body is null) return false;
            }
            catch (Exception exception) when (exception is ArgumentException
                or InvalidOperationException or System.ArgumentException)
            {
                return false;
            }
        return true;
    }

    /// <summary>
    /// The list holds factories, not solids. Nothing is built until a caller invokes one, and each
    /// call makes a new solid that the caller must dispose.
    /// </summary>
    private static IEnumerable<Func<Solid?>> HostHoles(Wall patchWall, Wall host) => [
        .. HostInsertsCuttingThroughJoin(patchWall, host)
            .Select(insert => new Func<Solid?>(() => HostVoid(insert, host, patchWall))),
        .. HostWallOpenings(host).Select(
            opening => new Func<Solid?>(() =>
            {
                var hole = OpeningHole(opening, host);
                return hole is null
                    ? null
                    : Swept(hole, host.Orientation, host, patchWall);
            })),
    ];

    // Open wall hosts have no door/window insert, but FennoRa still cuts them.
    // Every hole must be accounted for before geometry checks may skip both base
    // layers at a shared butt join: another writer may own the uncut end, or a
    // foundation boundary may need exactly this retained body.
    internal static IReadOnlyList<(XYZ Min, XYZ Max)> UncutHostWallOpenings(
        Wall patchWall,
        Wall host)
    {
        // Returns an empty list when either wall lacks a straight location line or the patch has
        // no bounding box. Unreportable holes and a patch without a positive solid throw instead.
        var frame = FinishFrame.Of(patchWall, host);
        if (frame is null) return [];
        var solid = patchWall.get_Geometry(new Options())?.OfType<Solid>()
            .FirstOrDefault(solid => solid.Volume > 0)
            ?? throw new System.InvalidOperationException("the finish has no solid to cut");
        var corners = new List<(XYZ, XYZ)>();
        foreach (var (opening, wantedCut) in HostOpeningCuts(patchWall, host, frame))
        {
            var hole = OpeningHole(opening, host)
                ?? throw new System.InvalidOperationException(
                    $"Revit does not report the hole of wall opening {opening.Id.Value}");
            using var body = Swept(hole, host.Orientation, host, patchWall)
                ?? throw new System.InvalidOperationException(
                    $"Revit does not report the hole of wall opening {opening.Id.Value}");
            using var cut = BooleanOperationsUtils.ExecuteBooleanOperation(
                solid,
                body,
                BooleanOperationsType.Intersect);
            // Material left inside the swept hole (above the same relative tolerance as Refusal)
            // means the patch is not yet cut there. The clipped rectangle is then stored as world
            // min/max corners via frame.At.
            if ((cut?.Volume ?? 0.0) > System.Math.Max(1e-9, solid.Volume * 1e-5))
                corners.Add((
                    frame.At(wantedCut.StartStation, wantedCut.Bottom),
                    frame.At(wantedCut.EndStation, wantedCut.Top)));
        }
        return corners;
    }

    /// <summary>
    /// Sorts the patch wall's own FennoRa-marked openings. One whose recorded and live boxes are
    /// missing or differ by more than tolerance is Stale. One with matching boxes and a two-point
    /// boundary for which IsStale returns true against the wanted host cuts is Owned. Any other
    /// lands in neither list.
    /// </summary>
    internal static (
        IReadOnlyList<Opening> Owned,
        IReadOnlyList<Opening> Stale) OwnedFinishCuts(
            Wall patchWall,
            Wall host)
    {
        var frame = FinishFrame.Of(patchWall, host);
        if (frame is null)
            return ([], []);
        var wanted = HostOpeningCuts(patchWall, host, frame)
            .Select(pair => pair.Rect)
            .ToArray();
        var tolerance = RevitLengthUnits.ToFeet(1e-4);
        var owned = new List<Opening>();
        var stale = new List<Opening>();
        foreach (var opening in HostWallOpenings(patchWall)
            .Where(FennoRaFinishCutMark.IsOwned))
        {
            if (!(FennoRaFinishCutMark.RecordedBox(opening) is { } recorded &&
                FennoRaFinishCutMark.LiveBox(opening) is { } live &&
                live.Matches(recorded, tolerance)))
            {
                stale.Add(opening);
                continue;
            }
            if (opening.BoundaryRect is [var left, var right] &&
                FinishCutThroughWallOpening.IsStale(
                    frame.Rect(left, right),
                    wanted,
                    tolerance))
                owned.Add(opening);
        }
        return (owned, stale);
    }

    /// <summary>
    /// Lazy iterator, so the throw for an unreportable hole happens during enumeration. Only
    /// openings whose rectangle still overlaps the patch span after clipping are yielded.
    /// </summary>
    private static IEnumerable<(Opening, WallFaceRect Rect)> HostOpeningCuts(
        Wall patchWall,
        Wall host,
        FinishFrame frame)
    {
        foreach (var opening in HostWallOpenings(host))
        {
            var hole = OpeningHole(opening, host)
                ?? throw new System.InvalidOperationException(
                    $"Revit does not report the hole of wall opening {opening.Id.Value}");
            // The hole is four lines, so each line's start point gives the four corners.
            var corners = hole.Select(curve => curve.GetEndPoint(0)).ToArray();
            if (FinishCutThroughWallOpening.Clip(
                frame.Rect(corners),
                frame.Finish,
                noise: RevitLengthUnits.ToFeet(1e-4)) is { } part)
                yield return (opening, part);
        }
    }

    /// <summary>
    /// Keeps only rectangular Opening elements found by FindInserts that are hosted on this wall,
    /// not inserts of other walls it joins.
    /// </summary>
    private static IEnumerable<Opening> HostWallOpenings(Wall host) =>
        host.FindInserts(true, false, false, false)
            .Select(host.Document.GetElement)
            .OfType<Opening>()
            .Where(opening => opening.Host?.Id == host.Id);

    /// <summary>
    /// Null for non-rectangular openings or a host without a straight line. The two boundary points
    /// give the diagonal. With wall direction X and boundary (0,0,1) to (2,0.3,3), along=(2,0,0)
    /// and rise=(0,0,2). The 0.3 offset across the wall is dropped, so the loop lies in a vertical
    /// plane through the first point.
    /// </summary>
    private static CurveLoop? OpeningHole(Opening opening, Wall host)
    {
        if (!opening.IsRectBoundary || opening.BoundaryRect is not { Count: 2 }
            || host.Location is not LocationCurve
            {
                Curve: Line { Direction: var wallDirection },
            })
            return null;
        var boundary = opening.BoundaryRect;
        var delta = boundary[1] - boundary[0];
        var along = wallDirection * delta.DotProduct(wallDirection);
        var rise = XYZ.BasisZ * delta.Z;
        if (along.IsZeroLength() || rise.IsZeroLength()) return null;
        var corners = new[] { boundary[0], boundary[0] + along,
            boundary[0] + along + rise, boundary[0] + rise };
        return CurveLoop.Create(
            corners
                .Select((corner, index) => Line.CreateBound(
                    corner,
                    corners[(index + 1) % corners.Length]))
                .ToList());
    }

    /// <summary>
    /// Searches the patch wall's inserts, including shadows and embedded ones, but keeps only
    /// family instances hosted on the host. These are the host cuts that reach through the join
    /// into the patch.
    /// </summary>
    private static IEnumerable<FamilyInstance> HostInsertsCuttingThroughJoin(
        Wall patchWall,
        Wall host) => patchWall.FindInserts(true, true, true, true)
        .Select(patchWall.Document.GetElement)
        .OfType<FamilyInstance>()
        .Where(insert => insert.Host?.Id == host.Id);

    private static Solid? HostVoid(FamilyInstance insert, Wall host, Wall patchWall)
    {
        var hole = ExporterIFCUtils.GetInstanceCutoutFromWall(
            host.Document,
            host,
            insert,
            out var cut);
        // Null when the IFC utility gives no cutout loop, no cut direction, or a zero-length
        // direction.
        return hole is not null && cut is not null && !cut.IsZeroLength()
            ? Swept(hole, cut, host, patchWall)
            : null;
    }

    /// <summary>
    /// Extrudes the hole loop symmetrically about its plane, far enough to pass through both walls.
    /// Null if the patch has no bounding box; if the host has none, the patch box is used twice.
    /// </summary>
    private static Solid? Swept(
        CurveLoop hole,
        XYZ cut,
        Wall host,
        Wall patchWall)
    {
        var box = patchWall.get_BoundingBox(null);
        if (box is null) return null;
        var direction = cut.Normalize();
        var anchor = hole.First().GetEndPoint(0);
        // halfThickness is the largest distance along the cut from the hole plane to any of the 16
        // box corners, plus one foot. Corners within 0.4 ft give 1.4, so the body spans -1.4 to
        // +1.4.
        var halfThickness = Corners(box)
            .Concat(Corners(host.get_BoundingBox(null) ?? box))
            .Max(corner => System.Math.Abs((corner - anchor).DotProduct(direction))) + 1;
        var through = CurveLoop.CreateViaTransform(
            hole,
            Transform.CreateTranslation(direction * -halfThickness));
        if (!through.IsCounterclockwise(direction)) through.Flip();
        return GeometryCreationUtilities.CreateExtrusionGeometry(
            [through],
            direction,
            2 * halfThickness);
    }

    /// <summary>
    /// The eight corners of the box, taken from Min and Max as given.
    /// </summary>
    private static IEnumerable<XYZ> Corners(BoundingBoxXYZ box) =>
        new[] { box.Min.X, box.Max.X }.SelectMany(
            x => new[] { box.Min.Y, box.Max.Y },
            (x, y) => (x, y))
            .SelectMany(
                _ => new[] { box.Min.Z, box.Max.Z },
                (a, z) => new XYZ(a.x, a.y, z));

    // Finish-cut target in wall-length coordinates: station along the wall from
    // the path start, with Z in API feet.
    private sealed record FinishFrame(XYZ Origin, XYZ Along, WallFaceRect Finish)
    {
        internal static FinishFrame? Of(Wall patchWall, Wall host)
        {
            // All three patterns must hold, otherwise no frame exists and callers return empty
            // results.
            if (host.Location is not LocationCurve { Curve: Line path }
                || patchWall.get_BoundingBox(null) is not { } box
                || patchWall.Location is not LocationCurve { Curve: Line finish })
                return null;
            var origin = path.GetEndPoint(0);
            var along = path.Direction;
            double Station(XYZ point) => (point - origin).DotProduct(along);
            // The finish rectangle uses the patch's endpoint stations in the patch's own order,
            // with the patch bounding box for bottom and top.
            return new(origin, along, new(
                Station(finish.GetEndPoint(0)),
                Station(finish.GetEndPoint(1)),
                box.Min.Z,
                box.Max.Z));
        }

        /// <summary>
        /// Signed distance from the host path start along its unit direction; points before the
        /// start get negative stations.
        /// </summary>
        internal double Station(XYZ point) => (point - Origin).DotProduct(Along);

        /// <summary>
        /// Axis-aligned bounds in station/Z of any number of points, used both for hole corners and
        /// for two-point opening boundaries.
        /// </summary>
        internal WallFaceRect Rect(params XYZ[] corners) => new(
            corners.Min(Station),
            corners.Max(Station),
            corners.Min(c => c.Z),
            corners.Max(c => c.Z));

        /// <summary>
        /// Turns station back into plan XY on the host line and takes Z as given. With origin
        /// (10,0,0), along (0,1,0), station 3 and z 2, the result is (10,3,2).
        /// </summary>
        internal XYZ At(double station, double z) => new(
            Origin.X + Along.X * station,
            Origin.Y + Along.Y * station,
            z);
    }
}
