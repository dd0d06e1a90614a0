/*
 * Decides which native Revit elements the before/after audit recognizes, pulls loaded families and
 * curtain-panel swaps into the observed state, and takes a census of element ids when the
 * preservation is built with mutation allowed. KnownKind accepts panels, mullions, a list of API
 * classes and several category or fact checks; family instances qualify through their top-level
 * placed instance, and only when each sub-component is itself a nested component.
 * QualifyContinuousRailPaths rewrites rows of an observed tree for the continuous rails of a
 * railing root, attaching RailPathObservation data and limiting path rows to geometry changes.
 * ContinuousRailPathState and Path3dState collapse to a CollapsedRailPath marker while the
 * host-relative offset still matches the recorded one. The constructor creates the shared
 * collections, such as _latest, _scope and _modified, that PermitCatalogRowLoad and other members
 * read and write.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Before/after audit of one Revit document's native element changes.
/// </summary>
internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// Category ids compared with Category.Id.Value by IsStairSupport, IsRailDatum and
    /// IsRailPathExtension; each check also needs a specific runtime type, so a matching id alone
    /// does not qualify an element.
    /// </summary>
    private const long StairSupportCategoryId = -2000123;
    private const long RailDatumCategoryId = -2000530;
    private const long RailPathExtensionCategoryId = -2000954;

    /// <summary>
    /// In-place family instances are rejected. A nested instance is judged by the placement of its
    /// top-level ancestor, so a nested component is known when the whole assembly is placed in a
    /// qualified way.
    /// </summary>
    private static bool KnownKind(Element element)
    {
        if (element is Panel || element is Mullion)
        {
            return true;
        }
        if (element is FamilyInstance instance)
        {
            // KnownPlacedInstance rejects any instance with a SuperComponent, so a nested instance
            // has to be judged through TopLevelInstance, or it could never pass.
            if (!instance.Symbol.Family.IsInPlace
                && (IsNestedComponent(instance)
                    ? KnownPlacedInstance(TopLevelInstance(instance))
                    : KnownPlacedInstance(instance)))
            {
                // An instance with a qualified placement is still rejected if any sub-component id
                // resolves to nothing or to an element that is not a nested component; an instance
                // with no sub-components passes, because All over an empty sequence is true.
                return instance.GetSubComponentIds().All(id =>
                    instance.Document.GetElement(id) is { } component
                    && IsNestedComponent(component));
            }
            return false;
        }
        // The type patterns also match subclasses of the listed classes, unlike the exact-type
        // checks in IsStairSupport and IsRailDatum.
        return element is Wall or Floor or Ceiling or Grid or ModelCurve
                or Sketch or SketchPlane or Dimension or IndependentTag
                or Room or Level or ReferencePlane or Opening
                or WallFoundation or RoofBase or Toposolid or Stairs
                or StairsRun or StairsLanding or StairsPath or Railing
                or ContinuousRail or Path3d or DirectShape
                or CurtainGridLine or SpatialElementTag or MEPCurve
                or MEPSystem
            || IsStairSupport(element)
            || IsRailDatum(element)
            || IsRailPathExtension(element)
            || RevitNativeObjectFacts.IsRunCenterLine(element)
            || RevitNativeObjectFacts.HasNoAuthorableSurface(element);
    }

    private static bool IsStairSupport(Element element)
    {
        // The exact-type comparison excludes every subclass of Element, so only plain Element
        // objects in this category count, and only when they have no subelements.
        if (element.GetType() == typeof(Element)
            && element.Category is { } category
            && category.Id.Value == StairSupportCategoryId)
        {
            return element.GetSubelements().Count == 0;
        }
        return false;
    }

    private static bool IsRailDatum(Element element)
    {
        // Only objects whose runtime type is exactly DatumPlane, and not any subclass, can match.
        if (element.GetType() == typeof(DatumPlane)
            && element.Category is { } category
            && category.Id.Value == RailDatumCategoryId)
        {
            return element.GetSubelements().Count == 0;
        }
        return false;
    }

    private static bool IsRailPathExtension(Element element)
    {
        // Any CurveElement subclass matches here, and subelements are not checked.
        return element is CurveElement
            && element.Category is { } category
            && category.Id.Value == RailPathExtensionCategoryId;
    }

    private static bool KnownPlacedInstance(FamilyInstance instance)
    {
        // Requires a loadable family, no parent component, and placement facts accepted by
        // FamilyPlacementProfile.IsQualified.
        return !instance.Symbol.Family.IsInPlace
            && instance.SuperComponent is null
            && FamilyPlacementProfile.IsQualified(PlacementFacts(instance));
    }

    private static FamilyPlacementFacts PlacementFacts(FamilyInstance instance)
    {
        var hostFace = instance.HostFace;
        var placement = instance.Symbol.Family.FamilyPlacementType.ToString();
        var hostedOnFace = hostFace is not null;
        // faceOfHost is true only when the host face reference points at the host element itself,
        // and false when it points at another element or there is no host.
        var faceOfHost = hostFace is not null
            && instance.Host is { } host
            && hostFace.ElementId == host.Id;
        return new FamilyPlacementFacts(placement, hostedOnFace, faceOfHost,
            instance.Host is Level, IsTitleBlock(instance),
            instance.Host is Wall, instance.Host is Ceiling);
    }

    internal static bool IsTitleBlock(Element element)
    {
        return element is FamilyInstance
            && element.Category is { } category
            && category.BuiltInCategory == BuiltInCategory.OST_TitleBlocks;
    }

    private static string PlacementDescription(Element element)
    {
        // Non-family elements and instances without a family give an empty string, so the result
        // can be appended to diagnostic text in every case; otherwise it reads like ";
        // placement=OneLevelBased; host=Level; hostFace=False".
        if (element is not FamilyInstance { Symbol.Family: { } family } instance)
        {
            return "";
        }
        return $"; placement={family.FamilyPlacementType}; host={instance.Host?.GetType().Name ?? "none"}; hostFace={instance.HostFace is not null}";
    }

    private static bool IsNestedComponent(Element element)
    {
        // Having a parent is not enough: RevitDependentElements.KindOf, given NoRailingParts, must
        // classify the pair as NestedComponent.
        return element is FamilyInstance { SuperComponent: { } parent } instance
            && RevitDependentElements.KindOf(instance, parent, NoRailingParts)
                == DependentKind.NestedComponent;
    }

    private static IEnumerable<ElementId> DependentsOf(Element element)
        => element switch
    {
        FamilyInstance instance => instance.GetDependentElements(null)
            .Union(instance.GetSubComponentIds()),
        MEPCurve { MEPSystem: { } system } curve =>
            curve.GetDependentElements(null).Append(system.Id),
        _ => element.GetDependentElements(null)
    };

    private static FamilyInstance TopLevelInstance(FamilyInstance instance)
    {
        var top = instance;
        // Climbs SuperComponent links until an instance without a FamilyInstance parent is
        // reached; an instance with no parent is returned unchanged.
        while (top.SuperComponent is FamilyInstance parent)
        {
            top = parent;
        }
        return top;
    }

    /// <summary>
    /// Brings a loaded family, its symbols and its placed instances into the
    /// observation scope and records them as modified; elements not yet
    /// observed are frozen at their current state first.
    /// </summary>
    internal void PermitCatalogRowLoad(Autodesk.Revit.DB.Family family)
    {
        ArgumentNullException.ThrowIfNull(family);
        var ids = new HashSet<long> { family.Id.Value };
        // Symbols come from the family; instances come from scanning every FamilyInstance in the
        // document, and the null-conditional access skips instances that lack a symbol or family.
        var symbols = family.GetFamilySymbolIds()
            .Select(_document.GetElement).OfType<FamilySymbol>();
        var instances = new FilteredElementCollector(_document)
            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(instance =>
                instance.Symbol?.Family?.Id == family.Id);
        foreach (var element in symbols.Concat<Element>(instances))
        {
            var elementId = element.Id.Value;
            ids.Add(elementId);
            // Only elements this preservation did not create, with no frozen latest state and no
            // pending layer write, are frozen now, so an existing baseline is never overwritten by
            // the post-load state.
            if (!OwnsCreated(elementId)
                && !_latest.ContainsKey(elementId)
                && !_layerWrites.ContainsKey(elementId))
            {
                _latest[elementId] = Freeze(element, ReadFullCached);
            }
        }
        // The family and its symbols and instances join the scope and the modified set; the
        // current step, if one is open, records them as modified too.
        _scope.UnionWith(ids);
        _modified.UnionWith(ids);
        _step?.Modified.UnionWith(ids);
    }

    /// <summary>
    /// Records that an operation kept using a pre-existing document type
    /// rather than rewriting that type.
    /// </summary>
    internal static void PermitTypeReference(ElementType type)
    {
        // If no audit is current for the type's document, or that audit has no preservation, the
        // null-conditional calls do nothing.
        RevitDocumentWriteGuard.CurrentAudit(type.Document)
            ?.Preservation?.RecordKeptDefinition(type);
    }

    /// <summary>
    /// Captures a curtain panel before a cell swap. The returned action enlists
    /// the capture and marks the panel as swapped at the current observation.
    /// </summary>
    internal Action CaptureCellSwap(
        FamilyInstance panel,
        Action<string> reportFailure,
        MetadataRelease clears = null)
    {
        // The panel is captured immediately. Enlisting the capture and recording the observation
        // counter wait until the caller invokes the returned action.
        var before = Capture(panel, RevitCurtainGridCells.SwapFields,
            reportFailure, null, null, null, false, clears);
        var id = panel.Id.Value;
        return () =>
        {
            Enlist(before);
            // Storing the current _observations value lets IsLeftToACellSwap treat any sequence at
            // or below it as belonging to the swap.
            _cellSwaps[id] = _observations;
        };
    }

    private bool IsLeftToACellSwap(
        long id,
        long rootId,
        long sequence)
    {
        // The root under check is never excluded. For example, a panel swapped at observation 5 is
        // left to the swap for sequence 5 but not for sequence 6.
        return id != rootId
            && _cellSwaps.TryGetValue(id, out var swappedAt)
            && sequence <= swappedAt;
    }

    private void QualifyContinuousRailPaths(
        ObservedTree tree,
        Element root,
        IReadOnlyCollection<ElementField> fields)
    {
        // Only railing roots whose written fields move the rail-path anchor are processed; in
        // every other case the tree is left unchanged.
        if (root is not Railing host
            || !NativeRelations.AnchorWriteMoves(
                NativeRelation.RailPathRail,
                fields))
        {
            return;
        }

        var allowed = new[] { ElementField.Geometry };
        // Maps each row's unique id to its index in tree.Elements so rows can be replaced in
        // place; ToDictionary throws if two rows share a unique id.
        var rows = tree.Elements.Select(
                (row, index) => (row.Uid, index))
            .ToDictionary(row => row.Uid, row => row.index,
                StringComparer.Ordinal);
        var rails = tree.Elements.Select(row => _document.GetElement(row.Uid))
            .OfType<ContinuousRail>()
            .ToArray();
        // The path index is read for exactly the continuous rails found among the observed rows.
        tree.RailUids = rails.Select(rail => rail.UniqueId).ToArray();
        var paths = ReadRailPathIndex(tree.RailUids);
        // Rails whose paths are already declared dependents are skipped. Every other rail
        // qualifies itself, then its unique main paths, sketch planes, model curves and datums
        // that are also rows of the tree.
        foreach (var rail in rails.Where(
            candidate => !RailPathsAreDeclaredDependents(candidate, paths)))
        {
            QualifyObservation(rail, rail);
            foreach (var pathId in paths.MainPaths.GetValueOrDefault(rail.UniqueId)
                ?? [])
            {
                if (paths.IsUnique(rail.UniqueId, pathId)
                    && rows.ContainsKey(pathId)
                    && _document.GetElement(pathId) is Path3d path)
                {
                    QualifyObservation(rail, path);
                }
            }
            foreach (var planeId in paths.PlanesOf(rail.UniqueId)
                .Where(id => paths.IsUnique(rail.UniqueId, id)))
            {
                // A plane is attached only if nothing else depends on it and both its frame
                // relative to the rail and the host offset can be read; if any of these fails, the
                // row stays ordinary.
                if (rows.ContainsKey(planeId)
                    && _document.GetElement(planeId) is SketchPlane plane
                    && HasNoOtherPlaneDependents(plane)
                    && RailPlaneFrameOf(paths, rail, plane) is { } anchor
                    && HostOffsetOf(host, rail) is { } planeHostOffset)
                {
                    QualifyPathObservation(plane,
                        new RailPathObservation(host.UniqueId, rail.UniqueId,
                            plane.UniqueId, planeHostOffset, Plane: anchor,
                            Datum: null));
                }
            }
            foreach (var curveId in paths.CurvesOf(rail.UniqueId)
                .Where(id => paths.IsUnique(rail.UniqueId, id)))
            {
                if (rows.ContainsKey(curveId)
                    && _document.GetElement(curveId) is ModelCurve curve
                    && HostOffsetOf(host, rail) is { } curveHostOffset)
                {
                    QualifyPathObservation(curve,
                        new RailPathObservation(host.UniqueId, rail.UniqueId,
                            curve.UniqueId, curveHostOffset, Plane: null,
                            Datum: null));
                }
            }
            foreach (var datumId in paths.DatumsOf(rail.UniqueId)
                .Where(id => paths.IsUnique(rail.UniqueId, id)))
            {
                if (rows.ContainsKey(datumId)
                    && _document.GetElement(datumId) is DatumPlane datum
                    && CaptureRailDatum(rail, datum) is { } datumObservation
                    && HostOffsetOf(host, rail) is { } datumHostOffset)
                {
                    QualifyPathObservation(datum,
                        new RailPathObservation(host.UniqueId, rail.UniqueId,
                            datum.UniqueId, datumHostOffset,
                            Plane: null, datumObservation));
                }
            }

            // When current differs from the rail and the rail's path identity may be regenerated,
            // the row is limited to geometry changes. A rail unique to itself then records its
            // path state under its own uid. Otherwise a unique Path3d records a state only if that
            // state collapsed and FreezeElement returns true.
            void QualifyObservation(Element baseline, Element current)
            {
                if (!baseline.UniqueId.Equals(current.UniqueId,
                        StringComparison.Ordinal)
                    && RailingPathIdentityMayBeRegenerated(rail)
                    && rows.TryGetValue(current.UniqueId, out var row))
                {
                    tree.PathTypedObservations.TryAdd(row, allowed);
                }
                if (paths.IsUnique(rail.UniqueId, rail.UniqueId)
                    && HostOffsetOf(host, rail) is { } host_offset)
                {
                    var state = new ObservationState(current.Name,
                        ContinuousRailPathState(rail, fields,
                            new RailPathObservation(host.UniqueId, rail.UniqueId,
                                rail.UniqueId, host_offset,
                                Plane: null,
                                Datum: null)),
                        current.GetTypeId().Value);
                    // TryAdd keeps the first state for each uid, so later calls for the same rail
                    // never replace its entry.
                    tree.AnchorIrrelevantPathRailStates.TryAdd(rail.UniqueId,
                        state);
                }
                else if (current is Path3d observed_path
                    && paths.IsUnique(rail.UniqueId, observed_path.UniqueId)
                    && HostOffsetOf(host, rail) is { } observed_offset
                    && ContinuousRailPathState(rail, fields,
                        new RailPathObservation(host.UniqueId, rail.UniqueId,
                            observed_path.UniqueId, observed_offset,
                            Plane: null,
                            Datum: null))
                        is CollapsedRailPath whole_path_changed
                    && whole_path_changed.FreezeElement())
                {
                    tree.AnchorIrrelevantPathRailStates.TryAdd(observed_path.UniqueId,
                        new ObservationState(observed_path.Name, whole_path_changed,
                            observed_path.GetTypeId().Value));
                }
            }

            void QualifyPathObservation(
                Element element,
                RailPathObservation observation)
            {
                // Elements without a row in the tree are ignored.
                if (!rows.TryGetValue(element.UniqueId, out var row))
                {
                    return;
                }
                tree.PathTypedObservations.TryAdd(row, allowed);
                // The row is read and later verified under the observation, so its offset is checked.
                var observed = tree.Elements[row];
                // The row is replaced by a copy whose state is reread under the rail-path
                // observation and which carries that observation.
                tree.Elements[row] = observed with
                {
                    State = ReadObserved(tree, element, observed.Fields, observation, paths),
                    RailPath = observation,
                };
            }
        }
    }

    /// <summary>
    /// A geometry write that leaves the rail at its original host offset
    /// collapses to a marker state; otherwise the full rail path is read.
    /// </summary>
    private object ContinuousRailPathState(
        ContinuousRail rail,
        IReadOnlyCollection<ElementField> fields,
        RailPathObservation observation)
    {
        // Example: a geometry write whose observation names this rail, with the current
        // host-relative offset still equal to the recorded one, yields CollapsedRailPath(true). A
        // missing observation, another rail uid or a changed offset yields the full path read from
        // GetPath.
        return fields.Contains(ElementField.Geometry)
            && observation is not null
            && observation.RailUid == rail.UniqueId
            && HasOriginalHostOffset(rail, observation)
            ? new CollapsedRailPath(true)
            : RailPathState(rail.GetPath());
    }

    private object Path3dState(
        Element element,
        IReadOnlyCollection<ElementField> fields,
        RailPathObservation observation,
        RailPathIndex paths)
    {
        if (element is not Path3d path)
        {
            return null;
        }
        // Collapses only for a geometry write on a path unique to the observed rail with an
        // unchanged offset, and a null index counts as not unique; otherwise each curve loop is
        // read as its own path state.
        return fields.Contains(ElementField.Geometry)
            && observation is not null
            && paths?.IsUnique(observation.RailUid, path.UniqueId) == true
            && HasOriginalHostOffset(path, observation)
            ? new CollapsedRailPath(true)
            : path.AllCurveLoops.Cast<CurveArray>().Select(loop =>
                RailPathState(loop.Cast<Curve>())).ToArray();
    }

    private bool HasOriginalHostOffset(
        Element element,
        RailPathObservation observation)
    {
        // The observation applies only to the element it was recorded for. Host and rail are
        // looked up again by uid, must still be linked through HostRailingId, and the freshly
        // computed offset must match the stored one.
        if (element.UniqueId != observation.ElementUid)
        {
            return false;
        }
        return _document.GetElement(observation.HostUid) is Railing host
            && _document.GetElement(observation.RailUid) is ContinuousRail rail
            && rail.HostRailingId == host.Id
            && HostOffsetOf(host, element) is { } offset
            && observation.Offset.Matches(offset);
    }

    private static RailingPathOffset? HostOffsetOf(
        Railing host,
        Element element)
    {
        var offsetParameter = host.get_Parameter(
            BuiltInParameter.WALL_PATH_OFFSET);
        // A missing or non-double WALL_PATH_OFFSET parameter, an unreadable host path or an
        // element without a readable path yields null, which the callers treat as no
        // qualification.
        if (offsetParameter is null
            || offsetParameter.StorageType != StorageType.Double
            || RevitRailingCreator.PathSegmentsOf(host) is not
                { } hostPath
            || RailElementPathOf(element) is not { } elementPath)
        {
            return null;
        }
        return RailingPath.HostRelativeOffsetOf(hostPath, elementPath,
            offsetParameter.AsDouble());
    }

    /// <summary>
    /// Only continuous rails and single-loop Path3d elements have a path; a Path3d with several
    /// loops yields null, so HostOffsetOf returns null for it.
    /// </summary>
    private static IReadOnlyList<RailingSegment> RailElementPathOf(
        Element element) => element switch
    {
        ContinuousRail rail => RevitRailingCreator.PathSegmentsOf(
            rail.GetPath()),
        Path3d path when path.NumCurveLoops == 1 =>
            RevitRailingCreator.PathSegmentsOf(
                path.AllCurveLoops.Cast<CurveArray>().Single().Cast<Curve>()),
        _ => null
    };

    /// <summary>
    /// Counts only creation-census reads made by the snapshot engine. They are
    /// diagnostic instrumentation, not document state, and separating them keeps
    /// exact call-count admission proofs free of selector implementation detail.
    /// </summary>
    internal static long CreationCollectorReadCount { get; private set; }

    private static CreationEntryCensus ReadCreationEntry(
        Document document)
    {
        // Takes two collector reads, one for types and one for instances, and both are counted in
        // CreationCollectorReadCount.
        var types = ReadCreationTypes(document);
        CreationCollectorReadCount++;
        using var instances =
            new FilteredElementCollector(document);
        var ids = new HashSet<long>();
        var facts = new Dictionary<long, NativeEffectFacts>();
        foreach (var element in instances.WhereElementIsNotElementType())
        {
            var id = element.Id.Value;
            ids.Add(id);
            // Every non-type element id is recorded, but native effect facts are kept only for
            // elements whose runtime type is exactly Element.
            if (element.GetType() == typeof(Element))
            {
                facts.Add(id, RevitNativeObjectFacts.Of(element, false));
            }
        }
        return new(types, ids, facts);
    }

    private static HashSet<long> ReadCreationTypes(Document document)
    {
        CreationCollectorReadCount++;
        using var types = new FilteredElementCollector(document);
        return types.WhereElementIsElementType()
            .ToElementIds()
            .Select(id => id.Value)
            .ToHashSet();
    }

    /// <summary>
    /// Binds the preservation to one document; when asked, it also records the
    /// document's element types and instances at entry.
    /// </summary>
    public RevitNativePreservation(
        Document document,
        bool allowMutation = false)
    {
        _document = document;
        _cellSwaps = [];
        // The census is taken only when mutation is allowed; otherwise _creationAtEntry stays null
        // and TypesAtEntry returns null. ReadCreationEntry is static, so running it before the
        // other collections exist is harmless.
        _creationAtEntry = allowMutation
            ? ReadCreationEntry(_document)
            : null;
        _latest = new();
        _scope = new();
        _added = new();
        _modified = new();
        _deleted = new();
        _created = new();
        _activated = new();
        _layerWrites = new();
        // Both destructive maps compare unique-id keys ordinally, matching the ordinal row lookup
        // in QualifyContinuousRailPaths.
        _destructiveFreshness = new(StringComparer.Ordinal);
        _destructiveSettled = new(StringComparer.Ordinal);
        _recoveryDependencies = [];
        _unobservedNeighborRetries = [];
        _verification = new();
    }

    /// <summary>
    /// Null when the preservation was constructed without allowMutation.
    /// </summary>
    private IReadOnlySet<long> TypesAtEntry => _creationAtEntry?.Types;
}
