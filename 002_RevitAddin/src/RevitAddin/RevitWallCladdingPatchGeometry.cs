/*
 * Measures a cladding patch wall against its host and reads the host's placement frame from Revit.
 * ReadFrame turns a basic wall with a line or arc axis, or a column face through the column
 * geometry class, into a WallPatchHostFrame in meters. When a previously written frame is
 * supplied, that frame is settled against the wall's end joins. TryMeasure builds one
 * MeasurementContext from the explicit arguments and the patch wall's stored JSON and host unique
 * id parameters. It then takes the circular path when the frame carries an arc middle and the
 * straight path otherwise. The straight path reads the patch axis and bounding boxes, measures the
 * axis, rebuilds the patch body from its profile sketch or as a rectangle, and accepts the patch
 * only when the body match reports no refusal.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

internal static class RevitWallCladdingPatchGeometry
{
    /// <summary>
    /// Returns null unless the wall is basic with a line or arc axis and its level id resolves to a
    /// Level. Only plan X and Y of the endpoints are kept. Missing key-reference or base-offset
    /// parameters read as 0. A wall type without a compound structure yields no layers and null
    /// shell counts.
    /// </summary>
    internal static WallPatchHostFrame? ReadFrame(Wall host)
    {
        if (ReadBasicAxis(host) is not { } axis
            || host.Document.GetElement(host.LevelId) is not Level level)
            return null;
        // The compound structure is disposed when the method returns, so its layers and shell
        // counts must be read before then, as the constructor arguments below do.
        using var structure = host.WallType.GetCompoundStructure();
        var start = axis.GetEndPoint(0);
        var end = axis.GetEndPoint(1);
        // The positional arguments are the axis endpoints, width, location-line reference, flip,
        // level elevation and base offset, with every length converted from Revit feet to meters.
        // Then come the layers, the shell counts and the arc middle, which stays null for a
        // straight axis.
        return new(
            RevitCreatorSupport.Meters(start.X), RevitCreatorSupport.Meters(start.Y),
            RevitCreatorSupport.Meters(end.X), RevitCreatorSupport.Meters(end.Y),
            RevitCreatorSupport.Meters(host.Width),
            WallLocationLineMapping.ToDslReference(ReadInteger(
                host, BuiltInParameter.WALL_KEY_REF_PARAM)),
            host.Flipped,
            RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
            RevitCreatorSupport.Meters(
                ReadDouble(host, BuiltInParameter.WALL_BASE_OFFSET)),
            new(ReadLayers(structure)
                .Select(layer => ReadLayer(host.Document, layer)).ToArray()),
            ReadShellCounts(structure),
            ReadArcMiddle(axis),
            null,
            false);
    }

    /// <summary>
    /// Eligibility gate: only a basic wall with a linear or circular axis
    /// may ever be measured. A spline, an ellipse, or any other non-linear
    /// basic curve has no faithful retained-boundary model — sampling it
    /// would relabel an irregular curve as a polygon, so it is refused here,
    /// before any measurement runs.
    /// </summary>
    private static Curve? ReadBasicAxis(Wall host)
        => host.WallType.Kind != WallKind.Basic ? null : ReadSupportedAxis(host);

    /// <summary>
    /// Only Line and Arc pass; any other curve type, or a wall whose location is not a curve,
    /// yields null.
    /// </summary>
    private static Curve? ReadSupportedAxis(Wall host)
    {
        var axis = ReadAxis(host);
        return axis is Line or Arc ? axis : null;
    }

    private static Curve? ReadAxis(Wall host) => (host.Location as LocationCurve)?.Curve;

    /// <summary>
    /// A parameter missing from the element reads as 0 here and in ReadDouble. An absent key
    /// reference therefore maps as reference 0, and an absent base offset as no offset.
    /// </summary>
    private static int ReadInteger(Element element, BuiltInParameter parameter)
        => element.get_Parameter(parameter)?.AsInteger() ?? 0;

    private static double ReadDouble(Element element, BuiltInParameter parameter)
        => element.get_Parameter(parameter)?.AsDouble() ?? 0;

    /// <summary>
    /// Looks the parameter up by name and returns null when the element has no such parameter.
    /// </summary>
    private static string? ReadText(Element element, string parameter)
        => element.LookupParameter(parameter)?.AsString();

    /// <summary>
    /// A null structure gives an empty list, so the frame carries zero layers rather than failing.
    /// </summary>
    private static System.Collections.Generic.IList<CompoundStructureLayer> ReadLayers(
        CompoundStructure? structure)
        => structure?.GetLayers()
            ?? new System.Collections.Generic.List<CompoundStructureLayer>();

    /// <summary>
    /// Both counts stay null, rather than zero, when there is no compound structure.
    /// </summary>
    private static StatedShellCounts ReadShellCounts(CompoundStructure? structure) => new(
        structure?.GetNumberOfShellLayers(ShellLayerType.Exterior),
        structure?.GetNumberOfShellLayers(ShellLayerType.Interior));

    /// <summary>
    /// An unresolved material gives an empty name before RevitName.FromDsl, and a layer function
    /// with no mapping gives an empty function string.
    /// </summary>
    private static MaterialLayerSpec ReadLayer(
        Document document, CompoundStructureLayer layer)
        => new(
            RevitName.FromDsl(document.GetElement(layer.MaterialId)?.Name ?? ""),
            RevitCreatorSupport.Meters(layer.Width),
            MaterialLayerFunctionMapping.ToDslFunction(
                (int)layer.Function) ?? "",
            null);

    private static PointXYZ? ReadArcMiddle(Curve axis)
        => axis is Arc
            ? ArcMiddle(axis)
            : null;

    /// <summary>
    /// Sample the axis at its normalized parameter midpoint. An arc's middle is a
    /// projection onto the curve, not the perpendicular bisector of the
    /// chord, so bisector construction would invent a second model. Only the
    /// plan projection is retained.
    /// </summary>
    private static PointXYZ ArcMiddle(Curve axis)
    {
        // Normalized parameter 0.5 is halfway along the arc's parameter range whichever way the
        // arc runs. The sample's Z is replaced with 0.
        var sample = axis.Evaluate(0.5, normalized: true);
        return new(
            RevitLengthUnits.ToMeters(sample.X), RevitLengthUnits.ToMeters(sample.Y), 0);
    }

    /// <summary>
    /// The live frame is read first, and if that read fails the result is null whatever was
    /// written. For a wall, each end's join state comes from the live location curve and is passed
    /// to WallPatchJoinedHostFrame.Settle together with the written and measured frames.
    /// </summary>
    internal static WallPatchHostFrame? ReadFrame(
        Element host, WallCladdingPatchSpec? patch, WallPatchHostFrame? written)
    {
        var measured = ReadFrame(host, patch);
        if (measured is null) return null;
        // Only a wall host whose frame was already written earns the
        // stability promotion. A host that has never been written (written is
        // null) or one that is not a wall reads back its raw per-joint facts.
        return written is null || host is not Wall wall || wall.Location is not LocationCurve location
            ? measured
            : WallPatchJoinedHostFrame.Settle(
                written, measured,
                EndsOnJoinedWall(wall, location, 0), EndsOnJoinedWall(wall, location, 1));
    }

    /// <summary>
    /// An end counts as joined when some other wall at that join has a location curve passing
    /// within WallPatchHostFrame.EndpointToleranceMeters of the end point. The host itself is
    /// excluded, and the distance is converted from feet to meters before the comparison.
    /// </summary>
    private static bool EndsOnJoinedWall(Wall host, LocationCurve location, int end)
    {
        var point = location.Curve.GetEndPoint(end);
        return location.get_ElementsAtJoin(end).Cast<Element>()
            .OfType<Wall>().Any(neighbor =>
                neighbor.Id != host.Id
                && neighbor.Location is LocationCurve other
                && RevitCreatorSupport.Meters(other.Curve.Distance(point))
                    <= WallPatchHostFrame.EndpointToleranceMeters);
    }

    /// <summary>
    /// A wall always goes through the wall reader. A family instance is read only when the patch
    /// names a column face, so a column with no patch or no face, and any other element type,
    /// yields null.
    /// </summary>
    internal static WallPatchHostFrame? ReadFrame(
        Element host, WallCladdingPatchSpec? patch)
        => host switch
        {
            Wall wall => ReadFrame(wall),
            FamilyInstance column when patch?.ColumnFace is { } columnFace
                => RevitColumnCladdingGeometry.ReadFrame(column, columnFace),
            _ => null,
        };

    /// <summary>
    /// Retained evidence outranks the live host: an explicit patch wins over
    /// the patch's stored source JSON, and a supplied measure frame wins over
    /// one read from the current host.
    /// </summary>
    internal static bool TryMeasure(
        Wall patchWall,
        out Element? hostWall,
        out WallCladdingPatchSpec? patch,
        Element? explicitHost = null,
        string? explicitFace = null,
        WallCladdingPatchSpec? explicitPatch = null,
        WallPatchHostFrame? measureFrame = null,
        WallPatchHostFrame? writtenFrame = null)
        => TryMeasure(patchWall, out hostWall, out patch, out _,
            explicitHost, explicitFace, explicitPatch, measureFrame, writtenFrame);

    /// <summary>
    /// All three outputs are reset first, so a false return leaves them null except where a body
    /// check set a refusal. The arc middle alone picks the route: with it the circular path runs,
    /// and without it the straight path runs, including when the frame is null, and its
    /// prerequisite check then decides.
    /// </summary>
    internal static bool TryMeasure(
        Wall patchWall,
        out Element? hostWall,
        out WallCladdingPatchSpec? patch,
        out CladdingBodyRefusal? bodyRefusal,
        Element? explicitHost = null,
        string? explicitFace = null,
        WallCladdingPatchSpec? explicitPatch = null,
        WallPatchHostFrame? measureFrame = null,
        WallPatchHostFrame? writtenFrame = null)
    {
        hostWall = null;
        patch = null;
        bodyRefusal = null;
        var context = ReadContext(
            patchWall, explicitHost, explicitFace, explicitPatch,
            measureFrame, writtenFrame);
        if (context.Frame is { PointOnArcMeters: not null })
            return TryMeasureCircular(patchWall, context, out hostWall, out patch, out bodyRefusal);
        // A null host geometry means the straight prerequisites failed and were already logged.
        var geometry = ReadHostGeometry(patchWall, context);
        return geometry is not null
            && TryMeasureStraight(patchWall, geometry, context, out hostWall, out patch, out bodyRefusal);
    }

    private static MeasurementContext ReadContext(
        Wall wall,
        Element? explicitHost,
        string? explicitFace,
        WallCladdingPatchSpec? explicitPatch,
        WallPatchHostFrame? measureFrame,
        WallPatchHostFrame? writtenFrame)
    {
        // The stored patch, parsed from the wall's JSON text parameter, is kept separately. An
        // explicit patch replaces it only as retained evidence, while the stored copy still feeds
        // cut-evidence retention in the straight path.
        var stored = ReadSourcePatch(wall);
        var retained = explicitPatch ?? stored;
        return ReadHostContext(wall, ResolveHost(wall, explicitHost),
            retained, stored, measureFrame, explicitFace, writtenFrame);
    }

    private static MeasurementContext ReadHostContext(
        Wall wall, Element? host, WallCladdingPatchSpec? retained,
        WallCladdingPatchSpec? stored, WallPatchHostFrame? measureFrame,
        string? explicitFace, WallPatchHostFrame? writtenFrame)
    {
        // A supplied measure frame skips the host read entirely. Otherwise the frame comes from
        // the resolved host and is null when no host resolves.
        var frame = measureFrame ?? ReadAvailableFrame(host, retained, writtenFrame);
        // The face text parameter joins the explicit face and the retained patch in choosing
        // separate straight and circular faces.
        var textFace = ReadText(wall, "FennoRa_CoveringPatch_Face");
        return new(host, frame, retained, stored,
            CladdingPatchMeasurement.StraightFace(retained, explicitFace, textFace),
            CladdingPatchMeasurement.CircularFace(retained, explicitFace, textFace));
    }

    internal static Element? PatchHost(Wall wall) => ResolveHost(wall, explicitHost: null);

    /// <summary>
    /// An explicit host wins; otherwise the host is looked up by the unique id stored on the patch
    /// wall. A blank or missing value gives null, as does a stored id that no longer resolves in
    /// the document.
    /// </summary>
    private static Element? ResolveHost(Wall wall, Element? explicitHost)
    {
        if (explicitHost is not null) return explicitHost;
        var stored = ReadText(wall, "FennoRa_CoveringPatch_HostUniqueId");
        return string.IsNullOrWhiteSpace(stored)
            ? null
            : wall.Document.GetElement(stored);
    }

    private static WallPatchHostFrame? ReadAvailableFrame(
        Element? host, WallCladdingPatchSpec? patch, WallPatchHostFrame? written)
        => host is null ? null : ReadFrame(host, patch, written);

    /// <summary>
    /// The circle-only retainer. Eligibility comes from
    /// <see cref="CladdingPatchMeasurement"/>; generation comes from
    /// <see cref="RevitCircularCladdingGeometry"/>. Nothing straight runs
    /// here.
    /// </summary>
    private static bool TryMeasureCircular(
        Wall wall,
        MeasurementContext context,
        out Element? host,
        out WallCladdingPatchSpec? patch,
        out CladdingBodyRefusal? bodyRefusal)
    {
        host = null;
        patch = null;
        bodyRefusal = null;
        // When the gate refuses, false returns with every output null and nothing is logged here.
        if (!CladdingPatchMeasurement.CanMeasureCircular(
                context.Frame, context.Retained, context.Host is not null,
                wall.Flipped, context.CircularFace)) return false;
        patch = RevitCircularCladdingGeometry.Measure(
            wall, context.Host!, context.Frame!, context.Retained, out bodyRefusal);
        // The host is reported only alongside a measured patch, but a null patch may still come
        // with a body refusal from Measure.
        host = patch is null ? null : context.Host;
        return patch is not null;
    }

    private static bool TryMeasureStraight(
        Wall wall,
        HostGeometry geometry,
        MeasurementContext context,
        out Element? host,
        out WallCladdingPatchSpec? patch,
        out CladdingBodyRefusal? bodyRefusal)
    {
        host = null;
        patch = null;
        // Patch endpoints, orientation and width are passed in Revit feet, because Vector copies
        // coordinates without unit conversion.
        var measured = CladdingPatchMeasurement.MeasureStraight(
            geometry.Frame,
            context.StraightFace,
            Vector(geometry.PatchAxis.GetEndPoint(0)),
            Vector(geometry.PatchAxis.GetEndPoint(1)),
            Vector(wall.Orientation),
            wall.Width);
        if (measured is null)
        {
            Log.Warning(
                "cladding measurement refused patch={PatchId} host={HostId} stage=straight_axis frame={@Frame} face={Face} startFeet={@Start} endFeet={@End} orientation={@Orientation} widthFeet={Width}",
                wall.Id.Value, geometry.Host.Id.Value, geometry.Frame, context.StraightFace,
                Vector(geometry.PatchAxis.GetEndPoint(0)),
                Vector(geometry.PatchAxis.GetEndPoint(1)),
                Vector(wall.Orientation), wall.Width);
            // An axis refusal is not a body refusal, so bodyRefusal stays null and the caller sees
            // only false.
            bodyRefusal = null;
            return false;
        }
        if (!TryReadMeasuredBody(
            wall, geometry, measured,
            out var outline, out var openings, out bodyRefusal)) return false;
        host = geometry.Host;
        // The patch's vertical extent comes from the patch wall's bounding box Z range, not from
        // the host.
        patch = measured.ToPatch(
            geometry.PatchBounds.Min.Z,
            geometry.PatchBounds.Max.Z, outline, openings,
            context.Retained);
        // Cut evidence is carried over from the patch stored on the wall, not from an explicit
        // patch argument.
        patch = CladdingSurfacePlan.RetainMeasuredCutEvidence(patch, context.Stored);
        return true;
    }

    /// <summary>
    /// Vector and Native copy X, Y and Z unchanged between the Revit and core types, so both sides
    /// hold feet here.
    /// </summary>
    private static Vec3 Vector(XYZ point) => new(point.X, point.Y, point.Z);

    private static XYZ Native(Vec3 point) => new(point.X, point.Y, point.Z);

    private static bool TryReadMeasuredBody(
        Wall wall,
        HostGeometry geometry,
        CladdingMeasuredAxis measured,
        out EquatableArray<PointXY> outline,
        out EquatableArray<WallPatchRing> openings,
        out CladdingBodyRefusal? bodyRefusal)
    {
        outline = default; openings = default; bodyRefusal = null;
        // Host-local coordinates make the extrusion independent of the
        // host's absolute plan position. The width axis is the measured
        // outward normal; the run axis is the measured tangent.
        var sketch = ReadSketch(wall);
        var origin = Native(measured.OriginFeet);
        var tangent = Native(measured.Tangent);
        var outward = Native(measured.Outward);
        // With no profile sketch, the body is the rectangle between the measured run start and end
        // and the near and far faces, extruded over the patch bounding box height. Success means
        // the body match returned no refusal.
        if (sketch is null)
        {
            bodyRefusal = RectangularSolidRefusal(
                wall, geometry.Host,
                origin, tangent, outward,
                measured.StartFeet, measured.EndFeet,
                measured.NearFeet, measured.FarFeet,
                geometry.PatchBounds.Min.Z,
                geometry.PatchBounds.Max.Z);
            return bodyRefusal is null;
        }
        // A profile that fails to read is logged and refused with bodyRefusal left null.
        if (!TryReadProfile(sketch, origin, tangent, outward, measured.CenterFeet,
                measured.HostBaseFeet, CladdingPatchMeasurement.ToleranceFeet,
                out outline, out openings))
        {
            Log.Warning(
                "cladding measurement refused patch={PatchId} host={HostId} stage=profile sketch={SketchId} axis={@Axis}",
                wall.Id.Value, geometry.Host.Id.Value, sketch.Id.Value, measured);
            return false;
        }
        return HasProfileSolid(
            wall, geometry.Host,
            outline, openings, origin, tangent,
            outward, measured.NearFeet,
            measured.FarFeet,
            measured.HostBaseFeet,
            out bodyRefusal);
    }

    /// <summary>
    /// Takes the wall's first dependent Sketch. With none, the invalid id resolves to no element
    /// and the result is null, which selects the rectangular body.
    /// </summary>
    private static Sketch? ReadSketch(Wall wall)
    {
        var id = wall.GetDependentElements(new ElementClassFilter(typeof(Sketch))).FirstOrDefault() ?? ElementId.InvalidElementId;
        return wall.Document.GetElement(id) as Sketch;
    }

    private static WallCladdingPatchSpec? ReadSourcePatch(Wall wall)
        => CladdingPatchMeasurement.ReadSourcePatch(ReadText(wall, "FennoRa_CoveringPatch_Json"));

    /// <summary>
    /// The host axis is rebuilt in feet at Z 0 from the frame's meter endpoints rather than read
    /// from the host. A supplied or settled frame therefore governs the straight measurement.
    /// </summary>
    private static HostGeometry? ReadHostGeometry(
        Wall patchWall,
        MeasurementContext context)
    {
        var readback = ReadHostSample(patchWall, context.Host);
        // Each prerequisite reaches CanReadStraight as its own value: the frame, host presence,
        // whether the patch wall is its own host, basic wall kind, a line patch axis and both
        // bounding boxes. The same values are logged on refusal.
        if (!CladdingPatchMeasurement.CanReadStraight(
            context.Frame,
            context.Host is not null,
            SameElement(context.Host, patchWall),
            patchWall.WallType.Kind == WallKind.Basic,
            readback.PatchAxis is not null,
            readback.HostBounds is not null,
            readback.PatchBounds is not null))
        {
            Log.Warning(
                "cladding measurement refused patch={PatchId} host={HostId} stage=straight_prerequisites frame={@Frame} wallKind={WallKind} straightAxis={StraightAxis} hostBounds={HostBounds} patchBounds={PatchBounds}",
                patchWall.Id.Value, context.Host?.Id.Value, context.Frame, patchWall.WallType.Kind,
                readback.PatchAxis is not null, readback.HostBounds is not null,
                readback.PatchBounds is not null);
            return null;
        }
        var frame = context.Frame!;
        var axis = Line.CreateBound(
            new(RevitLengthUnits.ToFeet(frame.StartXMeters),
                RevitLengthUnits.ToFeet(frame.StartYMeters), 0),
            new(RevitLengthUnits.ToFeet(frame.EndXMeters),
                RevitLengthUnits.ToFeet(frame.EndYMeters), 0));
        return new(context.Host!, axis,
            readback.PatchAxis!, readback.HostBounds!, readback.PatchBounds!, frame);
    }

    /// <summary>
    /// Bounding boxes are read with a null view, so they are model boxes; the host's box is null
    /// when there is no host.
    /// </summary>
    private static NativeHostSample ReadHostSample(
        Wall patch, Element? host)
        => new(ReadPatchLine(patch), ReadBounds(host), patch.get_BoundingBox(null));

    private static BoundingBoxXYZ? ReadBounds(Element? element) => element?.get_BoundingBox(null);

    /// <summary>
    /// An arc or any other non-line patch axis reads as null, which the straight prerequisites then
    /// see as missing.
    /// </summary>
    private static Line? ReadPatchLine(Wall wall)
        => (wall.Location as LocationCurve)?.Curve as Line;

    private static bool SameElement(Element? host, Wall patch)
        => host is not null && host.Id == patch.Id;

    /// <summary>
    /// Each loop keeps the start point of each edge, so a closed loop of n lines gives n vertices.
    /// Every edge must be a line whose start lies within toleranceFeet of the plane at centerFeet
    /// along outward from hostStart. A vertex becomes the run along tangent and the height above
    /// hostBaseFeet, both in meters. With hostStart (0,0,0), tangent (1,0,0), outward (0,1,0),
    /// centerFeet 0.5 and hostBaseFeet 1, a start at (10, 0.5, 3) feet maps to (3.048, 0.6096).
    /// </summary>
    private static bool TryReadProfile(
        Sketch sketch, XYZ hostStart, XYZ tangent, XYZ outward,
        double centerFeet, double hostBaseFeet, double toleranceFeet,
        out EquatableArray<PointXY> outline, out EquatableArray<WallPatchRing> openings)
    {
        outline = default;
        openings = default;
        var loops = new System.Collections.Generic.List<
            System.Collections.Generic.IReadOnlyList<PointXY>>();
        foreach (CurveArray loop in sketch.Profile.Cast<CurveArray>())
        {
            var points = new System.Collections.Generic.List<PointXY>();
            foreach (Line curve in loop.Cast<Curve>().Select(item => item as Line))
            {
                if (curve is null) return false;
                var delta = curve.GetEndPoint(0) - hostStart;
                if (Math.Abs(delta.DotProduct(outward) - centerFeet) > toleranceFeet) return false;
                points.Add(new(RevitCreatorSupport.Meters(delta.DotProduct(tangent)),
                    RevitCreatorSupport.Meters(curve.GetEndPoint(0).Z - hostBaseFeet)));
            }
            // A loop with fewer than three vertices or near-zero area, measured in square meters,
            // refuses the whole profile rather than being skipped.
            if (points.Count < 3 || Math.Abs(SignedArea(points)) < 1e-8) return false;
            loops.Add(points);
        }
        // Loops are lifted to Z 0 so WallElevationProfileUpdate.SplitBoundary can separate the
        // outer boundary from the hole rings. Getting no boundary refuses the profile.
        var perimeters = new System.Collections.Generic.List<PointXYZ[]>();
        perimeters.AddRange(loops.Select(ring => ring.Select(p => new PointXYZ(p.X, p.Y, 0)).ToArray()));
        var (boundary, holes) = WallElevationProfileUpdate.SplitBoundary(perimeters);
        if (boundary is null) return false;
        var native = new System.Collections.Generic.List<PointXY>();
        native.AddRange(boundary.Select(ToPlane));
        outline = new(native);
        // Each hole becomes a WallPatchRing in the same run-height plane as the outline.
        openings = new([.. holes.Select(ring =>
        {
            var vertices = new System.Collections.Generic.List<PointXY>();
            vertices.AddRange(ring.Select(ToPlane));
            return new WallPatchRing(new EquatableArray<PointXY>(vertices));
        })]);
        return true;
    }

    private static PointXY ToPlane(PointXYZ point) => new(point.X, point.Y);

    /// <summary>
    /// Shoelace formula, where counterclockwise rings give positive area. For the unit square
    /// (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and 0, summing to 2, which halves to 1.
    /// </summary>
    private static double SignedArea(System.Collections.Generic.IReadOnlyList<PointXY> points)
    {
        var area = 0.0;
        for (var index = 0; index < points.Count; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            area += current.X * next.Y - next.X * current.Y;
        }
        return area / 2;
    }

    /// <summary>
    /// Refuse a profile whose outline area, less its openings, is not
    /// positive. Otherwise extrude the outline from the near face to the far
    /// face, subtract each opening, and match that body against the host.
    /// </summary>
    private static bool HasProfileSolid(
        Wall wall, Element host, System.Collections.Generic.IReadOnlyList<PointXY> outline,
        System.Collections.Generic.IReadOnlyList<WallPatchRing> openings,
        XYZ origin, XYZ tangent, XYZ outward, double nearFace, double farFace,
        double hostBaseFeet, out CladdingBodyRefusal? bodyRefusal)
    {
        bodyRefusal = null;
        // Areas are compared by magnitude, so winding does not matter. An outline of 2 m² with
        // openings totalling 2 m² refuses with bodyRefusal still null.
        if (Math.Abs(SignedArea(outline)) - openings.Sum(
                ring => Math.Abs(SignedArea(ring.Vertices)))
            <= 0) return false;
        // The body is built lazily inside the delegate. The outline is extruded, then each
        // opening's extrusion is subtracted in turn by Revit boolean difference.
        bodyRefusal = RevitCladdingBodyMatch.Refusal(
            wall, host,
            () => System.Linq.Enumerable.Aggregate(
                openings,
                Extrude(outline),
                (body, opening) => BooleanOperationsUtils.ExecuteBooleanOperation(
                    body, Extrude(opening.Vertices), BooleanOperationsType.Difference)));
        return bodyRefusal is null;

        // Maps a profile point back to model feet: the plan origin, plus the run along the
        // tangent, shifted to the near face along outward, and raised to the host base plus the
        // point's height.
        XYZ Effective(PointXY point) => new XYZ(origin.X, origin.Y, 0)
            + tangent * RevitCreatorSupport.Feet(point.X)
            + outward * nearFace
            + XYZ.BasisZ * (hostBaseFeet + RevitCreatorSupport.Feet(point.Y));
        // The extrusion runs along outward by farFace minus nearFace, so the body spans from the
        // near face to the far face.
        Solid Extrude(System.Collections.Generic.IReadOnlyList<PointXY> ring)
            => RevitCladdingBodyMatch.Extrude(
                [.. ring.Select(Effective)], outward,
                farFace - nearFace);
    }

    private static CladdingBodyRefusal? RectangularSolidRefusal(
        Wall wall, Element host,
        XYZ origin, XYZ tangent, XYZ outward,
        double startRun, double endRun, double nearFace, double farFace,
        double bottom, double top)
    {
        // Corners sit at the bottom elevation, and the origin's own Z is ignored.
        XYZ Point(double run, double face) =>
            new XYZ(origin.X, origin.Y, bottom)
            + tangent * run
            + outward * face;
        // The footprint is the start and end run by the near and far face, extruded upward by top
        // minus bottom.
        return RevitCladdingBodyMatch.Refusal(
            wall, host,
            () => RevitCladdingBodyMatch.Extrude(
                [Point(startRun, nearFace), Point(endRun, nearFace),
                    Point(endRun, farFace), Point(startRun, farFace)],
                XYZ.BasisZ, top - bottom));
    }

    /// <summary>
    /// HostAxis is the frame-derived line built in ReadHostGeometry, and PatchAxis is the patch
    /// wall's own location line.
    /// </summary>
    private sealed record HostGeometry(
        Element Host, Line HostAxis, Line PatchAxis,
        BoundingBoxXYZ HostBounds, BoundingBoxXYZ PatchBounds, WallPatchHostFrame Frame);

    /// <summary>
    /// The host, frame, retained and stored patches and both faces are resolved once per TryMeasure
    /// call and shared by both measurement paths.
    /// </summary>
    private sealed record MeasurementContext(
        Element? Host,
        WallPatchHostFrame? Frame,
        WallCladdingPatchSpec? Retained,
        WallCladdingPatchSpec? Stored,
        string? StraightFace, string? CircularFace);

    /// <summary>
    /// Revit readback of the patch wall's straight axis and the bounding
    /// boxes of the host and the patch.
    /// </summary>
    private sealed record NativeHostSample(
        Line? PatchAxis, BoundingBoxXYZ? HostBounds, BoundingBoxXYZ? PatchBounds);
}
