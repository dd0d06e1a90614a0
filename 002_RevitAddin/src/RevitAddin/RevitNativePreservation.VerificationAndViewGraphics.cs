/*
 * Decides whether Revit's undeclared side effects in a step can be explained and retried, and
 * verifies that protected native elements kept the state they were allowed to keep.
 * ObserveUnobservedNeighbors turns each undeclared modification into an Observation, using
 * RegeneratedNeighborReleases to pick which fields Revit may rewrite on that neighbor.
 * VerifyChanged and Verify hand ProtectionIds, VerifyProtectedId and SharedContextChanged to the
 * shared NativeStateVerification, which reads the _layerWrites, _activated, _latest and _deleted
 * maps. The view-graphics helpers build comparable snapshots of a view's visibility, category and
 * filter overrides and crop region.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// Returns null when there is nothing to explain or when any effect cannot be explained, so the
    /// caller's refusal stands; it only returns evidence when every undeclared change was turned
    /// into an observation.
    /// </summary>
    private RetryEvidence? ObserveUnobservedNeighbors(string transactionName,
        UnobservedEffects effects, IReadOnlySet<long> deleted,
        IReadOnlySet<long> declared, Func<long, bool> owned)
    {
        if (effects.IsEmpty)
            return null;
        try
        {
            // Despite its name, this keeps the ids whose element is gone or is not Revit's
            // bookkeeping; any such deletion cannot be explained and aborts the retry through the
            // catch below.
            var bookkeepingDeleted = effects.Deleted.Where(id =>
            {
                var neighbor = _document.GetElement(new ElementId(id));
                return neighbor is null || !RevitNativeObjectFacts.IsRevitsBookkeeping(neighbor);
            }).ToArray();
            if (bookkeepingDeleted.Length > 0)
                throw new InvalidOperationException(
                    $"Native element {bookkeepingDeleted[0]} was deleted and is not Revit's bookkeeping.");
            // Declared ids and Revit's own modifications are treated as moving together, so a
            // neighbor that follows another undeclared neighbor is still recognized.
            var moving = new MovedInStep(_document,
                new HashSet<long>(declared.Concat(effects.Modified)));
            // A modified id that no longer resolves throws here and ends in the warning path
            // rather than producing a partial observation.
            var neighbors = effects.Modified.Select(id =>
                _document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException(
                    $"Native element {id} is not available to observe.")).ToArray();
            var modifiedIds = new HashSet<long>(effects.Modified);
            // Sketch parts of a moving owner are skipped; types other than curtain panel types and
            // non-template plan views are protected whole, and every other neighbor is captured
            // with only the fields its relation releases.
            var observations = neighbors
                .Where(neighbor => !moving.IsSketchPartOfAMovingOwner(neighbor, modifiedIds))
                .Select(neighbor => neighbor switch
                {
                    ElementType type when type is not PanelType => ProtectedWhole(type),
                    ViewPlan view when !view.IsTemplate => ProtectedWhole(view),
                    _ => Capture(neighbor, RegeneratedNeighborReleases(neighbor, owned, moving), null, deleted, null,
                        moving.Ids, true, null, true, declared, true),
                }).ToArray();
            // Only the first 12 ids are logged; kinds are grouped and ordered by count, most
            // frequent first.
            Serilog.Log.Information(
                "[apply-unobserved-neighbors] {Step}: Revit modified {Count} and deleted {Deleted} element(s) the writer did not declare ({Ids}; by kind: {Kinds}); observing them and retrying once",
                transactionName, effects.Modified.Count, effects.Deleted.Count,
                string.Join(",", effects.Modified.Concat(effects.Deleted).Take(12)),
                string.Join(", ", neighbors.GroupBy(KindOf)
                    .OrderByDescending(kind => kind.Count())
                    .Select(kind => $"{kind.Key} {kind.Count()}")));
            // The step name is recorded so the retry can be counted or limited elsewhere.
            _unobservedNeighborRetries.Add(transactionName);
            return new RetryEvidence(observations, effects.Deleted.ToHashSet());
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(
                "[apply-unobserved-neighbors] {Step}: cannot explain what Revit changed ({Reason}); the refusal stands",
                transactionName, exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Freezes the type's full state and builds an observation whose check passes only while the
    /// same id still resolves to an ElementType with the same UniqueId and an unchanged state on
    /// standing views; the second delegate re-freezes it with the same reader.
    /// </summary>
    private Observation ProtectedWhole(ElementType type)
    {
        var state = Freeze(type, current => TypeState(
            (ElementType)current));
        return new Observation(
            new HashSet<long> { state.Id },
            () => _document.GetElement(new ElementId(state.Id)) is ElementType current &&
                current.UniqueId == state.Uid &&
                SameOnStandingViews(state.State, state.Read(current), current),
            () => [Freeze(_document.GetElement(new ElementId(state.Id))!, state.Read)],
            [state]);
    }
    /// <summary>
    /// Maps a regenerated neighbor to the relation that explains its change, then asks
    /// NativeRelations which fields that relation releases given ownership and pinning. Arms are
    /// tried in order and the first match wins, so for example any Wall takes the hosted-instance
    /// rule before the generic hosted check further down.
    /// </summary>
    internal static ElementField[] RegeneratedNeighborReleases(
        Element neighbor, Func<long, bool> owned, MovedInStep moving)
    {
        // Columns and foundations only follow a grid when the step moves a grid and their
        // moves-with-grid parameter is set.
        var relation = neighbor switch
        {
            Wall => NativeRelation.InstancesHostedByAMovedOwner,
            Room => NativeRelation.RoomBoundaryBoundedByMovedCosmetics,
            RoomTag roomTag when FollowsItsRoom(roomTag, moving.Ids) =>
                NativeRelation.RoomTagFollowsItsRoom,
            Floor or Ceiling or FootPrintRoof => NativeRelation.SlabEdgesBoundedByMovedCosmetics,
            Opening opening when opening.Host is Floor or Ceiling or RoofBase =>
                NativeRelation.SlabEdgesBoundedByMovedCosmetics,
            FamilyInstance { Category.BuiltInCategory: BuiltInCategory.OST_StructuralFraming } =>
                NativeRelation.ProfileFollowsRailingHost,
            FamilyInstance { Category.BuiltInCategory: BuiltInCategory.OST_StructuralColumns
                    or BuiltInCategory.OST_StructuralFoundation }
                member when moving.HasGrid && MovesWithGrids(member) =>
                NativeRelation.CurtainMemberFollowsAMovedGrid,
            ContinuousRail rail when moving.Ids.Contains(
                rail.HostRailingId.Value) => NativeRelation.RailingMemberFollowsHost,
            CurveElement or SketchPlane or Path3d when moving.IsPartOfAMovingRailing(neighbor) =>
                NativeRelation.RailingMemberFollowsHost,
            Mullion or Panel or CurtainGridLine when moving.MovesTheCurtainOf(neighbor) =>
                NativeRelation.PanelFollowsAMovedCurtainWall,
            FamilyInstance member when IsNestedComponent(member)
                && moving.Ids.Contains(TopLevelInstance(member).Id.Value) =>
                NativeRelation.NestedFamilyFollowsAMovedTopLevel,
            // Exact Sketch.OwnerId ownership identifies the regeneration.
            // A Floor/Ceiling/RoofBase sketch regenerates its own model lines when slab edges
            // move, but its owner writes a floor profile, not Sketch.Profile, so it must not
            // inherit that rule; only a wall sketch may.
            CurveElement or Sketch when moving.SketchOf(neighbor) is Sketch sketch
                && moving.Ids.Contains(sketch.OwnerId.Value)
                && neighbor.Document.GetElement(sketch.OwnerId) is Element owner
                && RegeneratedNeighborReleases(owner, owned, moving).Length > 0 =>
                owner is Wall wallOwner && wallOwner.SketchId == sketch.Id
                    && neighbor is ModelCurve { Category.BuiltInCategory: BuiltInCategory.OST_SketchLines }
                    ? NativeRelation.SketchCurvesFollowTheirRegeneratingOwner
                    : NativeRelation.PlaneOfAMovedOwner,
            CurveElement { Category.BuiltInCategory: BuiltInCategory.OST_RoomSeparationLines } =>
                NativeRelation.RoomSeparationFollowsAMovedRoom,
            Dimension dimension when dimension.References
                .Cast<Reference>().Any(reference =>
                    owned(reference.ElementId.Value)) =>
                NativeRelation.DimensionMeasuresAMovedElement,
            var candidate when IsHostedByAnyMovingOwner(candidate, moving.Ids) =>
                NativeRelation.HostedByTheMovedOwner,
            SketchPlane plane when plane.GetDependentElements(null)
                .Select(plane.Document.GetElement).OfType<Element>().Any(
                    dependent => IsHostedByAnyMovingOwner(dependent, moving.Ids)) =>
                NativeRelation.PlaneOfAMovedOwner,
            _ => NativeRelation.None,
        };
        // With NativeRelation.None the result can be empty, which the sketch arm above uses to
        // decide whether an owner regenerates at all.
        return NativeRelations.Releases(relation, null, owned(neighbor.Id.Value),
            neighbor.Pinned);
    }
    /// <summary>
    /// A missing parameter yields null, which compares unequal to 1, so the instance is treated as
    /// not moving with grids.
    /// </summary>
    private static bool MovesWithGrids(FamilyInstance member)
    {
        var parameter = member.get_Parameter(BuiltInParameter.INSTANCE_MOVES_WITH_GRID_PARAM);
        return parameter?.AsInteger() == 1;
    }

    /// <summary>
    /// Counters of element reads made during verification and state capture.
    /// </summary>
    internal int ProtectedVerificationReadCount { get; private set; }
    internal int ElementStateReadCount { get; private set; }
    internal int EarlierCreationLookupCount { get; private set; }

    /// <summary>
    /// Every id under any kind of protection, each listed once even when it appears in several
    /// maps.
    /// </summary>
    private IEnumerable<long> ProtectionIds() => _layerWrites.Keys
        .Concat(_activated.Keys).Concat(_latest.Keys).Concat(_deleted).Distinct();

    /// <summary>
    /// Incremental verification against the document's current write audit. With no audit, open
    /// evidence is lost and the verifier invalidated, falling back to a full Verify; a new audit
    /// root is only adopted when the old one is no longer observing.
    /// </summary>
    private bool VerifyChanged(out string? reason)
    {
        try
        {
            var audit = RevitDocumentWriteGuard.CurrentAudit(_document);
            if (audit is null)
            {
                if (_verificationRoot?.ObservationIsOpen == true)
                    _verification!.LoseEvidence(
                        "The native change audit disappeared during the operation.");
                _verification!.Invalidate();
                return Verify(out reason);
            }
            // The verifier is rebuilt on the root's read cache and registered with it, so later
            // calls reuse it while the same root stays current.
            var root = audit.CompleteObservationRoot();
            if (!ReferenceEquals(root, _verificationRoot))
            {
                if (_verificationRoot?.ObservationIsOpen == true)
                    throw new InvalidOperationException(
                        "The native change audit was replaced during the operation.");
                _verification = new NativeStateVerification(root.ReadCache);
                root.RegisterVerification(_verification);
                _verificationRoot = root;
            }
            // A recorded qualification failure takes precedence over any verification result;
            // false requests the incremental pass.
            reason = _qualificationFailure ?? _verification.Verify(ProtectionIds,
                VerifyProtectedId, SharedContextChanged, false);
            return reason is null;
        }
        catch (Exception exception)
        {
            // Any exception discards the incremental evidence so that a later call cannot rely on
            // it.
            reason = "Native preservation has no complete incremental evidence (" +
                exception.GetType().Name + ").";
            _verification!.LoseEvidence(reason);
            return false;
        }
    }

    /// <summary>
    /// Full verification; _acceptanceReadsFresh is raised only for its duration and always reset in
    /// finally, even when verification throws.
    /// </summary>
    internal bool Verify(out string? reason)
    {
        try
        {
            _acceptanceReadsFresh = true;
            reason = _qualificationFailure ?? _verification!.Verify(
                ProtectionIds, VerifyProtectedId, SharedContextChanged, true);
            return reason is null;
        }
        catch (Exception exception)
        {
            reason = "Native preservation could not be verified (" +
                exception.GetType().Name + ").";
            return false;
        }
        finally
        {
            _acceptanceReadsFresh = false;
        }
    }

    /// <summary>
    /// Checks one id against each map in turn and returns the first failure message, or null when
    /// all checks hold. Each map lookup that hits costs one counted read.
    /// </summary>
    private string? VerifyProtectedId(long id)
    {
        if (_layerWrites.TryGetValue(id, out var written))
        {
            ProtectedVerificationReadCount += 1;
            // An in-place type write passes only if the type still exists with the same UniqueId
            // and the written reader sees exactly the permitted state.
            if (_document.GetElement(new ElementId(id)) is not ElementType current || current.UniqueId != written.Uid ||
                written.Read(current) != written.State)
                return $"An in-place type write changed more than it was permitted to change on type {id}.";
        }
        if (_activated.TryGetValue(id, out var activated))
        {
            ProtectedVerificationReadCount += 1;
            // Activated or referenced types are compared through the cached full type state, so
            // any change to their definition fails.
            if (_document.GetElement(new ElementId(id)) is not ElementType current || current.UniqueId != activated.Uid ||
                TypeStateCached(current) != activated.State)
                return $"The definition of type {id}, which the step may only activate or reference, changed.";
        }
        if (_latest.TryGetValue(id, out var expected))
        {
            ProtectedVerificationReadCount += 1;
            if (_document.GetElement(new ElementId(id)) is not { } element || element.UniqueId != expected.Uid)
                return $"Protected native element {id} is missing or has a different identity.";
            var currentState = expected.Read(element);
            // A state differing on standing views can still pass when section witnesses exist and
            // the difference is only a re-elevated level.
            if (!SameOnStandingViews(expected.State, currentState, element) && (expected.SectionWitnesses is null
                || !NativeStateComparison.SameReElevatedLevel(expected.State, currentState, expected.SectionWitnesses)))
                return "Protected native state changed for " + ChangeOf(expected, currentState).Description + ".";
        }
        // A deletion fails only while the element can still be found.
        return _deleted.Contains(id) && _document.GetElement(new ElementId(id)) is not null
            ? $"A native element required to be deleted is still present." : null;
    }

    /// <summary>
    /// Types, views, materials, levels and project info always count as shared context; any other
    /// id counts only when no map tracks it and it is missing or is not Revit's bookkeeping.
    /// </summary>
    private bool SharedContextChanged(long id)
    {
        var element = _document.GetElement(new ElementId(id));
        return element is ElementType or View or Material or Level or ProjectInfo || (!_latest.ContainsKey(id) && !_layerWrites.ContainsKey(id) &&
            !_activated.ContainsKey(id) && !_deleted.Contains(id) &&
            (element is null || !RevitNativeObjectFacts.IsRevitsBookkeeping(element)));
    }

    /// <summary>
    /// Builds a comparable snapshot of a view's authored graphics. Visibility, categories and
    /// filters are null when the view does not allow graphics overrides, while the crop state is
    /// always read.
    /// </summary>
    private object AuthoredViewGraphics(View view) => new
    {
        visibilityAuthority = view.AreGraphicsOverridesAllowed() ? new
        {
            model = !view.AreModelCategoriesHidden,
            annotation = !view.AreAnnotationCategoriesHidden,
            analytical = !view.AreAnalyticalModelCategoriesHidden,
            import = !view.AreImportCategoriesHidden,
            pointCloud = !view.ArePointCloudsHidden,
        } : null,
        // Only categories that are hidden or carry graphic overrides on this view
        // constitute graphic state.
        categories = view.AreGraphicsOverridesAllowed() ? CategoryGraphics(view) : null,
        filters = view.AreGraphicsOverridesAllowed()
            ? view.GetFilters().Select(id => (object)FilterGraphics(view, id)).ToArray() : null,
        crop = CropState(view),
    };

    /// <summary>
    /// Computed once and cached in _graphicsCategories; model and annotation categories with their
    /// subcategories, sorted by id so snapshots list categories in a stable order.
    /// </summary>
    private Category[] GraphicsCategories() =>
        _graphicsCategories ??= ((Category[])[.. _document.Settings.Categories.Cast<Category>()
                .Where(category => category.CategoryType is CategoryType.Model
                    or CategoryType.Annotation)
                .SelectMany(category => category.SubCategories.Cast<Category>()
                    .Prepend(category))
                .OrderBy(category => category.Id.Value)]);

    /// <summary>
    /// A category is listed only when it is hidden or carries overrides; a visible category with no
    /// overrides leaves no entry, so adding or removing such categories does not change the
    /// snapshot.
    /// </summary>
    private object[] CategoryGraphics(View view)
    {
        var result = new List<object>();
        foreach (var category in GraphicsCategories())
        {
            var hidden = view.CanCategoryBeHidden(category.Id) && view.GetCategoryHidden(category.Id);
            // Overrides are read only where the view permits them and are disposed at the end of
            // each iteration.
            using var overrides = view.IsCategoryOverridable(category.Id)
                ? view.GetCategoryOverrides(category.Id) : null;
            var hasGraphics = overrides is not null && RevitReplacementProtection.HasGraphics(overrides);
            if (hidden || hasGraphics)
                result.Add(new
                {
                    id = category.Id.Value,
                    hidden,
                    settings = hasGraphics ? GraphicsState(overrides) : null,
                });
        }
        return result.ToArray();
    }

    /// <summary>
    /// Filters are identified by UniqueId rather than element id, and a filter applied to the view
    /// whose element cannot be found throws.
    /// </summary>
    private object FilterGraphics(View view, ElementId filter)
    {
        using var overrides = view.GetFilterOverrides(filter);
        var uid = _document.GetElement(filter)?.UniqueId ?? throw new InvalidOperationException(
            "An applied view filter is missing.");
        return new
        {
            uid,
            visible = view.GetFilterVisibility(filter),
            enabled = view.GetIsFilterEnabled(filter),
            settings = GraphicsState(overrides),
        };
    }

    /// <summary>
    /// Returns null unless the crop region parameter has a value. Plan views use PlanPoint for
    /// positions; the basis vectors always use Point, and a custom crop shape is stored as
    /// tessellated points per curve per loop.
    /// </summary>
    private static object? CropState(View view)
    {
        if (view.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION)?.HasValue != true) return null;
        using var box = view.CropBox;
        Func<XYZ, double[]> point = view is ViewPlan ? PlanPoint : Point;
        var transform = box.Transform;
        var shape = view.GetCropRegionShapeManager();
        // The crop values are nested under a single withinRoundOff key.
        return new Dictionary<string, object?>
        {
            ["withinRoundOff"] = new
            {
                min = point(box.Min), max = point(box.Max),
                origin = point(transform.Origin), x = Point(transform.BasisX),
                y = Point(transform.BasisY), z = Point(transform.BasisZ),
                shape = shape.ShapeSet ? shape.GetCropShape().Select(loop =>
                    loop.Select(curve => curve.Tessellate().Select(point)
                        .ToArray()).ToArray()).ToArray() : null,
            },
        };
    }
}
