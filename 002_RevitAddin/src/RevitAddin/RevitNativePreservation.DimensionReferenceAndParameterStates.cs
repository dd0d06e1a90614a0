/*
 * Turns Revit dimensions, references, per-view graphic overrides and parameters into plain
 * anonymous objects or JSON nodes. For a dimension, a DimensionReadPlan decides which properties
 * are read, and each segment is read with the same plan. Every reference goes through
 * ResolveReference, which round-trips it through its stable string form and lets
 * NativeReferenceReading.Decide grant a hold or raise an exception. ReferenceState and
 * ReferenceIdentity build on that result, and both use ReadCurveProperties, which handles lines
 * and arcs only. OverridableViews caches views and their unique ids in two index-aligned arrays
 * that ForgetDeletedViews prunes together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using RevitAddin.Core;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// The plan's flags gate the measured value, leader end, text position and segment list, so a
    /// property the plan excludes comes out as null. A curve other than a line or arc raises an
    /// exception through ReadCurveProperties, unless measurementFollows is set and the curve is a
    /// Line.
    /// </summary>
    internal static object ReadDimensionProperties(Dimension dimension, bool measurementFollows = false)
    {
        var qualified = dimension.DimensionShape == DimensionShape.Linear;
        var segments = dimension.NumberOfSegments;
        var owned = dimension.OwnerViewId != ElementId.InvalidElementId;
        // Built from the shape being linear, the segment count, whether there is an owner view,
        // the leader flag and measurementFollows.
        var plan = DimensionReadPlan.For(qualified, segments, owned, dimension.HasLeader, measurementFollows);

        // When the measurement follows, only the line's direction is kept; origin and endpoints
        // are left out because they are expected to move.
        var curve = measurementFollows && dimension.Curve is Line measuredLine
            ? new { Kind = "line", Direction = Point(measuredLine.Direction) }
            : ReadCurveProperties(dimension.Curve);
        var value = plan.Value ? dimension.Value : null;
        var hasLeader = dimension.HasLeader;
        var leader = plan.Leader ? Point(dimension.LeaderEndPosition) : null;
        var referencesAvailable = dimension.AreReferencesAvailable;
        var shape = dimension.DimensionShape.ToString();
        int segmentCount = dimension.NumberOfSegments;
        // IsLocked and AreSegmentsEqual are mutually exclusive. A segmented dimension reports
        // AreSegmentsEqual with IsLocked null, and a single-segment dimension does the reverse.
        bool? isLocked = plan.Segmented ? null : dimension.IsLocked;
        bool? areSegmentsEqual = plan.Segmented ? dimension.AreSegmentsEqual : null;
        var prefix = dimension.Prefix;
        var suffix = dimension.Suffix;
        string above = dimension.Above;
        string below = dimension.Below;
        string valueOverride = dimension.ValueOverride;
        // The text position is read only when the plan allows it and Revit reports it as
        // adjustable.
        var text = plan.Text && dimension.IsTextPositionAdjustable() ? Point(dimension.TextPosition) : null;
        object[] children = plan.Segmented
            ? [.. dimension.Segments.Cast<DimensionSegment>().Select(segment => SegmentState(segment, plan))]
            : null;
        return new
        {
            Curve = curve,
            Value = value,
            HasLeader = hasLeader,
            Leader = leader,
            ReferencesAvailable = referencesAvailable,
            Shape = shape,
            NumberOfSegments = segmentCount,
            IsLocked = isLocked,
            AreSegmentsEqual = areSegmentsEqual,
            Prefix = prefix,
            Suffix = suffix,
            Above = above,
            Below = below,
            ValueOverride = valueOverride,
            Text = text,
            Segments = children
        };
    }

    /// <summary>
    /// Uses the parent dimension's plan. Value, Text and Leader follow the same flags (Value,
    /// SegmentText, SegmentLeader), while lock state and text fields are always copied.
    /// </summary>
    private static object SegmentState(DimensionSegment segment, DimensionReadPlan plan)
    {
        var value = plan.Value ? segment.Value : null;
        return new
        {
            Value = value,
            segment.IsLocked,
            segment.Prefix,
            segment.Suffix,
            segment.Above,
            segment.Below,
            segment.ValueOverride,
            Text = plan.SegmentText ? Point(segment.TextPosition) : null,
            Leader = plan.SegmentLeader ? Point(segment.LeaderEndPosition) : null
        };
    }

    /// <summary>
    /// The collection is built lazily on the first call. Later calls return the cached array after
    /// pruning views that have since become invalid. _viewUids is filled in the same order, so
    /// index i in both arrays refers to one view.
    /// </summary>
    internal View[] OverridableViews()
    {
        if (_views is not null)
        {
            ForgetDeletedViews();
            return _views;
        }
        _views = new FilteredElementCollector(_document).OfClass(typeof(View)).Cast<View>()
            .Where(view => !view.IsTemplate && view.AreGraphicsOverridesAllowed()).ToArray();
        _viewUids = [.. _views.Select(view => view.UniqueId)];
        return _views;
    }

    /// <summary>
    /// Returns at once when every cached view is still valid. Otherwise both arrays are rebuilt
    /// from one list of surviving indexes so they stay aligned. For example, with [A, B, C] and B
    /// deleted, survivors is [0, 2].
    /// </summary>
    private void ForgetDeletedViews()
    {
        if (_views is null || Array.TrueForAll(_views, view => view.IsValidObject))
            return;
        var survivors = Enumerable.Range(0, _views.Length).Where(index => _views[index].IsValidObject).ToArray();
        _views = [.. survivors.Select(index => _views[index])];
        _viewUids = [.. survivors.Select(index => _viewUids[index])];
    }

    /// <summary>
    /// Lines record origin and direction, plus endpoints only when bound. Arcs record centre,
    /// radius and axes, plus end parameters rather than points when bound. Any other curve type
    /// raises an exception.
    /// </summary>
    private static object ReadCurveProperties(Curve curve)
    {
        if (curve is Line line)
            return new
            {
                Kind = "line",
                Origin = Point(line.Origin),
                Direction = Point(line.Direction),
                Bounded = line.IsBound,
                Start = line.IsBound ? Point(line.GetEndPoint(0)) : null,
                End = line.IsBound ? Point(line.GetEndPoint(1)) : null
            };
        if (curve is Arc arc)
            return new
            {
                Kind = "arc",
                Center = Point(arc.Center),
                Radius = arc.Radius,
                XDirection = Point(arc.XDirection),
                YDirection = Point(arc.YDirection),
                Bounded = arc.IsBound,
                Start = arc.IsBound ? arc.GetEndParameter(0) : (double?)null,
                End = arc.IsBound ? arc.GetEndParameter(1) : (double?)null
            };
        throw new InvalidOperationException("The native curve has no qualified preservation profile.");
    }

    /// <summary>
    /// Returns true only for a single-segment linear dimension of this document, owned by a plan
    /// view, with exactly two references. Both must resolve to planar faces on two different walls,
    /// facing along the dimension line, with a gap equal to the measured value. A reference that
    /// ResolveReference refuses raises an exception instead of returning false.
    /// </summary>
    internal bool HasMeasuredWallFaceReferences(Dimension dimension)
    {
        if (!dimension.Document.Equals(_document) || dimension.DimensionShape != DimensionShape.Linear ||
            dimension.NumberOfSegments != 0 || dimension.Curve is not Line basis ||
            _document.GetElement(dimension.OwnerViewId) is not ViewPlan || dimension.References.Size != 2)
            return false;
        var value = dimension.Value;
        // Rejects a null, NaN, infinite, zero or negative measured value.
        if (value is not { } distance || !double.IsFinite(distance) || distance <= 0)
            return false;
        var references = dimension.References.Cast<Reference>()
            .Select(reference => ResolveReference(reference)).ToArray();
        if (references[0].Target is not Wall wall || references[1].Target is not Wall mirror ||
            wall.Id == mirror.Id || references[0].Geometry is not PlanarFace first ||
            references[1].Geometry is not PlanarFace second)
            return false;
        var direction = basis.Direction.Normalize();
        // Comparing |dot| with 1 accepts normals that point either way along the line, within
        // 1e-8.
        if (Math.Abs(Math.Abs(first.FaceNormal.DotProduct(direction)) - 1) > 1e-8 ||
            Math.Abs(Math.Abs(second.FaceNormal.DotProduct(direction)) - 1) > 1e-8)
            return false;
        // Only the separation along the dimension direction counts. For example, with direction
        // (1,0,0) and face origins (0,3,0) and (10.5,0,0), the gap is 10.5, which matches a value
        // of 10.5.
        var gap = Math.Abs(second.Origin.Subtract(first.Origin).DotProduct(direction));
        return double.IsFinite(gap) && Math.Abs(gap - distance) < 1e-8;
    }

    /// <summary>
    /// For a linked reference, the stable string is built from the host and linked ids and is not
    /// parsed. parsed and target therefore stay null, and the call always ends in the exception.
    /// Any other reference is converted to its stable form and parsed back, so the Reference
    /// returned is the round-tripped one.
    /// </summary>
    private (string Stable, Reference Reference, Element Target, GeometryObject Geometry, NativeReferenceHold Hold) ResolveReference(Reference reference,
        bool referencesAvailable = true, bool measurementFollows = false, bool compareOnly = false)
    {
        var linked = reference.LinkedElementId != ElementId.InvalidElementId;
        var stable = linked ? $"link {reference.ElementId.Value}, element {reference.LinkedElementId.Value}" :
            reference.ConvertToStableRepresentation(_document);
        Reference parsed = linked ? null : Reference.ParseFromStableRepresentation(_document, stable);
        var target = parsed is null ? null : _document.GetElement(parsed);
        var known = target is not null && KnownProfile(target);
        // Geometry is read only for a found target that KnownProfile accepts (or in compare-only
        // mode) and only when the reference points below element level.
        GeometryObject geometry = target is null || parsed is null || (!known && !compareOnly) || parsed.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_NONE ? null : target.GetGeometryObjectFromReference(parsed);
        var verdict = NativeReferenceReading.Decide(new NativeReferenceFacts(
            Linked: linked,
            TargetFound: target is not null,
            TargetQualified: known,
            Target: ReferenceTargetKind(target),
            GeometryPositioned: geometry is PlanarFace or Curve or Edge,
            ReferencesAvailable: referencesAvailable,
            MeasurementFollows: measurementFollows,
            CompareOnly: compareOnly));
        // Any refusal, or a missing parse or target, becomes an exception whose message carries
        // the verdict's refusal text and the stable reference string.
        if (verdict.Hold == NativeReferenceHold.None || parsed is null || target is null)
            throw new InvalidOperationException(verdict.Refusal + " Reference: " + stable + ".");
        return (stable, parsed, target, geometry, verdict.Hold);
    }

    /// <summary>
    /// Gives only the identity of a reference: stable string, target unique id and reference type.
    /// It resolves as a measurement-following reference.
    /// </summary>
    private object ReferenceIdentity(Reference reference)
    {
        var resolved = ResolveReference(reference, measurementFollows: true);
        var stable = resolved.Stable;
        var parsed = resolved.Reference;
        var target = resolved.Target;
        return new
        {
            Reference = stable,
            Target = target.UniqueId,
            Kind = parsed.ElementReferenceType.ToString()
        };
    }
    /// <summary>
    /// The default overload resolves with references available and without compare-only mode.
    /// </summary>
    internal object ReferenceState(Reference reference) => ReferenceState(reference, true, false);
    internal object ReferenceState(Reference reference, bool referencesAvailable, bool compareOnly)
    {
        var resolved = ResolveReference(reference, referencesAvailable, compareOnly: compareOnly);
        var stable = resolved.Stable;
        var parsed = resolved.Reference;
        var target = resolved.Target;
        var geometry = resolved.Geometry;
        var hold = resolved.Hold;
        // Case order matters because PlanarFace derives from Face and Line from Curve. The
        // specific cases must come first, or faces and lines would fall into the general labels.
        string kind = geometry switch
        {
            Line => "line",
            Edge linearEdge when linearEdge.AsCurve() is Line => "linear edge",
            PlanarFace => "planar face",
            Curve => "curve",
            Edge => "edge",
            Face => "face",
            null => parsed.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_NONE ? "element" : "reference",
            _ => geometry.GetType().Name
        };
        // A planar face gives its origin and normal. Edges go through AsCurve into
        // ReadCurveProperties, which raises an exception for an edge that is neither a line nor an
        // arc. Other faces give their area and UV bounding box.
        object anchor = geometry switch
        {
            PlanarFace face => new { Origin = Point(face.Origin), Normal = Point(face.FaceNormal) },
            Line line => ReadCurveProperties(line),
            Edge edge when edge.AsCurve() is Line line => ReadCurveProperties(line),
            Edge edge => ReadCurveProperties(edge.AsCurve()),
            Curve curve => ReadCurveProperties(curve),
            Face face => new { Area = face.Area, UV = new[] { face.GetBoundingBox().Min.U, face.GetBoundingBox().Min.V, face.GetBoundingBox().Max.U, face.GetBoundingBox().Max.V } },
            null => null,
            _ => null
        };
        // Only a File hold adds the target's placement. Other holds return the same fields without
        // Placement.
        if (hold == NativeReferenceHold.File)
            return new
            {
                Reference = stable,
                Target = target.UniqueId,
                Kind = parsed.ElementReferenceType.ToString(),
                Qualification = kind,
                Anchor = anchor,
                Placement = TargetPlacement(target)
            };
        return new
        {
            Reference = stable,
            Target = target.UniqueId,
            Kind = parsed.ElementReferenceType.ToString(),
            Qualification = kind,
            Anchor = anchor
        };
    }

    /// <summary>
    /// Returns the primary view and all of its dependents, ordered by id value. For example, a
    /// dependent owner 205 of primary 200 with dependents [210, 205] yields [200, 205, 210]. An
    /// exception is raised if a view is missing, if the owner is not in the set, or if any view
    /// disallows graphic overrides.
    /// </summary>
    private View[] DimensionViews(Dimension dimension)
    {
        var owner = _document.GetElement(dimension.OwnerViewId) as View ?? throw new InvalidOperationException("The dimension has no qualified owner view.");
        var primaryId = owner.GetPrimaryViewId();
        var primary = primaryId == ElementId.InvalidElementId ? owner : _document.GetElement(primaryId) as View ?? throw new InvalidOperationException("The dimension's primary view is missing.");
        var views = primary.GetDependentViewIds().Append(primary.Id).OrderBy(id => id.Value)
            .Select(id => _document.GetElement(id) as View ?? throw new InvalidOperationException("A dependent annotation view is missing.")).ToArray();
        if (!views.Any(view => view.Id == owner.Id) || views.Any(view => !view.AreGraphicsOverridesAllowed()))
            throw new InvalidOperationException("The dimension's annotation view context is not qualified.");
        return views;
    }

    /// <summary>
    /// Hidden is true only when the element can be hidden in the view and is hidden. The graphics
    /// fields are merged flat into the same object after view and hidden.
    /// </summary>
    private static object ViewState(Element element, View view)
    {
        using var settings = view.GetElementOverrides(element.Id);
        var state = new JsonObject {
            ["view"] = view.UniqueId,
            ["hidden"] = element.CanBeHidden(view) && element.IsHidden(view)
        };
        // DeepClone is required because a JsonNode that already has a parent cannot be attached to
        // another object.
        foreach (var pair in JsonSerializer.SerializeToNode(GraphicsState(settings)).AsObject())
            state[pair.Key] = pair.Value?.DeepClone();
        return state;
    }

    /// <summary>
    /// Colours become RGB arrays or null, pattern ids become their raw id values, and the detail
    /// level becomes its enum name.
    /// </summary>
    private static object GraphicsState(OverrideGraphicSettings settings) => new
    {
        ProjectionLineColor = Color(settings.ProjectionLineColor),
        CutLineColor = Color(settings.CutLineColor),
        SurfaceForegroundPatternColor = Color(settings.SurfaceForegroundPatternColor),
        SurfaceBackgroundPatternColor = Color(settings.SurfaceBackgroundPatternColor),
        CutForegroundPatternColor = Color(settings.CutForegroundPatternColor),
        CutBackgroundPatternColor = Color(settings.CutBackgroundPatternColor),
        settings.ProjectionLineWeight,
        settings.CutLineWeight,
        settings.Transparency,
        settings.Halftone,
        DetailLevel = settings.DetailLevel.ToString(),
        settings.IsSurfaceForegroundPatternVisible,
        settings.IsSurfaceBackgroundPatternVisible,
        settings.IsCutForegroundPatternVisible,
        settings.IsCutBackgroundPatternVisible,
        ProjectionLinePattern = settings.ProjectionLinePatternId.Value,
        CutLinePattern = settings.CutLinePatternId.Value,
        SurfaceForegroundPattern = settings.SurfaceForegroundPatternId.Value,
        SurfaceBackgroundPattern = settings.SurfaceBackgroundPatternId.Value,
        CutForegroundPattern = settings.CutForegroundPatternId.Value,
        CutBackgroundPattern = settings.CutBackgroundPatternId.Value
    };

    /// <summary>
    /// An invalid colour, meaning no override, maps to null rather than to a value.
    /// </summary>
    private static int[] Color(Autodesk.Revit.DB.Color color) => color.IsValid ? [color.Red, color.Green, color.Blue] : null;

    private static double[] Point(XYZ point) => [point.X, point.Y, point.Z];
    /// <summary>
    /// Drops Z and keeps only the plan coordinates.
    /// </summary>
    private static double[] PlanPoint(XYZ point) => [point.X, point.Y];

    /// <summary>
    /// X and Y are nulled together when PlanPosition reports true for the fields, and Z when
    /// PointHeight does. For example, with only PointHeight true, (1, 2, 3) becomes [1, 2, null].
    /// </summary>
    private static double?[] ProtectedPoint(XYZ point, IReadOnlyCollection<ElementField> fields)
    {
        var plan = NativeStateReleases.PlanPosition(fields);
        bool height = NativeStateReleases.PointHeight(fields);
        return [plan ? null : point.X, plan ? null : point.Y, height ? null : point.Z];
    }

    /// <summary>
    /// Returns null when there is no value, and an ElementId as its long value. Any other storage
    /// type raises an exception.
    /// </summary>
    private static object Value(Parameter parameter) => !parameter.HasValue ? null : parameter.StorageType switch
    {
        StorageType.String => parameter.AsString(),
        StorageType.Double => parameter.AsDouble(),
        StorageType.Integer => parameter.AsInteger(),
        StorageType.ElementId => parameter.AsElementId().Value,
        _ => throw new InvalidOperationException("Unsupported native parameter storage.")
    };

    /// <summary>
    /// Identity fields are always written. Value and HasValue are nulled for writable or derived
    /// parameters, and IsReadOnly for writable ones. Global is -1 when the parameter cannot be tied
    /// to a global parameter.
    /// </summary>
    internal static object ParameterState(Parameter parameter, bool writableValue = false) => new
    {
        PathId = parameter.Id.Value,
        SharedGuid = parameter.IsShared ? parameter.GUID : (Guid?)null,
        Storage = parameter.StorageType.ToString(),
        Name = parameter.Definition.Name,
        DataType = parameter.Definition.GetDataType().TypeId,
        HasValue = writableValue || IsDerivedValue(parameter) ? null : (bool?)parameter.HasValue,
        IsReadOnly = writableValue ? (bool?)null : parameter.IsReadOnly,
        Global = parameter.CanBeAssociatedWithGlobalParameters() ? parameter.GetAssociatedGlobalParameter().Value : -1L,
        Value = writableValue || IsDerivedValue(parameter) ? null : Value(parameter)
    };
    /// <summary>
    /// An empty parameter still counts as authored unless RevitIfcPsetParameters marks it as an
    /// integration parameter. Derived parameters never count.
    /// </summary>
    internal static bool HoldsAuthoredState(Parameter parameter) => !IsDerivedValue(parameter) && (parameter.HasValue || !RevitIfcPsetParameters.IsIntegrationParameter(parameter));
    /// <summary>
    /// Derived means read-only and not driven by an associated global parameter.
    /// </summary>
    private static bool IsDerivedValue(Parameter parameter) => parameter.IsReadOnly && (!parameter.CanBeAssociatedWithGlobalParameters() || parameter.GetAssociatedGlobalParameter() == ElementId.InvalidElementId);
    /// <summary>
    /// Limited to read-only built-in parameters whose id is one of the four listed values.
    /// </summary>
    private static bool IsDerivedGeometry(Parameter parameter) => parameter.IsReadOnly && parameter.Definition is InternalDefinition definition && (long)definition.BuiltInParameter is -1012806L or -1012805L or -1004005L or -1001953L;

    internal IReadOnlyList<string> UnobservedNeighborRetries => _unobservedNeighborRetries;
    /// <summary>
    /// Falls back to the runtime type name when the element has no category.
    /// </summary>
    internal static string KindOf(Element element) => element.Category?.Name ?? element.GetType().Name;
}
