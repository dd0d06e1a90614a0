/*
 * Records elements created by a drawing operation or a view export's setup into the preservation
 * state, and serializes an element's observable state as a JSON string. RecordCreatedDrawing and
 * the two export recorders require each element to be newly added in the document's current native
 * effect audit. Once that holds, they freeze the element into _latest and add its id to _scope,
 * _added and the current step's Added list. ExecuteViewExportSetup raises the flag that
 * RecordCreatedExportView and RecordCreatedExportMarker demand, so those two must be called while
 * its Execute call runs. Read gathers many per-aspect helpers into one anonymous object, where a
 * null member marks an aspect released by the given fields or not applicable.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// Admits one drawing creation only when the supplied receipt, the active request and the
    /// receipt stored in the DataStorage agree. Every check except the elevation-marker dependents
    /// runs before anything is recorded.
    /// </summary>
    internal void RecordCreatedDrawing(Element target, IReadOnlyList<Element> related,
        DataStorage storage, NativeDrawingReceipt receipt)
    {
        NativeDrawingRequest request = _drawingRequest
            ?? throw new InvalidOperationException("No drawing operation owns this creation.");
        RevitNativeEffectAudit audit = RevitDocumentWriteGuard.CurrentAudit(_document)
            ?? throw new InvalidOperationException("Drawing creation requires a native effect audit.");
        // When receiptMatches is false, stored stays null and the next test throws. A failed kind,
        // publication or hash check therefore ends in the same error as a missing or mismatched
        // stored receipt.
        bool receiptMatches = _step is not null
            && RevitDrawingReceipts.TargetKind(target, request.Drawing.Kind)
            && related.All(element => RevitDrawingReceipts.RelatedKind(element, request.Drawing.Kind))
            && receipt.Publication == request.Publication
            && receipt.RequestHash == RevitDrawingReceipts.Fingerprint(request.Drawing);
        NativeDrawingReceipt? stored = receiptMatches ? RevitDrawingReceipts.Read(storage) : null;
        if (stored is null || stored.NativeUniqueId != target.UniqueId
                || stored.RequestHash != receipt.RequestHash)
            throw new InvalidOperationException(
                "The native drawing does not match its accepted request and receipt.");
        // The storage element must be newly added like the others, but it is exempt from the
        // receipt-binding Matches test.
        Element[] elements = [target, .. related, storage];
        foreach (Element element in elements)
        {
            if (!audit.WasAdded(element.Id.Value)
                || (!ReferenceEquals(element, storage) && !RevitDrawingReceipts.Matches(element, receipt)))
                throw new InvalidOperationException(
                    "A drawing operation may admit only its newly created, receipt-bound elements.");
        }
        // A View target goes through RecordCreatedView with its kind treated as qualified, and the
        // loop below skips it instead of freezing it.
        if (target is View view)
            RecordCreatedView(view, qualifiedKind: true);
        foreach (Element element in elements)
        {
            if (ReferenceEquals(element, target) && target is View)
                continue;
            // A new marker is refused if any dependent was not added in this audit. The marker's
            // own id passes because the first loop already required it to be added.
            if (element is ElevationMarker && element.GetDependentElements(null).Any(id => !audit.WasAdded(id.Value)))
                throw new InvalidOperationException("A new elevation marker has a preexisting dependent.");
            // _step is known to be non-null here because receiptMatches required it.
            _latest[element.Id.Value] = Freeze(element, ReadNewViewIdentity);
            _scope.Add(element.Id.Value);
            _added.Add(element.Id.Value);
            _step!.Added.Add(element.Id.Value);
        }
    }

    /// <summary>
    /// Refuses nesting: a second call while one is running throws without touching the flag. The
    /// finally clause clears the flag whether Execute returns or throws, so the export recorders
    /// accept calls only while Execute runs.
    /// </summary>
    internal T ExecuteViewExportSetup<T>(string transactionName, Func<T> write, Func<T, bool> landed, Func<string, T> refused)
    {
        if (_admitsExportViews)
            throw new InvalidOperationException("A view export setup is already running.");
        _admitsExportViews = true;
        try { return Execute(transactionName, write, landed, refused); }
        finally { _admitsExportViews = false; }
    }

    internal void RecordCreatedExportView(View view)
    {
        RequireExportSetup();
        // && binds tighter than ||, so qualifiedKind is true for an orthographic 3D view or for
        // any elevation or section view. A perspective 3D view, or a plan, is recorded as
        // unqualified.
        RecordCreatedView(view, qualifiedKind: view is View3D view3D && !view3D.IsPerspective
            || view.ViewType is ViewType.Elevation or ViewType.Section);
    }

    internal void RecordCreatedExportMarker(ElevationMarker marker)
    {
        RequireExportSetup();
        // With no audit, the null-conditional yields null, which `is not true` treats as failure.
        // A missing audit therefore throws the same error as an unadded marker, and every
        // dependent other than the marker itself must also be new.
        RevitNativeEffectAudit? audit = RevitDocumentWriteGuard.CurrentAudit(_document);
        if (audit?.WasAdded(marker.Id.Value) is not true
            || marker.GetDependentElements(null).Any(id => id != marker.Id && !audit.WasAdded(id.Value)))
            throw new InvalidOperationException(
                $"The elevation marker {marker.Id.Value} is not wholly new in the view export's setup.");
        // RequireExportSetup has already ensured that _step is non-null.
        _latest[marker.Id.Value] = Freeze(marker, ReadNewViewIdentity);
        _scope.Add(marker.Id.Value);
        _added.Add(marker.Id.Value);
        _step!.Added.Add(marker.Id.Value);
    }

    private void RequireExportSetup()
    {
        // Both the flag set by ExecuteViewExportSetup and an active step are required.
        if (!_admitsExportViews || _step is null)
            throw new InvalidOperationException(
                "Export views are recorded only inside the view export's own setup step.");
    }

    // Canonical modeling geometry, which element moves rewrite while id, parameters, and
    // ordinary location remain unchanged.
    private static object? GeometrySignature(Element element, bool heightFollowsLevel)
    {
        // Elements without sketched geometry, such as basic walls, contribute no geometry member.
        if (!HasSketchedGeometry(element)) return null;
        // Only floors and openings supply a sketch, and an opening's sketch counts only when the
        // opening owns it. Every other sketched kind falls back to its model bounding box.
        Sketch? sketch = element switch
        {
            Floor floor => element.Document.GetElement(floor.SketchId) as Sketch,
            Opening => RevitSketchRewrite.SketchOf(element) is { } owned && owned.OwnerId == element.Id
                ? owned : null,
            _ => null
        };
        // Passing null to get_BoundingBox asks for the model bounding box. A sketch whose profile
        // yields no points gives a null profile rather than falling back to that box.
        BoundingBoxXYZ? profile = sketch is not null ? ProfileBox(sketch.Profile) : element.get_BoundingBox(null);
        SlabShapeEditor? shape = element switch
        {
            Floor floor => floor.GetSlabShapeEditor(),
            Toposolid solid => solid.GetSlabShapeEditor(),
            _ => null
        };
        // When the height follows the level, heights are taken relative to the outline's lowest point.
        double origin = heightFollowsLevel && profile is not null ? profile.Min.Z : 0;
        // Example: with heightFollowsLevel and a profile Min.Z of 10, a point at Z 12.5 is written
        // as 2.5, while X and Y stay absolute.
        double[] Value(XYZ point) => [point.X, point.Y, point.Z - origin];
        // Slab shape vertices are listed only when shape editing is enabled; otherwise shape is
        // null and only the bounds are compared.
        return new
        {
            min = profile is null ? null : Value(profile.Min),
            max = profile is null ? null : Value(profile.Max),
            shape = shape is not null && shape.IsEnabled
                ? shape.SlabShapeVertices.Cast<SlabShapeVertex>().Select(v => Value(v.Position)).ToArray()
                : null
        };
    }

    // A profile's bounds, from its tessellated boundary. An empty profile has none.
    private static BoundingBoxXYZ? ProfileBox(CurveArrArray profile)
    {
        // Tessellated points are used rather than curve endpoints, so an arc's bulge widens the
        // bounds.
        XYZ[] points = profile.Cast<CurveArray>().SelectMany(loop => loop.Cast<Curve>())
            .SelectMany(curve => curve.Tessellate()).ToArray();
        return points.Length == 0 ? null : new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
        };
    }

    // True for the sketch-hosted elements and for every wall that is not a basic wall.
    private static bool HasSketchedGeometry(Element element) =>
        element is Floor or Ceiling or RoofBase or Toposolid or Opening or WallFoundation
            or Stairs or StairsRun or StairsLanding or Railing or DirectShape
        || element is Wall { WallType.Kind: not WallKind.Basic };

    /// <summary>
    /// Builds one JSON string per element, and every call increments ElementStateReadCount. With
    /// default serializer options a null member is still written as null, so released aspects
    /// remain visible in the output.
    /// </summary>
    private string Read(
        Element element, IReadOnlyCollection<ElementField> fields,
        IReadOnlySet<Guid>? writableSchemas = null, IReadOnlySet<Guid>? writableParameters = null,
        IReadOnlySet<long>? writableBuiltins = null, bool normalizeLevelElevation = false,
        bool rebindNativeIdentity = false, IReadOnlySet<long>? viewScope = null,
        bool heightFollowsLevel = false, RailPathObservation? railPath = null,
        RailPathIndex? railPaths = null, IReadOnlyCollection<string>? requiredRailDatumViews = null,
        bool compareOnly = false,
        double? curtainGridDatumFeet = null,
        bool spansNoWrite = false,
        bool createdInOperation = false
    )
    {
        ElementStateReadCount++;
        bool geometry = RevitAddin.Core.NativeStateReleases.Geometry(fields);
        // Dimensions release their references when height follows the level, not only when
        // References is in the fields.
        bool releasesReferences = fields.Contains(ElementField.References)
            || heightFollowsLevel && element is Dimension;
        // Run center lines contribute an empty parameter list.
        object?[] parameters = RevitNativeObjectFacts.IsRunCenterLine(element)
            ? [] : ParameterStates(element, fields, writableParameters, writableBuiltins, geometry);
        View[] views = RelevantViews(element);
        // pinned is recorded only when the fields do not contain Pinned. Stair supports are listed
        // as sorted unique ids, and an unresolvable support throws. writableSchemas falls back to
        // WritableIntegrationSchemas. The serialized text then passes through WithRoofMullionShape
        // and WithKindState, in that order.
        return WithKindState(element, WithRoofMullionShape(element, JsonSerializer.Serialize(
            new
            {
                pinned = !fields.Contains(ElementField.Pinned) ? (bool?)element.Pinned : null,
                nativeClass = RevitAddin.Core.NativeStateReleases.NativeClass(fields)
                    ? null : element.GetType().FullName,
                category = RevitAddin.Core.NativeStateReleases.Category(fields, element is Wall) ? null : element.Category?.Id.Value,
                groupId = element.GroupId.Value,
                designOption = element.DesignOption?.UniqueId,
                type = RevitAddin.Core.NativeStateReleases.Type(fields) ? null : _document.GetElement(element.GetTypeId())?.UniqueId,
                host = HostState(element, fields),
                wallOrientation = WallOrientationState(element, fields),
                placement = PlacementState(element, fields),
                placementPoint = PlacementPointState(element, fields, heightFollowsLevel),
                angle = AngleState(element, fields),
                locationCurve = LocationCurveState(element, fields, heightFollowsLevel, spansNoWrite, createdInOperation),
                railSketchPlane = RailSketchPlaneState(element, fields, heightFollowsLevel, railPath, railPaths),
                curtainGrid = CurtainGridState(element, curtainGridDatumFeet),
                continuousRail = ContinuousRailState(element, fields, railPath),
                path3d = Path3dState(element, fields, railPath, railPaths),
                stairSupports = !rebindNativeIdentity && !RevitAddin.Core.NativeStateReleases.Geometry(fields)
                                  && element is Stairs supported
                    ? supported.GetStairsSupports().Select(id => _document.GetElement(id)?.UniqueId
                        ?? throw new InvalidOperationException("A stair support is unavailable."))
                        .Order().ToArray()
                    : null,
                stairSupport = !RevitAddin.Core.NativeStateReleases.Geometry(fields) && IsStairSupport(element)
                    ? StairSupportGeometry(element, heightFollowsLevel) : null,
                observedRailDatum = ObservedRailDatumState(element, views, railPath,
                    railPaths, requiredRailDatumViews),
                railCurveAppearance = RailCurveAppearance(element),
                grids = GridState(element, fields, views, viewScope),
                parameters = parameters,
                geometry = RevitAddin.Core.NativeStateReleases.Geometry(fields) ? null : GeometrySignature(element, heightFollowsLevel),
                levelBubbleVisibility = element is Level _leveled ? LevelState(_leveled, normalizeLevelElevation) : null,
                references = ReferenceStates(element, releasesReferences, compareOnly),
                dimensionStyle = DimensionState(element, releasesReferences),
                tag = TagState(element, fields),
                viewOverrides = OverrideStates(element, views),
                nativeMetadata = RevitNativeMetadataState.ReadStorage(
                    element, writableSchemas ?? WritableIntegrationSchemas(element, fields),
                    rebindNativeIdentity)
            })));
    }

    /// <summary>
    /// Chooses which parameters enter the state and marks each as allowed or not.
    /// </summary>
    private static object?[] ParameterStates(Element element, IReadOnlyCollection<ElementField> fields,
        IReadOnlySet<Guid>? writableParameters, IReadOnlySet<long>? writableBuiltins, bool geometry)
    {
        // Authorized ids come from the fields and are widened by the caller's writable built-ins.
        HashSet<long> authorized = AuthorizedParameters(fields);
        if (writableBuiltins is not null)
            authorized.UnionWith(writableBuiltins);
        bool retypesElement = RevitAddin.Core.NativeStateReleases.Type(fields);
        bool writesMaterial = fields.Contains(ElementField.Material);
        // A retype releases the body material unless a global parameter drives it.
        Parameter? bodyMaterial = (retypesElement || writesMaterial)
            && element is FamilyInstance body
                ? RevitFramingMaterial.OwnedBodyMaterialParameterOf(body) : null;
        long? bodyId = bodyMaterial?.Id.Value;
        // The body material is dropped only on a retype, and only when it cannot take, or has no,
        // associated global parameter. Example: retyping a framing instance whose body material
        // has no global parameter omits that parameter. Writing Material instead keeps it and
        // marks it allowed.
        bool retypeReleasesBody = retypesElement && bodyMaterial is not null
            && (!bodyMaterial.CanBeAssociatedWithGlobalParameters()
                || bodyMaterial.GetAssociatedGlobalParameter() == ElementId.InvalidElementId);
        // Ordering by id keeps the array stable between reads. MEP systems are allowed only
        // through SystemEvidenceCarrier, while other elements qualify through any one of the
        // listed grants. Derived values are then removed, and a parameter that is not allowed
        // stays only if it holds authored state.
        return element.Parameters.Cast<Parameter>()
            .Where(parameter => !retypeReleasesBody || parameter.Id.Value != bodyId)
            .OrderBy(parameter => parameter.Id.Value)
            .Select(parameter => (parameter,
                allowed: element is MEPSystem
                        ? SystemEvidenceCarrier(parameter, fields)
                        : authorized.Contains(parameter.Id.Value)
                          || (writesMaterial && parameter.Id.Value == bodyId)
                          || (parameter.IsShared && (writableParameters?.Contains(parameter.GUID) ?? false))
                          || (element is FamilyInstance
                              && fields.Contains(ElementField.Materials)
                              && parameter.Definition is InternalDefinition { BuiltInParameter: BuiltInParameter.INVALID })
                          || AuthorizedIntegrationParameter(parameter, fields)
                          || (geometry && IsDerivedGeometry(parameter))
            ))
            .Where(row => !IsDerivedValue(row.parameter)
                && !FramingPlacementDerives(element, row.parameter, fields)
                && !RoomTagFollowDerives(element, row.parameter, fields)
                && (row.allowed || HoldsAuthoredState(row.parameter)))
            .Select(row => ParameterState(row.parameter, row.allowed)).ToArray();
    }

    /// <summary>
    /// A dimension with no owner view has no relevant views, and other dimensions use their own
    /// views. Every other element uses the overridable views.
    /// </summary>
    private View[] RelevantViews(Element element) => element switch
    {
        Dimension dimension => dimension.OwnerViewId != ElementId.InvalidElementId ? DimensionViews(dimension) : [],
        _ => OverridableViews()
    };

    /// <summary>
    /// Null when the host is released, the element is not a family instance, or it has no host.
    /// </summary>
    private static string? HostState(Element element, IReadOnlyCollection<ElementField> fields) =>
        RevitAddin.Core.NativeStateReleases.Host(fields) ? null : (element as FamilyInstance)?.Host?.UniqueId;

    /// <summary>
    /// Whether the flip is released depends on whether the wall has a sketch; the direction is
    /// released separately.
    /// </summary>
    private static object? WallOrientationState(Element element, IReadOnlyCollection<ElementField> fields) =>
        element is Wall wall ? new
        {
            flipped = RevitAddin.Core.NativeStateReleases.WallFlip(fields, wall.SketchId != ElementId.InvalidElementId)
                ? null : (bool?)wall.Flipped,
            direction = RevitAddin.Core.NativeStateReleases.WallDirection(fields) ? null : Point(wall.Orientation)
        } : null;

    /// <summary>
    /// Null for anything but a family instance and when the native class is released. Each flip and
    /// the mirror state become null on their own release.
    /// </summary>
    private object? PlacementState(Element element, IReadOnlyCollection<ElementField> fields) =>
        element is FamilyInstance instance && !RevitAddin.Core.NativeStateReleases.NativeClass(fields) ? new
        {
            placement = instance.Symbol.Family.FamilyPlacementType.ToString(),
            hostFace = instance.HostFace?.ConvertToStableRepresentation(_document),
            superComponent = instance.SuperComponent?.UniqueId,
            handFlip = RevitAddin.Core.NativeStateReleases.HandFlip(fields) ? null : (bool?)instance.HandFlipped,
            facingFlip = RevitAddin.Core.NativeStateReleases.FacingFlip(fields) ? null : (bool?)instance.FacingFlipped,
            mirrored = RevitAddin.Core.NativeStateReleases.Mirrored(fields) ? null : (bool?)instance.Mirrored
        } : null;

    /// <summary>
    /// Rooms are passed to the release test as a distinct case. When height follows the level, Z is
    /// written as null so only the plan position is kept. Under PlacementPointRoundOff, the same
    /// value is wrapped under the withinRoundOff key.
    /// </summary>
    private static object? PlacementPointState(Element element, IReadOnlyCollection<ElementField> fields,
        bool heightFollowsLevel) =>
        RevitAddin.Core.NativeStateReleases.PlacementPoint(fields, element is Room)
        || element.Location is not LocationPoint point ? null
        : RevitAddin.Core.NativeStateReleases.PlacementPointRoundOff(fields)
            ? new Dictionary<string, double?[]>(StringComparer.Ordinal) { ["withinRoundOff"] = heightFollowsLevel ? [point.Point.X, point.Point.Y, null] : ProtectedPoint(point.Point, fields) } : heightFollowsLevel ? [point.Point.X, point.Point.Y, null]
        : ProtectedPoint(point.Point, fields);

    // The plan rotation of a point-located element, in its canonical form.
    private static double? AngleState(Element element, IReadOnlyCollection<ElementField> fields) =>
        RevitAddin.Core.NativeStateReleases.Rotation(fields, element is Room)
        || element.Location is not LocationPoint point ? null
        : RevitAddin.Core.PlanRotation.Canonical(point.Rotation);
}
