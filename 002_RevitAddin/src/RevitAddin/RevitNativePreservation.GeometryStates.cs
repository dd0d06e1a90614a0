/*
 * Captures the native state of several Revit element kinds as snapshots made of numbers, strings
 * and UniqueIds held in arrays and anonymous objects. The kinds are location curves, sketch
 * planes, continuous rails, stair supports, rail datums, curtain grid lines, grids, dimension
 * references and view overrides. The per-kind methods return null when the element is not their
 * kind, and several also drop state that the given field set releases or writes. Points go through
 * Point or PlanPoint. State that cannot be observed throws InvalidOperationException instead of
 * producing a partial snapshot. WritableIntegrationSchemas separately picks the extensible-storage
 * schema GUIDs that the written fields touch.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Architecture = Autodesk.Revit.DB.Architecture;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    private static double[][]? LocationCurveState(Element element, IReadOnlyCollection<ElementField> fields,
        bool heightFollowsLevel, bool spansNoWrite, bool createdInOperation)
    {
        // Returns null when the field set releases the location curve, or when the element is not
        // located by a curve.
        if (NativeStateReleases.LocationCurve(fields) || element.Location is not LocationCurve location) return null;
        // The point projection is chosen once and applied to every recorded point. PlanPoint is
        // used when height follows the level or when the curve's height is released.
        Func<XYZ, double[]> point = heightFollowsLevel || NativeStateReleases.LocationCurveHeight(fields)
            ? PlanPoint
            : Point;
        // The full tessellation is recorded when spans are not written or when wall ends are not
        // released along their line. Otherwise a line collapses to a LineSignature of its two
        // projected end points, and an arc to a CircleSignature of centre, radius and normal. Any
        // other curve kind is still tessellated. The arc normal always goes through Point,
        // whatever projection was chosen.
        return spansNoWrite || !NativeStateReleases.WallEndsAlongItsLine(fields, element is Wall, createdInOperation)
            ? location.Curve.Tessellate().Select(point).ToArray()
            : location.Curve switch
            {
                Line line => [LineSignature.Of(point(line.GetEndPoint(0)),
                    point(line.GetEndPoint(1)))],
                Arc arc => [CircleSignature.Of(point(arc.Center), arc.Radius, Point(arc.Normal))],
                var curve when curve is not null => curve.Tessellate().Select(point).ToArray()
            };
    }

    private static object? SketchPlaneState(Element element, IReadOnlyCollection<ElementField> fields, bool heightFollowsLevel)
    {
        // Returns null for non-sketch-planes and whenever the Name field is in the set.
        if (element is not SketchPlane sketchPlane || fields.Contains(ElementField.Name)) return null;
        var plane = sketchPlane.GetPlane();
        // SketchPlane has no Revit name setter, so replacing its single plane
        // geometry is its complete native state.
        return new
        {
            Origin = heightFollowsLevel ? PlanPoint(plane.Origin) : Point(plane.Origin),
            Normal = Point(plane.Normal),
            XVec = Point(plane.XVec),
            YVec = Point(plane.YVec)
        };
    }

    private object? ContinuousRailState(Element element, IReadOnlyCollection<ElementField> fields, RailPathObservation observation)
    {
        if (element is not Architecture.ContinuousRail rail) return null;
        // A rail whose host railing cannot be resolved throws instead of recording a missing host.
        string railing = _document.GetElement(rail.HostRailingId)?.UniqueId
            ?? throw new InvalidOperationException("The continuous rail's host railing is unavailable.");
        return new
        {
            Railing = railing,
            Path = ContinuousRailPathState(rail, fields, observation),
            StartExtension = RailPathState(rail.GetStartExtensionPath()),
            EndExtension = RailPathState(rail.GetEndExtensionPath()),
            // Native equality does not fix enumeration order; the observed
            // support set is a set. Stable binding identities are authored data.
            Supports = rail.GetSupports().Select(id => _document.GetElement(id)?.UniqueId
                ?? throw new InvalidOperationException("A continuous rail support is unavailable.")).Order().ToArray()
        };
    }

    /// <summary>
    /// Lines and arcs keep their exact properties through ReadCurveProperties. Any other curve is
    /// recorded by its runtime type name plus tessellated points.
    /// </summary>
    private static object SupportCurve(Curve curve)
        => curve is Line or Arc ? ReadCurveProperties(curve)
            : new { Kind = curve.GetType().Name, Points = curve.Tessellate().Select(Point).ToArray() };

    /// <summary>
    /// Produces one point array per curve, keeping the path's curve order. The result is indexed by
    /// curve, then point, then coordinate.
    /// </summary>
    private static double[][][] RailPathState(IEnumerable<Curve> curves)
        => curves.Select(curve => curve.Tessellate().Select(Point).ToArray()).ToArray();

    private static object[] StairSupportGeometry(Element support, bool heightFollowsLevel)
    {
        using Options options = new()
        {
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = true
        };
        using GeometryElement geometry = support.get_Geometry(options)
            ?? throw new InvalidOperationException("The stair support has no observable geometry.");
        // With heightFollowsLevel, the model bounding box's lowest Z shifts the geometry down so
        // its base sits at zero. For example, Min.Z 10 records a vertex at 12 as 2. With no
        // bounding box, the geometry is left as is.
        BoundingBoxXYZ? bounds = heightFollowsLevel ? support.get_BoundingBox(null!) : null;
        using GeometryElement levelBase = bounds is null ? geometry
            : geometry.GetTransformed(Transform.CreateTranslation(new XYZ(0, 0, -bounds.Min.Z)));
        // Line is matched before Curve so lines get the exact property record. Solids without
        // faces are recorded as "empty". Any other geometry kind throws rather than being silently
        // skipped.
        var values = levelBase.Select<GeometryObject, object>(item => item switch
        {
            Line line => new { Kind = "line", GraphicsStyle = line.GraphicsStyleId.Value, Curve = ReadCurveProperties(line) },
            Curve curve => new { Kind = "curve", GraphicsStyle = curve.GraphicsStyleId.Value, Curve = SupportCurve(curve) },
            Solid solid when solid.Faces.Size > 0 => new
            {
                Kind = "solid",
                GraphicsStyle = solid.GraphicsStyleId.Value,
                solid.Volume,
                Faces = solid.Faces.Cast<Face>().Select<Face, object>(face => face is PlanarFace planar
                    ? new
                    {
                        Origin = Point(planar.Origin),
                        Normal = Point(planar.FaceNormal),
                        XVector = Point(planar.XVector),
                        YVector = Point(planar.YVector),
                        Material = planar.MaterialElementId.Value,
                        Loops = planar.GetEdgesAsCurveLoops().Select(loop => loop.Select(SupportCurve).ToArray()).ToArray()
                    }
                    : new
                    {
                        Kind = face.GetType().Name,
                        face.Area,
                        Material = face.MaterialElementId.Value,
                        Vertices = face.Triangulate().Vertices.Select(Point).ToArray()
                    }).ToArray()
            },
            Solid solid when solid.Faces.Size == 0 => new { Kind = "empty" },
            _ => throw new InvalidOperationException("The stair support has an unqualified native geometry kind.")
        }).ToArray();
        // An empty geometry element counts as unobservable, just like a missing one.
        if (values.Length == 0) throw new InvalidOperationException("The stair support has no observable geometry.");
        return values;
    }

    private object[] RailDatumState(DatumPlane datum, View[] relevantViews, IReadOnlyCollection<string>? requiredViews = null)
    {
        // Views where the datum can be visible are taken from the relevant views and the standing
        // views for any required names. They are deduplicated by UniqueId and sorted ordinally, so
        // the row order does not depend on input order.
        var views = relevantViews.Concat(StandingViews(requiredViews ?? [])).Where(datum.CanBeVisibleInView)
            .DistinctBy(view => view.UniqueId).OrderBy(view => view.UniqueId, StringComparer.Ordinal).ToArray();
        // With no qualifying view, the model bounding box stands in as the datum's only observable
        // state.
        if (views.Length == 0 && datum.get_BoundingBox(null!) is BoundingBoxXYZ bounds)
            return [new { Min = Point(bounds.Min), Max = Point(bounds.Max) }];
        if (views.Length == 0) throw new InvalidOperationException("The rail datum has no observable view curves.");
        // Each view yields one row that holds both its model and view-specific curves.
        return views.Select(view => DatumViewState(datum, view, mode => DatumCurves(datum, mode, view))).ToArray();
    }

    /// <summary>
    /// The curves delegate is called twice per view, first with Model and then with ViewSpecific
    /// extents.
    /// </summary>
    private static object DatumViewState(DatumPlane datum, View view, Func<DatumExtentType, object> curves)
        => new
        {
            View = view.UniqueId,
            End0Extent = datum.GetDatumExtentTypeInView(DatumEnds.End0, view).ToString(),
            End1Extent = datum.GetDatumExtentTypeInView(DatumEnds.End1, view).ToString(),
            End0Bubble = datum.IsBubbleVisibleInView(DatumEnds.End0, view),
            End1Bubble = datum.IsBubbleVisibleInView(DatumEnds.End1, view),
            ModelCurves = curves(DatumExtentType.Model),
            ViewCurves = curves(DatumExtentType.ViewSpecific)
        };

    private static object[] DatumCurves(DatumPlane datum, DatumExtentType mode, View view)
    {
        // Throws when a view has no curves in the requested mode, so every listed view needs
        // curves in both modes.
        var values = datum.GetCurvesInView(mode, view).Select(ReadCurveProperties).ToArray();
        if (values.Length == 0) throw new InvalidOperationException("The rail datum has no observable view curves.");
        return values;
    }

    /// <summary>
    /// Segments are recorded only when a segment has been removed, and are null otherwise. Lock and
    /// the U/V orientation are always kept.
    /// </summary>
    private static object? CurtainGridState(Element element, double? datumFeet)
        => element is not CurtainGridLine line ? null
            : new
            {
                line.IsUGridLine,
                line.Lock,
                FullCurve = CurtainGridCurve(line.FullCurve, datumFeet),
                Segments = RevitReplacementProtection.HasRemovedSegment(line)
                    ? line.ExistingSegmentCurves.Cast<Curve>().Select(segment => CurtainGridCurve(segment, datumFeet)).ToArray()
                    : null
            };

    /// <summary>
    /// With a datum, Z becomes relative to it: datum 10 and point Z 13 give 3. That shape is
    /// wrapped in an object, so it can never equal the plain point arrays recorded without a datum.
    /// </summary>
    private static object CurtainGridCurve(Curve curve, double? datumFeet) => datumFeet is not { } datum
        ? curve.Tessellate().Select(Point).ToArray()
        : new { Points = curve.Tessellate().Select(point => new[] { point.X, point.Y, point.Z - datum }).ToArray() };

    /// <summary>
    /// Each part is left null when its field is in the set. Points depend on DatumPoints, and both
    /// Z bounds depend on DatumExtents. Views are limited to the scope ids (every view when the
    /// scope is null) and to views where the grid can be visible.
    /// </summary>
    private static object? GridState(Element element, IReadOnlyCollection<ElementField> fields,
        View[] relevantViews, IReadOnlySet<long>? viewScope)
        => element is not Grid grid ? null
            : new
            {
                Points = !fields.Contains(ElementField.DatumPoints) ? grid.Curve.Tessellate().Select(Point).ToArray() : null,
                MinimumZ = !fields.Contains(ElementField.DatumExtents) ? grid.GetExtents().MinimumPoint.Z : (double?)null,
                MaximumZ = !fields.Contains(ElementField.DatumExtents) ? grid.GetExtents().MaximumPoint.Z : (double?)null,
                Views = NativeStateReleases.DatumViewRows(fields, relevantViews.Where(view =>
                    (viewScope?.Contains(view.Id.Value) ?? true) && grid.CanBeVisibleInView(view))
                    .Select(view => GridViewState(grid, view, fields)).ToArray())
            };

    /// <summary>
    /// Curves are dropped when the field set releases the datum view ends. Extent types and bubble
    /// visibility are always recorded per view.
    /// </summary>
    private static object GridViewState(Grid grid, View view, IReadOnlyCollection<ElementField> fields)
        => new
        {
            View = view.UniqueId,
            End0Extent = grid.GetDatumExtentTypeInView(DatumEnds.End0, view).ToString(),
            End1Extent = grid.GetDatumExtentTypeInView(DatumEnds.End1, view).ToString(),
            End0Bubble = grid.IsBubbleVisibleInView(DatumEnds.End0, view),
            End1Bubble = grid.IsBubbleVisibleInView(DatumEnds.End1, view),
            Curves = NativeStateReleases.DatumViewEnds(fields) ? null
                : grid.GetCurvesInView(DatumExtentType.ViewSpecific, view).Select(curve => curve.Tessellate()
                    .Select(Point).ToArray()).ToArray()
        };

    /// <summary>
    /// When the measurement follows, only reference identities are recorded. Otherwise full
    /// reference states are built, and spot dimensions are treated as having their references
    /// available.
    /// </summary>
    private object[]? ReferenceStates(Element element, bool measurementFollows, bool compareOnly)
        => element is not Dimension dimension ? null
            : DimensionReferencesOf(dimension, measurementFollows).Select(reference => measurementFollows
                ? ReferenceIdentity(reference)
                : ReferenceState(reference, dimension is SpotDimension || dimension.AreReferencesAvailable,
                    compareOnly)).ToArray();

    /// <summary>
    /// Dimensions get an override row in every relevant view. Other elements get one only in views
    /// where they have authored presentation.
    /// </summary>
    private static object[] OverrideStates(Element element, View[] relevantViews)
        => relevantViews.Where(view => element is Dimension || RevitReplacementProtection.HasAuthoredPresentation(element, view))
            .Select(view => ViewState(element, view)).ToArray();

    private static IReadOnlySet<Guid> WritableIntegrationSchemas(Element element, IReadOnlyCollection<ElementField> fields)
    {
        // A set, so a schema requested by more than one rule appears once. The result is empty
        // when no rule matches.
        HashSet<Guid> values = [];
        // The three wall schemas follow the base level, top level and top offset fields
        // respectively.
        if (element is Wall)
        {
            if (fields.Contains(ElementField.LocationLevel)) values.Add(FennoRaWrittenLevel.WallBase.SchemaGuid);
            if (fields.Contains(ElementField.TopLevel)) values.Add(FennoRaWrittenLevel.WallTop.SchemaGuid);
            if (fields.Contains(ElementField.WallTopOffset)) values.Add(FennoRaStamp.WallTopOffsetWrittenWhileLevelBound.SchemaGuid);
        }
        if (element is Architecture.Room && fields.Contains(ElementField.Number)) values.Add(RevitGeneratedRoomNumber.SchemaGuid);
        if (element is Floor && fields.Contains(ElementField.LevelId)) values.Add(FennoRaWrittenLevel.FloorLevel.SchemaGuid);
        // Phases map to the same schema for any element kind.
        if (fields.Contains(ElementField.Phases)) values.Add(FennoRaWrittenPhases.SchemaGuid);
        // A type change maps to different schemas by kind: host objects get the assignment
        // provenance schema, and family instances get the opening substitution stamp.
        if (element is HostObject && fields.Contains(ElementField.TypeId)) values.Add(RevitHostTypeProvenance.AssignmentSchemaGuid);
        if (element is FamilyInstance && fields.Contains(ElementField.TypeId)) values.Add(RevitOpeningSubstitutionStamp.SchemaGuid);
        if (element is FamilyInstance && fields.Contains(ElementField.Geometry)) values.Add(RevitCurtainCellPanelStamp.SchemaGuid);
        // Family instances always get the placed type stamp whatever fields are written. Railings
        // get it only when their type changes.
        if (element is FamilyInstance || (element is Architecture.Railing && fields.Contains(ElementField.TypeId)))
            values.Add(RevitPlacedTypeStamp.SchemaGuid);
        return values;
    }
}
