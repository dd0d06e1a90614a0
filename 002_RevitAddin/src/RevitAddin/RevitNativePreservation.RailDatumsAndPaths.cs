/*
 * Links Revit continuous rails to the native elements generated around them (model curves, Path3d
 * paths, datum planes and sketch planes), so those elements can be reported as preserved while the
 * rail keeps its original host offset. ReadRailPathIndex walks each rail's dependents and builds
 * two-way uid maps, which the state readers query through the index's uniqueness checks. Geometry
 * is compared in local coordinates of a frame that RailFrameOf places on the host railing's path.
 * When a check fails, the readers fall back to the general RailDatumState or SketchPlaneState
 * output. Reach walks an element's dependency graph breadth-first.
 */
using RevitAddin.Core;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// Returns the ids of model curves that the railing's own continuous rails generated, keep the
    /// default category line style, and belong to exactly one rail in the path index. Other
    /// elements, or a field set without PersistentReferences, give an empty set.
    /// </summary>
    internal IReadOnlySet<long> RebuiltRailingPathCurvesOf(
        Autodesk.Revit.DB.Element element,
        IReadOnlyCollection<ElementField> fields)
    {
        if (element is not Autodesk.Revit.DB.Architecture.Railing host
            || !fields.Contains(ElementField.PersistentReferences))
            return new HashSet<long>();

        // Dependents are filtered to rails whose host is this railing, so rails belonging to other
        // hosts are excluded.
        var rails = DependentsOf(host)
            .Select(_document.GetElement)
            .OfType<Autodesk.Revit.DB.Architecture.ContinuousRail>()
            .Where(rail => rail.HostRailingId == host.Id)
            .ToArray();
        var paths = ReadRailPathIndex(rails.Select(rail => rail.UniqueId).ToArray());
        // CurvePaths is keyed by curve UniqueId, so GetElement here takes the string overload. The
        // ContainsKey test repeats the key lookup on the curve's own UniqueId after it has been
        // resolved.
        return rails
            .SelectMany(rail => paths.CurvePaths.Keys.Where(curve => paths.IsUniqueCurve(rail.UniqueId, curve)))
            .Select(_document.GetElement)
            .OfType<Autodesk.Revit.DB.ModelCurve>()
            .Where(curve => HasDefaultRailCurveStyle(curve) && paths.CurvePaths.ContainsKey(curve.UniqueId))
            .Select(curve => curve.Id.Value)
            .ToHashSet();
    }

    /// <summary>
    /// A curve counts as default-styled when its line style is the same element as its category's
    /// projection graphics style. A missing style or category counts as not default.
    /// </summary>
    private static bool HasDefaultRailCurveStyle(Autodesk.Revit.DB.ModelCurve curve)
    {
        var style = curve.LineStyle; var category = curve.Category?.GetGraphicsStyle(Autodesk.Revit.DB.GraphicsStyleType.Projection);
        return style is not null && category is not null && style.Id == category.Id;
    }

    /// <summary>
    /// Returns null for anything other than a rail-path extension model curve. Otherwise returns an
    /// anonymous snapshot of line style uid, reference-line flag and tangent-lock support, so
    /// changes to any of these show up on comparison.
    /// </summary>
    private static object? RailCurveAppearance(Autodesk.Revit.DB.Element element)
        => element is Autodesk.Revit.DB.ModelCurve curve && IsRailPathExtension(curve)
            ? new { LineStyle = curve.LineStyle?.UniqueId, curve.IsReferenceLine, SupportsTangentLocks = curve.SupportsTangentLocks() }
            : null;

    private IReadOnlyCollection<ElementField> RailModelCurveFields(
        Autodesk.Revit.DB.Element element,
        IReadOnlyCollection<ElementField> fields,
        RailPathObservation? observation,
        RailPathIndex? paths)
    {
        // Because && binds tighter than ||, this reads (not a ModelCurve || no observation ||
        // (unique curve && rail found && offset unchanged)) ? fields : []. A model curve observed
        // for a rail therefore loses all fields unless every rail check passes.
        return element is not Autodesk.Revit.DB.ModelCurve
            || observation is null
            || paths?.IsUniqueCurve(observation.RailUid, element.UniqueId) == true
            && _document.GetElement(observation.RailUid) is Autodesk.Revit.DB.Architecture.ContinuousRail rail
            && HasOriginalHostOffset(rail, observation with { ElementUid = rail.UniqueId })
                ? fields
                : [];
    }

    /// <summary>
    /// One entry per view where the datum could be visible, recorded when the datum was captured.
    /// </summary>
    private sealed record RailDatumObservation(RailDatumView[] Views);

    /// <summary>
    /// A datum line stored relative to the rail frame: the view direction, the line's depth along
    /// it, and the line's origin, direction and endpoints in frame-local coordinates.
    /// </summary>
    private sealed record RailDatumLine(
        Autodesk.Revit.DB.XYZ ViewDirection,
        double ViewPlane,
        Autodesk.Revit.DB.XYZ LocalOrigin,
        Autodesk.Revit.DB.XYZ LocalDirection,
        Autodesk.Revit.DB.XYZ LocalStart,
        Autodesk.Revit.DB.XYZ LocalEnd)
    {
        /// <summary>
        /// Depth must agree within 1e-8. Vectors use IsAlmostEqualTo's default tolerance.
        /// </summary>
        public bool Matches(RailDatumLine other)
            => ViewDirection.IsAlmostEqualTo(other.ViewDirection)
               && Math.Abs(ViewPlane - other.ViewPlane) < 1e-8
               && LocalOrigin.IsAlmostEqualTo(other.LocalOrigin)
               && LocalDirection.IsAlmostEqualTo(other.LocalDirection)
               && LocalStart.IsAlmostEqualTo(other.LocalStart)
               && LocalEnd.IsAlmostEqualTo(other.LocalEnd);
    }

    /// <summary>
    /// Specific is null unless both ends were Model extents and the view-specific lines matched the
    /// model lines at capture time.
    /// </summary>
    private sealed record RailDatumView(string Uid, RailDatumLine[] Model, RailDatumLine[]? Specific);

    /// <summary>
    /// Returns null for the whole capture if the rail has no midpoint frame, no view can show the
    /// datum, or any view's model lines fail the DatumLines checks. A partial capture is never
    /// stored.
    /// </summary>
    private RailDatumObservation? CaptureRailDatum(
        Autodesk.Revit.DB.Architecture.ContinuousRail rail,
        Autodesk.Revit.DB.DatumPlane datum)
    {
        if (RailFrameOf(rail, midpoint: true) is not { } frame) return null;
        var views = RelevantViews(datum)
            .Where(datum.CanBeVisibleInView)
            .ToArray();
        if (views.Length == 0) return null;

        var captured = new List<RailDatumView>();
        foreach (var view in views)
        {
            if (DatumLines(datum, Autodesk.Revit.DB.DatumExtentType.Model, view, frame) is not { } model)
                return null;
            var specific = BothDatumEndsAreModel(datum, view)
                ? DatumLines(datum, Autodesk.Revit.DB.DatumExtentType.ViewSpecific, view, frame)
                : null;
            // View-specific lines that differ from the model lines are dropped, so only a
            // view-specific extent that coincides with the model extent is recorded.
            if (specific is not null && !SameDatumLines(model, specific)) specific = null;
            captured.Add(new RailDatumView(view.UniqueId, model, specific));
        }
        return new RailDatumObservation(captured.ToArray());
    }

    private object? ObservedRailDatumState(
        Autodesk.Revit.DB.Element element,
        Autodesk.Revit.DB.View[] relevantViews,
        RailPathObservation? observation,
        RailPathIndex? paths,
        IReadOnlyCollection<string> requiredViews)
    {
        if (!IsRailDatum(element)) return null;
        var datum = (Autodesk.Revit.DB.DatumPlane)element;
        // Any mismatch falls back to the generic datum state: no saved datum, a different datum, a
        // datum not unique to the rail, a missing rail, a changed host offset, or no frame.
        if (observation?.Datum is not { } saved
            || datum.UniqueId != observation.ElementUid
            || paths?.IsUniqueDatum(observation.RailUid, datum.UniqueId) != true
            || _document.GetElement(observation.RailUid) is not Autodesk.Revit.DB.Architecture.ContinuousRail rail
            || !HasOriginalHostOffset(rail, observation with { ElementUid = rail.UniqueId })
            || RailFrameOf(rail, midpoint: true) is not { } frame)
            return RailDatumState(datum, relevantViews, requiredViews);

        // Only views captured earlier are reported, not the relevantViews passed in, and
        // ShowsRailDatumRow filters them further.
        return saved.Views
            .Where(saved => ShowsRailDatumRow(datum, saved.Uid))
            .Select(saved => ReadRailDatumView(datum, saved, frame))
            .ToArray();
    }

    private object? ReadRailDatumView(
        Autodesk.Revit.DB.DatumPlane datum, RailDatumView saved, Autodesk.Revit.DB.Transform frame)
    {
        // A captured view that no longer resolves is treated as an error rather than skipped.
        var view = _document.GetElement(saved.Uid) as Autodesk.Revit.DB.View
            ?? throw new InvalidOperationException($"Captured rail datum view {saved.Uid} is unavailable.");
        try
        {
            // The Specific baseline is used only while both ends are still Model extents.
            // Otherwise the view-specific curves are reported directly.
            var modelEnds = BothDatumEndsAreModel(datum, view);
            // If Revit normalized either endpoint, keep the higher-level
            // Model/Specific choice rather than inventing a direct curve edit.
            return DatumViewState(datum, view, mode => ObservedDatumCurves(
                datum,
                mode,
                view,
                frame,
                mode == Autodesk.Revit.DB.DatumExtentType.Model ? saved.Model
                    : modelEnds ? saved.Specific : null));
        }
        catch (Exception exception)
        {
            // Every failure is wrapped with the view's name and uid, keeping the original
            // exception as the inner one.
            throw new InvalidOperationException(
                $"Cannot read the preserved rail datum settings in captured view '{view.Name}' ({view.UniqueId}): {exception.Message}",
                exception);
        }
    }

    /// <summary>
    /// Gives the Preserved marker when the current lines match the captured ones within tolerance.
    /// Otherwise, including when nothing was captured or the lines fail DatumLines, it returns the
    /// raw DatumCurves output.
    /// </summary>
    private static object ObservedDatumCurves(
        Autodesk.Revit.DB.DatumPlane datum, Autodesk.Revit.DB.DatumExtentType mode,
        Autodesk.Revit.DB.View view, Autodesk.Revit.DB.Transform frame, RailDatumLine[]? original)
        => original is not null && DatumLines(datum, mode, view, frame) is { } lines && SameDatumLines(original, lines)
            ? new { Preserved = true }
            : DatumCurves(datum, mode, view);

    private static bool BothDatumEndsAreModel(Autodesk.Revit.DB.DatumPlane datum, Autodesk.Revit.DB.View view)
        => datum.GetDatumExtentTypeInView(Autodesk.Revit.DB.DatumEnds.End0, view) == Autodesk.Revit.DB.DatumExtentType.Model
           && datum.GetDatumExtentTypeInView(Autodesk.Revit.DB.DatumEnds.End1, view) == Autodesk.Revit.DB.DatumExtentType.Model;

    /// <summary>
    /// Comparison is by position, so the same lines in a different order count as different.
    /// </summary>
    private static bool SameDatumLines(RailDatumLine[] first, RailDatumLine[] second)
        => first.Length == second.Length && first.Zip(second).All(pair => pair.First.Matches(pair.Second));

    /// <summary>
    /// Returns null unless every curve is a bound line lying in a plane normal to the view and
    /// passing through the rail frame origin projected onto that plane.
    /// </summary>
    private static RailDatumLine[]? DatumLines(
        Autodesk.Revit.DB.DatumPlane datum, Autodesk.Revit.DB.DatumExtentType mode,
        Autodesk.Revit.DB.View view, Autodesk.Revit.DB.Transform frame)
    {
        var curves = datum.GetCurvesInView(mode, view).ToArray();
        // An empty curve set also gives null, so a datum with no curves in the view cannot be
        // captured.
        if (curves.Length == 0 || curves.Any(curve => curve is not Autodesk.Revit.DB.Line || !curve.IsBound)) return null;
        var viewDirection = view.ViewDirection.Normalize();
        var inverse = frame.Inverse;
        var lines = new List<RailDatumLine>();
        foreach (var line in curves.Cast<Autodesk.Revit.DB.Line>())
        {
            var midpoint = line.Evaluate(0.5, true);
            // viewPlane is the line's depth along the view direction, measured at its midpoint.
            var viewPlane = viewDirection.DotProduct(midpoint);
            // Slides the frame origin along the view direction onto the line's depth plane.
            // Example: direction (0,0,1), origin (10,5,3), midpoint (10,5,0) gives viewPlane 0 and
            // projected (10,5,0).
            var projected = frame.Origin - viewDirection * (viewDirection.DotProduct(frame.Origin) - viewPlane);

            // The translation is subtracted before OfVector, so only the frame's rotation is
            // applied and the points are relative to the projected origin.
            Autodesk.Revit.DB.XYZ LocalPoint(Autodesk.Revit.DB.XYZ point)
                => inverse.OfVector(point - projected);

            // The midpoint must lie within 0.00328 feet of the projected origin, and the line must
            // be perpendicular to the view direction within 1e-8.
            if (midpoint.DistanceTo(projected) > 0.003280839895013123 || Math.Abs(line.Direction.DotProduct(viewDirection)) > 1e-8)
                return null;
            lines.Add(new RailDatumLine(
                viewDirection, viewPlane,
                LocalPoint(line.Origin),
                inverse.OfVector(line.Direction),
                LocalPoint(line.GetEndPoint(0)),
                LocalPoint(line.GetEndPoint(1))));
        }
        return lines.ToArray();
    }

    /// <summary>Maps the host railing path into host-local space at a path endpoint or midpoint.</summary>
    private Autodesk.Revit.DB.Transform? RailFrameOf(
        Autodesk.Revit.DB.Architecture.ContinuousRail rail, bool end = false, bool midpoint = false)
    {
        // Null when the host railing or its measured offset is unavailable.
        if (_document.GetElement(rail.HostRailingId) is not Autodesk.Revit.DB.Architecture.Railing wall
            || HostOffsetOf(wall, rail) is not { } measured)
            return null;
        var path = wall.GetPath().ToArray();
        if (path.Length == 0) return null;
        // end selects the last path curve and otherwise the first. midpoint then picks that
        // curve's middle parameter instead of an endpoint.
        var curve = end ? path[^1] : path[0];
        if (curve is not (Autodesk.Revit.DB.Line or Autodesk.Revit.DB.Arc) || !curve.IsBound) return null;
        var parameter = midpoint
            ? (curve.GetEndParameter(0) + curve.GetEndParameter(1)) / 2
            : curve.GetEndParameter(end ? 1 : 0);
        var derivatives = curve.ComputeDerivatives(parameter, false);
        var tangent = derivatives.BasisX.Normalize();
        // A sloped tangent gives no frame, so only horizontal path directions are supported.
        if (Math.Abs(tangent.Z) > 1e-8) return null;
        // Z × tangent points to the left of travel: a tangent of (1,0,0) gives a side of (0,1,0).
        var side = Autodesk.Revit.DB.XYZ.BasisZ.CrossProduct(tangent);
        // The origin is offset sideways by the lateral offset and raised by the railing height
        // parameter plus the vertical offset. The basis is tangent, side and world Z.
        return new Autodesk.Revit.DB.Transform(Autodesk.Revit.DB.Transform.Identity)
        {
            Origin = derivatives.Origin + side * measured.LateralFeet
                + Autodesk.Revit.DB.XYZ.BasisZ * (wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET).AsDouble()
                + measured.VerticalFeet),
            BasisX = tangent,
            BasisY = side,
            BasisZ = Autodesk.Revit.DB.XYZ.BasisZ
        };
    }

    /// <summary>
    /// Rail uids that no longer resolve are skipped. The result maps paths to owning rails and
    /// links paths to datums, sketch planes and curves in both directions.
    /// </summary>
    private RailPathIndex ReadRailPathIndex(IReadOnlyCollection<string> railUids)
    {
        var index = new RailPathIndex();
        foreach (var railUid in railUids)
        {
            if (_document.GetElement(railUid) is not Autodesk.Revit.DB.Architecture.ContinuousRail rail) continue;
            var main = RevitRailingCreator.PathSegmentsOf(rail.GetPath());
            var start = RevitRailingCreator.PathSegmentsOf(rail.GetStartExtensionPath());
            var end = RevitRailingCreator.PathSegmentsOf(rail.GetEndExtensionPath());
            foreach (var path in DependentsOf(rail)
                .Select(_document.GetElement).OfType<Autodesk.Revit.DB.Path3d>())
            {
                // A path can collect several owning rails when it depends on more than one of
                // them.
                if (!index.Owners.TryGetValue(path.UniqueId, out var owners))
                    index.Owners[path.UniqueId] = owners = new(StringComparer.Ordinal);
                owners.Add(railUid);
                foreach (var plane in DependentsOf(path)
                    .Select(_document.GetElement).Where(IsRailDatum))
                {
                    AddRelationship(index.DatumPaths, plane.UniqueId, path.UniqueId);
                    AddRelationship(index.PathDatums, path.UniqueId, plane.UniqueId);
                }
                foreach (var plane in DependentsOf(path)
                    .Select(_document.GetElement).OfType<Autodesk.Revit.DB.SketchPlane>())
                {
                    AddRelationship(index.PlanePaths, plane.UniqueId, path.UniqueId);
                    AddRelationship(index.PathPlanes, path.UniqueId, plane.UniqueId);
                }
                ReadReferencedRailCurves(index, path);
                var element = RailElementPathOf(path);
                // A path is a main path when its geometry matches the rail's main path with zero
                // offset and matches neither extension path.
                if (SameRailCurvePath(main, element)
                    && !SameRailCurvePath(start, element)
                    && !SameRailCurvePath(end, element))
                {
                    if (!index.MainPaths.TryGetValue(railUid, out var mainPaths))
                        index.MainPaths[railUid] = mainPaths = new(StringComparer.Ordinal);
                    mainPaths.Add(path.UniqueId);
                }
            }
        }
        return index;
    }

    /// <summary>
    /// A generated path references the rail-owned, eligible extension curves it represents.
    /// The dependent-path provenance makes a coincidental ModelCurve inert rather than a plan owner.
    /// </summary>
    private void ReadReferencedRailCurves(RailPathIndex index, Autodesk.Revit.DB.Path3d path)
    {
        // Computed once per path, so the membership test below does not recompute dependents for
        // each curve.
        var dependents = DependentsOf(path).ToHashSet();
        foreach (var pathCurve in path.AllCurveLoops.Cast<Autodesk.Revit.DB.CurveArray>()
            .SelectMany(loop => loop.Cast<Autodesk.Revit.DB.Curve>()))
        {
            // A curve is kept only if it depends on this path, has no sketch plane, is a
            // non-reference extension curve without tangent locks, and matches the path curve's
            // geometry with zero offset.
            if (pathCurve.Reference is not { } reference
                || _document.GetElement(reference) is not Autodesk.Revit.DB.ModelCurve curve
                || !dependents.Contains(curve.Id)
                || curve.SketchPlane is not null
                || !IsRailPathExtension(curve)
                || curve.IsReferenceLine
                || curve.SupportsTangentLocks()
                || !SameRailCurvePath(
                    RevitRailingCreator.PathSegmentsOf([pathCurve]),
                    RevitRailingCreator.PathSegmentsOf([curve.GeometryCurve])))
                continue;
            AddRelationship(index.CurvePaths, curve.UniqueId, path.UniqueId);
            AddRelationship(index.PathCurves, path.UniqueId, curve.UniqueId);
        }
    }

    /// <summary>
    /// Creates the ordinal set on first use. A repeated value is ignored by the set.
    /// </summary>
    private static void AddRelationship(
        Dictionary<string, HashSet<string>> index, string key, string value)
    {
        if (!index.TryGetValue(key, out var values))
            index[key] = values = new(StringComparer.Ordinal);
        values.Add(value);
    }

    /// <summary>
    /// A null segment list on either side never matches.
    /// </summary>
    private static bool SameRailCurvePath(
        IReadOnlyList<RailingSegment>? first, IReadOnlyList<RailingSegment>? second)
        => first is not null && second is not null
            && RailingPath.HostRelativeOffsetOf(first, second, 0) is { } offset
            && offset.Matches(new RailingPathOffset(0, 0, false));

    /// <summary>
    /// Record only the exact generated endpoint plane Revit owns for this run.
    /// </summary>
    private object? RailSketchPlaneState(
        Autodesk.Revit.DB.Element element,
        IReadOnlyCollection<ElementField> fields,
        bool heightFollowsLevel,
        RailPathObservation? observation,
        RailPathIndex? paths)
    {
        // The native-plane marker needs a matching observation, a plane unique to the rail with no
        // other dependents, an unchanged host offset, and a local frame equal to the saved one at
        // the same end. Anything else gives the generic sketch-plane state.
        if (element is not Autodesk.Revit.DB.SketchPlane plane
            || !fields.Contains(ElementField.PersistentReferences)
            || observation?.Plane is not { } saved
            || plane.UniqueId != observation.ElementUid
            || paths?.IsUniquePlane(observation.RailUid, plane.UniqueId) != true
            || !HasNoOtherPlaneDependents(plane)
            || _document.GetElement(observation.RailUid) is not Autodesk.Revit.DB.Architecture.ContinuousRail rail
            || !HasOriginalHostOffset(rail, observation with { ElementUid = rail.UniqueId })
            || RailPlaneFrameOf(paths, rail, plane, saved.End) is not { } captured
            || !saved.Matches(captured))
            return SketchPlaneState(element, fields, heightFollowsLevel);

        return new { NativeRailPlane = true };
    }

    /// <summary>
    /// Also true for a plane with no dependents at all.
    /// </summary>
    private static bool HasNoOtherPlaneDependents(Autodesk.Revit.DB.SketchPlane plane)
        => DependentsOf(plane).All(id => id == plane.Id);

    private RailPlaneFrame? RailPlaneFrameOf(
        RailPathIndex paths, Autodesk.Revit.DB.Architecture.ContinuousRail rail,
        Autodesk.Revit.DB.SketchPlane sketchPlane, bool? useEnd = null)
    {
        // Unlike RailDatumObservation, these frames sit at the path's start and end points, not at
        // a midpoint.
        if (!paths.IsUniquePlane(rail.UniqueId, sketchPlane.UniqueId)
            || RailFrameOf(rail) is not { } frame
            || RailFrameOf(rail, end: true) is not { } end)
            return null;
        var plane = sketchPlane.GetPlane();
        // Without a saved choice, any origin farther than 0.00328 feet from the start frame is
        // assigned to the end frame. The end frame must then also lie within that distance, or the
        // result is null.
        var atEnd = useEnd ?? plane.Origin.DistanceTo(frame.Origin) > 0.003280839895013123;
        var anchor = atEnd ? end : frame;

        Autodesk.Revit.DB.XYZ Local(Autodesk.Revit.DB.XYZ vector)
            => anchor.Inverse.OfVector(vector);

        return plane.Origin.DistanceTo(anchor.Origin) <= 0.003280839895013123
            ? new RailPlaneFrame(atEnd, Local(plane.Origin - anchor.Origin),
                Local(plane.Normal), Local(plane.XVec), Local(plane.YVec))
            : null;
    }

    /// <summary>
    /// Walks dependents breadth-first and yields each element once. With besideTheRootsInserts,
    /// inserts cut into or placed on the root and their dependents are pre-marked as visited and
    /// skipped. Enumeration is lazy, so an unresolvable dependent id throws during iteration.
    /// </summary>
    internal static IEnumerable<Autodesk.Revit.DB.Element> Reach(
        Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.Element root, bool besideTheRootsInserts = false)
    {
        var visited = besideTheRootsInserts
            ? InsertsOf(document, root) : new HashSet<long>();
        var pending = new Queue<Autodesk.Revit.DB.Element>(new[] { root });
        while (pending.TryDequeue(out var element))
        {
            // The visited check runs on dequeue, so an element queued twice is still yielded only
            // once.
            if (!visited.Add(element.Id.Value)) continue;
            yield return element;
            foreach (var id in DependentsOf(element))
                pending.Enqueue(document.GetElement(id) ?? throw new InvalidOperationException("A native dependency could not be observed."));
        }
    }

    private static HashSet<long> InsertsOf(
        Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.Element root)
    {
        var ids = new HashSet<long>();
        foreach (var insert in DependentsOf(root).Select(document.GetElement).OfType<Autodesk.Revit.DB.Element>()
            .Where(dependent => IsCutOrPlacedInsertOf(dependent, root)))
        {
            ids.Add(insert.Id.Value);
            ids.UnionWith(DependentsOf(insert).Select(id => id.Value));
        }
        // Removed because an insert's dependents can include the root, and leaving it in would
        // stop Reach from yielding the root.
        ids.Remove(root.Id.Value);
        return ids;
    }
}
