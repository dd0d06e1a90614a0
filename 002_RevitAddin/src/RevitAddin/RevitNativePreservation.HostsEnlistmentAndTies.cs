using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Reads an element from <c>_document</c> rather than from any cached handle: the identifier is
/// looked up again at every use site.  The requirement is that the object is locatable
/// there, not that it still be the same managed instance.
/// </summary>
internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// The first matching reader wins. A datum observation reads only the views it names and
    /// ignores the fields. A dimension that lists its style reads exactly its fields. Anything else
    /// is read as a regenerated neighbor or in full.
    /// </summary>
    private ProtectedState FreezeObservedElement(
        Element element,
        ElementField[] fields,
        RailPathObservation? observation,
        bool regeneratedNeighbor)
    {
        RailDatumObservation? datum = observation?.Datum;
        if (datum is not null)
        {
            // Keyed by view Uid, so the frozen state covers these views and no others.
            string[] requiredViews = datum.Views.Select(view => view.Uid).ToArray();
            return Freeze(element, current => Read(
                current, fields,
                requiredRailDatumViews: requiredViews));
        }
        if (element is Dimension && fields.Contains(ElementField.DimensionStyle))
            return Freeze(element, current => Read(current, fields));
        return regeneratedNeighbor ? Freeze(element, ReadObservedNeighbor) : Freeze(element, ReadFullCached);
    }

    /// <summary>
    /// The tree the freeze dereferences is the one the writer stepped on top of, which is
    /// the one its verifier judged.  Re-deriving it per state is an invitation to judge one
    /// shape and freeze another, and would also bloat every later walk with whatever the
    /// document has become since.
    /// </summary>
    private ProtectedState[] ProtectedStates(ObservedTree tree) => tree.Elements.Select(row => new ProtectedState(
            row.Id,
            row.Uid,
            element => ReadObserved(tree, element, row.Fields, row.RailPath),
            row.State,
            WithinRoundOff: tree.WithinRoundOff)).Concat(tree.Types.Select(row => new ProtectedState(
            row.Key,
            row.Value.Uid,
            element => TypeStateCached((ElementType)element),
            row.Value.State,
            WithinRoundOff: false))).ToArray();

    /// <summary>
    /// Only when the written id still resolves does its regeneration's carried set become the
    /// surrender. The id is marked regenerating either way. Prior feedback is checked only beside
    /// inserts and when nothing was written.
    /// </summary>
    internal Observation CaptureHost(Element host, long? written, Action<string>? reportFailure = null,
        bool besideItsInserts = false)
    {
        // This stays null, rather than empty, when nothing was written or the written id no longer
        // resolves.
        IReadOnlySet<long>? surrender = null;
        if (written is not null &&
            _document.GetElement(new ElementId(written.Value)) is { } inserted)
            surrender = CarriedByInsert(inserted);
        return Observe(
            host, [], reportFailure,
            surrender,
            written: written is { } id ? new HashSet<long> { id } : null,
            besideTheRootsInserts: besideItsInserts && written is null);
    }

    /// <summary>
    /// Everything the host insert's own regeneration derives from the host: the elements
    /// it actually removed from it (its joins, openings and openers) and the paired superseded
    /// instance of a joinery swap.  The narrow list is finite, so it is taken from the
    /// funnel that already made it and states the whole of what may move, rather than
    /// matching any instance, which would surrender the protection of the very instance
    /// this class exists to protect.
    /// </summary>
    private HashSet<long> CarriedByInsert(Element insert)
    {
        // A set, because an id can come back from both funnels; it is kept once.
        var carried = new HashSet<long>();
        foreach (var id in RevitReplacementProtection.InternalDeletionIds(_document, insert)) carried.Add(id);
        foreach (var id in RevitReplacementProtection.NestedComponentIds(_document, insert)) carried.Add(id);
        return carried;
    }

    /// <summary>
    /// No parts gives null and one part is returned unwrapped. Several are merged: Verify stops at
    /// the first failing part, and null bookkeeping or regenerating sets count as empty.
    /// </summary>
    internal static Observation? Combine(IReadOnlyList<Observation> parts) => parts.Count switch
    {
        0 => null,
        1 => parts[0],
        _ => new Observation(
            parts.SelectMany(part => part.Scope).ToHashSet(),
            () => parts.All(part => part.Verify()),
            () => [.. parts.SelectMany(part => part.Freeze())],
            [.. parts.SelectMany(part => part.Original)],
            parts.SelectMany(part => part.Bookkeeping ?? new HashSet<long>()).ToHashSet(),
            parts.SelectMany(part => part.Regenerating ?? new HashSet<long>()).ToHashSet()),
    };

    /// <summary>
    /// Verification comes first, so a refused observation throws before any cache, scope or step
    /// set is touched.
    /// </summary>
    internal void Enlist(Observation observation)
    {
        if (!observation.Verify())
        {
            // When no single culprit is found, the refusal carries no inner exception.
            var (label, culprit, evidence) = ChangedPropertyOf(observation);
            var message = "The writer changed a protected native property" + label + ".";
            throw new NativeProtectedStateRefusedException(
                message,
                culprit is null ? null : new NativeElementRefusedException(message, culprit, null, evidence));
        }
        var frozen = observation.Freeze();
        // If merged parts freeze the same id, the last state assigned stays in the cache.
        foreach (var state in frozen) _latest[state.Id] = state;
        var frozenIds = new HashSet<long>();
        foreach (var id in frozen.Select(state => state.Id)) frozenIds.Add(id);
        // The candidates are copied to an array first: the filter reads _latest lazily, and the
        // loop writes to it. Enumerating the dictionary's keys while changing it would throw.
        // Scope ids that were never cached are not added here.
        foreach (var id in observation.Scope
                     .Where(id => !frozenIds.Contains(id) && _latest.ContainsKey(id)).ToArray())
        {
            // The scope contains elements whose displayed facts are re-read by the verifier.
            // A live one is frozen again from the document; a deleted one is dropped from the cache.
            if (_document.GetElement(new ElementId(id)) is { } current)
                _latest[id] = Freeze(current, ReadFullCached);
            else _latest.Remove(id);
        }
        // The scope goes into the running scope, the modified set and the current step, if there
        // is one.
        _scope.UnionWith(observation.Scope);
        _modified.UnionWith(observation.Scope);
        _step?.Modified.UnionWith(observation.Scope);
        SettleDestructiveEvidence(observation.Scope);
        // Bookkeeping is recorded after the freeze because its condition is "absent
        // now", and the freeze is the read that has just decided the fact.
        if (observation.Bookkeeping is { } deleting)
            RecordDeleted(deleting.Where(id => _document.GetElement(new ElementId(id)) is null));
        // Regeneration is recorded for every observation that carries it.
        if (observation.Regenerating is { } regenerating)
            RecordRegenerated(regenerating);
    }

    /// <summary>
    /// The fields an element may change because it is related to the root: its relation and
    /// whether the moving set reties it decide what Revit's own regeneration releases.
    /// </summary>
    private static ElementField[] DependentReleases(
        Element root, Element element, IReadOnlyCollection<ElementField> fields,
        IReadOnlySet<long> moving, IReadOnlySet<long>? wallProfileElements = null)
    {
        // A railing tied under a Railing root releases nothing, whatever its fields.
        var (relation, tied) = TieOf(root, element, fields, moving, wallProfileElements);

        if (relation is NativeRelation.Railing && tied && root is Railing)
            return [];

        // An untied element passes null instead of its fields.
        return NativeRelations.Releases(relation, tied ? fields : null,
            false,
            element.Pinned);
    }

    /// <summary>
    /// The relation an element has to the root, and whether the moving set reties it.  One
    /// pass decides both because the ties the two questions ask about are the same.
    /// </summary>
    private static (NativeRelation Relation, bool Tied) TieOf(
        Element root, Element element, IReadOnlyCollection<ElementField> fields,
        IReadOnlySet<long> moving, IReadOnlySet<long>? wallProfileElements = null)
    {
        // A nested component follows its top-level instance: it is tied only while that
        // instance neither moves nor has its geometry released.
        if (IsNestedComponent(element) && element is FamilyInstance nested)
        {
            // When the nested component's top-level instance is the root itself, it falls through
            // to the part and relation checks below. This call can recurse through
            // DependentReleases on the top instance.
            var top = TopLevelInstance(nested);
            if (top.Id != root.Id)
                return moving.Contains(top.Id.Value) || NativeStateReleases.Geometry(
                           DependentReleases(root, top, fields, moving, wallProfileElements))
                    ? (NativeRelation.Nested, false)
                    : (NativeRelation.None, true);
        }

        // A part that exists only for its root or its part type: the ties are Revit's rules,
        // not the element's walls.
        if (RootPartRelation(root, element, wallProfileElements) is { } partRelation)
            return (partRelation, true);

        // Order matters here. A room tag whose room is moving is matched before the generic room
        // tag tie. Unlike Tie, that check does not exclude the root id, so a tag on a moving root
        // room comes back untied. Nested components are matched before hosts.
        return element switch
        {
            Dimension dimension => DimensionTie(dimension, root, fields, moving, wallProfileElements),
            IndependentTag tag => Tie(tag.GetTaggedLocalElementIds().Select(static id => id.Value), root, moving,
                NativeRelation.Annotation),
            RoomTag roomTag when FollowsItsRoom(roomTag, moving)
                => (NativeRelation.Annotation, false),
            RoomTag roomTag => Tie([roomTag.TaggedLocalRoomId.Value], root, moving, NativeRelation.Annotation),
            ContinuousRail rail => Tie([rail.HostRailingId.Value], root, moving, NativeRelation.Railing),
            _ when IsNestedComponent(element) => (NativeRelation.Nested, true),
            _ when HostOf(element) is { } host => Tie([host], root, moving, NativeRelation.Host),
            _ => (NativeRelation.None, true),
        };
    }

    /// <summary>
    /// The relation of an element whose placement Revit takes from the root as a whole, rather
    /// than from any wall in particular, so that no host traversal can reach it: it is in no
    /// list and has no host to state.  The check is positive and narrow.  Anything else is left
    /// to Revit's own rule, so the old conservative behavior remains for every other element.
    /// </summary>
    private static NativeRelation? RootPartRelation(
        Element root, Element element, IReadOnlySet<long>? wallProfileElements)
    {
        // The copied Stairs inherits its geometry wholly from its run and landings.
        if (IsStairPart(root, element)) return NativeRelation.StairPart;

        // A run center line part only asks for inspection; it is not released as a stair part.
        if (RevitNativeObjectFacts.IsRunCenterLinePart(root, element)) return NativeRelation.Inspect;

        if (IsRailingPart(root, element)) return NativeRelation.Railing;

        // A system counts only when it is the root curve's own system, not any system it meets.
        if (element is MEPSystem && root is MEPCurve { MEPSystem: { } owned } && owned.Id == element.Id)
            return NativeRelation.SystemPart;

        return element switch
        {
            // A wall's sketch line rides with its wall as its profile only when it is one of the
            // wall's recorded profile elements; every other model curve is a host sketch.
            ModelCurve { Category.BuiltInCategory: BuiltInCategory.OST_SketchLines }
                when root is Wall && wallProfileElements is not null
                  && wallProfileElements.Contains(element.Id.Value)
                => NativeRelation.WallProfile,
            ModelCurve or SketchPlane => NativeRelation.HostSketch,

            Dimension when root is Grid => NativeRelation.Grid,

            CurtainGridLine or Mullion or Panel when root is Wall { CurtainGrid: not null }
                => NativeRelation.Curtain,

            _ => null,
        };
    }

    /// <summary>
    /// Under a Stairs root, every family instance, curve, sketch plane and path counts as a stair
    /// part. That is why this runs before the railing and host checks.
    /// </summary>
    private static bool IsStairPart(Element root, Element element) =>
        root is Stairs && (element
            is (StairsRun or StairsLanding or Railing
                or ContinuousRail or FamilyInstance or CurveElement or SketchPlane
                or Autodesk.Revit.DB.Path3d)
                || IsStairSupport(element) || IsRailDatum(element));

    /// <summary>
    /// Under a Railing root, a datum plane counts only when it is a rail datum.
    /// </summary>
    private static bool IsRailingPart(Element root, Element element) =>
        root is Railing && (element
            is CurveElement or SketchPlane or Autodesk.Revit.DB.Path3d
                || element is DatumPlane && IsRailDatum(element));

    /// <summary>
    /// An element's host, whichever of the model's host properties it sets: a hosted family
    /// places itself against its host, an opening belongs to one, and a wall foundation
    /// belongs to its wall.
    /// </summary>
    internal static long? HostOf(Element element) => element switch
    {
        FamilyInstance { Host: { } wall and not Level } => wall.Id.Value,
        Opening { Host: { } wall } => wall.Id.Value,
        WallFoundation foundation => foundation.WallId.Value,
        _ => null,
    };

    /// <summary>
    /// A dimension's ties are what it measures.  One of those from the walk ties it and
    /// refuses the step: it would follow the movement either way, and overriding it would
    /// leave the dimension's readout describing a distance that is no longer there.  A
    /// reference to the root alone binds it to the root.  None of either makes no claim.
    /// </summary>
    private static (NativeRelation Relation, bool Tied) DimensionTie(
        Dimension dimension, Element root, IReadOnlyCollection<ElementField> fields,
        IReadOnlySet<long> moving, IReadOnlySet<long>? wallProfileElements)
    {
        // Example: references {root, 42} with 42 moving give (Measurement, false), because the
        // walk check runs before the root check. References {root} alone give (Measurement, true).
        var tied = dimension.References.Cast<Reference>().Select(reference => reference.ElementId.Value).ToArray();
        return tied.Any(id =>
                id != root.Id.Value &&
                MovesInWalk(id, root, fields, moving, wallProfileElements))
            ? (NativeRelation.Measurement, false)
            : tied.Contains(root.Id.Value)
                ? (NativeRelation.Measurement, true)
                : (NativeRelation.None, true);
    }

    /// <summary>
    /// Whether an element the dimension ties will be carried by this movement: it is one of
    /// the moving ids, or it would be carried by a move of its own walk.
    /// </summary>
    private static bool MovesInWalk(
        long id, Element root, IReadOnlyCollection<ElementField> fields,
        IReadOnlySet<long> moving, IReadOnlySet<long>? wallProfileElements) =>
        moving.Contains(id) || root.Document.GetElement(new ElementId(id)) is { } other &&
            other is not Dimension &&
            NativeStateReleases.Geometry(DependentReleases(
                root, other, fields, moving, wallProfileElements));

    /// <summary>
    /// Whether an element's ties include the root or a moving element (the asker's walk).
    /// </summary>
    private static (NativeRelation Relation, bool Tied) Tie(
        IEnumerable<long> ids, Element root, IReadOnlySet<long> moving, NativeRelation relation)
    {
        // Materialized so the ids are enumerated once for both checks.
        var ties = ids.ToArray();
        // The root id is skipped even when it is in the moving set. Any other moving tie unties
        // the element, even if the root is tied too.
        if (ties.Any(id => id != root.Id.Value && moving.Contains(id))) return (relation, false);
        return tiedToTheRoot(ties) ? (relation, true) : (NativeRelation.None, true);

        bool tiedToTheRoot(long[] ties) => ties.Contains(root.Id.Value);
    }

    /// <summary>
    /// A framing element whose Revit-owned structural placement parameter derives from the
    /// element's own position, so a translation of its location curve may carry the parameter
    /// along with the member.
    /// </summary>
    private static bool FramingPlacementDerives(Element element, Parameter parameter,
        IReadOnlyCollection<ElementField> fields) =>
        parameter.Definition is InternalDefinition { BuiltInParameter: var parameterId } &&
        element is FamilyInstance { Category.BuiltInCategory: BuiltInCategory.OST_StructuralFraming }
                   && NativeStateReleases.LocationCurve(fields)
                   && (long)parameterId is -1152360 or -1152359
                     or -1001398 or -1001397
                     or -1001393 or -1001392 or -1001391
                     or -1001389 or -1001388 or -1001387;

    /// <summary>
    /// This matches on the moving set alone, root included.
    /// </summary>
    private static bool FollowsItsRoom(RoomTag tag, IReadOnlySet<long> moving) =>
        moving.Contains(tag.TaggedLocalRoomId.Value);

    /// <summary>
    /// A room tag's placement is derived by Revit whenever its room's boundary moves, and the
    /// placement a move derives is recorded on the tag's room parameter.
    /// </summary>
    private static bool RoomTagFollowDerives(Element element, Parameter parameter,
        IReadOnlyCollection<ElementField> fields) =>
        element is RoomTag && NativeStateReleases.PlanPosition(fields)
            && parameter.Definition is InternalDefinition { BuiltInParameter: var roomParameter }
            && (long)roomParameter == -1006502;

    /// <summary>
    /// Static, so the count is shared by every instance and only this class sets it.
    /// </summary>
    internal static long DestructiveEvidenceEntryVisits { get; private set; }

    internal DestructiveHoldRequalification? Requalified { get; init; }
}
