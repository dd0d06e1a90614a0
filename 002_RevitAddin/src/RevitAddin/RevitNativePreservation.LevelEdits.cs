using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using System.Collections.Immutable;

namespace RevitAddin;

/// <summary>
/// Freezes authored levels and their dependents before a native component
/// write, then records any whole-document regeneration using Revit's own
/// dependent-element closure rather than host geometry or roof bands.
/// </summary>
internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// Records the exact Level propagation that must be validated before a
    /// native property assignment runs.  Elevation/rename moves carried
    /// objects as well as named State and guarded foreign references.
    /// </summary>
    internal Observation CaptureLevelEditObservation(Level level,
        LevelUpdateKind kind,
        IReadOnlyCollection<long> riders,
        IReadOnlySet<long>? reshaped = null,
        IList<Element>? sketchedHosts = null,
        IReadOnlyDictionary<string, string>? sectionWitnesses = null,
        Func<long, bool>? owned = null)
    {
        CaptureDestructiveFreshness(level);
        var properties = kind switch
        {
            LevelUpdateKind.Rename => new HashSet<long> { -1008000L },
            LevelUpdateKind.SingleElevation => new HashSet<long> { -1007111L },
            LevelUpdateKind.Elevation => new HashSet<long> { -1007102L },
            _ => throw new InvalidOperationException("No qualified native level property write.")
        };
        // The baseline schema is always guarded. Only a single-elevation edit also guards the
        // identity schema.
        var schemas = new HashSet<Guid> { FennoRaLevelBaseline.SchemaGuid };
        if (kind == LevelUpdateKind.SingleElevation)
            schemas.Add(FennoRaLevelIdentity.SchemaGuid);

        var elevation = kind == LevelUpdateKind.Elevation;
        // An elevation edit's section selectors are resolved when the native
        // propagation dialog is accepted; bind that one accepted outcome here.
        if (elevation && sectionWitnesses is null)
            sectionWitnesses = ImmutableDictionary<string, string>.Empty;
        var id = level.Id.Value;
        var uid = level.UniqueId;
        // One snapshot taken before the write serves both the unchanged check and the protected
        // states, so both compare against the same values.
        Func<Element, string> levels = current => Levels(current, elevation);
        var before = levels(level);
        var first = new Observation(
            new HashSet<long> { id },
            () => NativeStateComparison.SameReElevatedLevel(before, levels(level), sectionWitnesses),
            () => [new ProtectedState(id, uid, levels, before,
                SectionWitnesses: sectionWitnesses)],
            [new ProtectedState(id, uid, levels, before,
                SectionWitnesses: sectionWitnesses)]);

        // A rename adds the renamed-association check and an elevation edit adds the
        // moving-element check. A single-elevation edit returns only the level's own observation.
        if (kind == LevelUpdateKind.Rename)
            return Combine([first, CaptureRenamedWithLevel(level, riders)]);

        if (kind == LevelUpdateKind.Elevation)
            return Combine([first, CaptureMovingWithLevel(level, riders,
                reshaped ?? new HashSet<long>(),
                sketchedHosts ?? SketchedHosts(),
                owned ?? (_ => false))]);

        return first;
    }

    /// <summary>
    /// A rename cascades the authored name into every plan-bound
    /// association's serialised claim.  Capturing the post-cascade claim
    /// and comparing it with itself would prove nothing, so the claim is
    /// NORMALISED to the new name before encoding and compared against the
    /// pre-rename truth.  A differing level id, Uid, or non-name byte is
    /// still a change.
    /// </summary>
    private Observation CaptureRenamedWithLevel(
        Level level, IReadOnlyCollection<long> referencing)
    {
        // The name is read before the write so claims can be normalised back to it.
        var oldName = level.Name;
        // A FIRST rename has no plans bound to the level yet, so the
        // scoped parameter is the only record that ties its host to THIS
        // level: scope it explicitly or its cascaded claim is compared
        // against nothing.
        var viewName = new HashSet<long> { -1005112L };
        var plans = new FilteredElementCollector(_document!).OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>().Where(plan => plan.GenLevel?.Id == level.Id).ToArray();
        // A template plan's payload is a fingerprint of the elements bound to its view template,
        // or "none" when it has no template.
        var before = plans.Where(plan => plan.IsTemplate)
            .Select(plan => Freeze(plan, element =>
                (element as ViewPlan)!.ViewTemplateId == ElementId.InvalidElementId
                    ? "none" : FingerprintCache.For(_document!, _document!.GetElement((element as ViewPlan)!.ViewTemplateId)!
                        .GetDependentElements(new BindingAssociationFilter(
                            ElementIntegrityCapture.ViewBound, element.Id)))))
            .ToArray();
        // Views and element types are not treated as named references.
        var named = referencing
            .Select(value => _document!.GetElement(new ElementId(value))).OfType<Element>()
            .Where(element => element is not View and not ElementType).ToArray();
        // A guarded foreign host named in the level claim was never projected
        // to this read, so the encoded claim is already the new name and the
        // encoding-level normalisation cannot reproduce the old one.  It is
        // therefore left out of the normalised comparison.
        var frozenReferences = new HashSet<long>(named.Where(element => !RevitAuthoredStateReadings.IsQualified(element)).Select(element => element.Id.Value));
        var unchanged = plans.Where(plan => !plan.IsTemplate)
            .Select(plan => Freeze(plan,
                element => BindingEncoding.Normalised((element as View)!, oldName)))
            .Concat(named.Where(element => !frozenReferences.Contains(element.Id.Value))
                .Select(element => Freeze(element,
                element => BindingEncoding.Normalised(element!, oldName))))
            // A rename changes the associations' Level parameter value but not id/Uid.
            .Concat(RailingsRenamedWith(named)
                .Where(id => !frozenReferences.Contains(id))
                .Select(id => _document!.GetElement(new ElementId(id))).OfType<Element>()
                .Select(part => Freeze(part,
                    element => RevitAuthoredStateReadings.RequiredElement(element).Association(ownerHostedViews: true) ?? "none")))
            .ToArray();
        return Combine([
            new Observation(before.Select(state => state.Id).ToHashSet(),
                () => before.All(state => _document!.GetElement(new ElementId(state.Id)) is { } plan
                    && state.Read(plan) == state.State),
                () => [.. before], before),
            new Observation(unchanged.Select(state => state.Id).ToHashSet(),
                () => unchanged.All(state => _document!.GetElement(new ElementId(state.Id)) is { } element
                    && state.Read(element) == state.State),
                () => [.. unchanged], unchanged)]);
    }

    /// <summary>
    /// The rename's cascade reaches every Railing hosted by a renamed-level
    /// reference (or that reference itself when it is a Railing), together
    /// with each railing's rail parts.
    /// </summary>
    private HashSet<long> RailingsRenamedWith(IEnumerable<Element> referencing)
    {
        var renamedLevelCascade = new HashSet<long>();
        foreach (var element in referencing)
        {
            // Only railings hosted directly by this element count. Railings that merely depend on
            // it are skipped.
            var railings = element.GetDependentElements(
                    new ElementClassFilter(typeof(Railing)))
                .Select(_document!.GetElement).OfType<Railing>()
                .Where(railing => railing.HostId == element.Id);
            // A reference that is itself a Railing is added ahead of the railings it hosts,
            // because it never passes the HostId test against itself.
            foreach (var railing in element is Railing host ? railings.Prepend(host) : railings)
            {
                renamedLevelCascade.Add(railing.Id.Value);
                renamedLevelCascade.UnionWith(RailPartsOf(railing));
            }
        }
        return renamedLevelCascade;
    }

    /// <summary>
    /// Every model element an elevation change can move OR regenerate: the
    /// elements each rider carries, the plans on the moving level with their
    /// sketch planes and view-owned elements, and the rail parts of carried
    /// railings.  Reshaped riders keep their carried rail parts in the
    /// riding set.
    /// </summary>
    private Observation CaptureMovingWithLevel(
        Level level, IReadOnlyCollection<long> riders,
        IReadOnlySet<long> reshaped, IList<Element> sketchedHosts,
        Func<long, bool> owned)
    {
        var riding = new Dictionary<long, Element>();
        var reshapes = new HashSet<long>();
        var members = new HashSet<long>();
        var societies = new HashSet<long>();
        var syncedPoints = new HashSet<long>();
        var ownedJoins = new Dictionary<long, HashSet<long>>();
        foreach (var value in riders)
        {
            var rider = _document!.GetElement(new ElementId(value));
            // Riders that no longer resolve are skipped without error.
            if (rider is null)
                continue;
            var carried = CarriedBy(rider);
            syncedPoints.UnionWith(OwnedWallJoinRecords(rider, carried, owned, ownedJoins));
            foreach (var id in carried)
            {
                var carriedElement = _document!.GetElement(new ElementId(id));
                if (carriedElement is not null)
                    riding.TryAdd(id, carriedElement);
            }
            var carriedRailings = carried.Select(id => _document!.GetElement(new ElementId(id)))
                .OfType<Railing>().ToArray();
            // A reshaped rider marks its whole carried set as reshapes. This is what keeps its
            // railing parts frozen in the pass that follows the loop.
            if (reshaped.Contains(value))
                reshapes.UnionWith(carried);
            // A railing rides its hosting floor's elevation, and its parts
            // follow it, so they are captured alongside the railing.
            var railingParts = carriedRailings.SelectMany(RailPartsOf).ToArray();
            members.UnionWith(railingParts);
            societies.UnionWith(carriedRailings.Select(RevitNativeObservers.SocietyParentOf));
        }

        // Railing parts stay frozen only when their rider was reshaped. Every other part leaves
        // the riding set and is tracked by id through the members set instead.
        foreach (var part in members.Where(id => !reshapes.Contains(id)).ToArray())
            riding.Remove(part);
        // Parts still frozen in the riding set are dropped from members, so no id is both frozen
        // and a member.
        members.ExceptWith(riding.Keys);
        // Wall-join records synced for owned joins are tracked by id rather than by frozen
        // payload, so they leave the riding set.
        foreach (var point in syncedPoints)
            riding.Remove(point);

        foreach (var plan in new FilteredElementCollector(_document!)
            .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(plan => !plan.IsTemplate && plan.GenLevel?.Id == level.Id))
        {
            // The plan itself, its sketch plane and every element it owns are added to the riding
            // set.
            riding.TryAdd(plan.Id.Value, plan);
            var mark = plan.SketchPlane;
            if (mark is not null)
                riding.TryAdd(mark.Id.Value, mark);
            using var onPlan = new ElementOwnerViewFilter(plan.Id);
            foreach (var element in new FilteredElementCollector(_document!).WherePasses(onPlan))
                riding.TryAdd(element.Id.Value, element);
        }

        // Freshness is captured over the final riding set before any payload is frozen.
        CaptureAcceptedDestructiveFreshness(riding.Values);
        // Only sketches dimensioned to an element already in the riding set are captured.
        var dimension = CaptureSketchesDimensionedTo(sketchedHosts, riding.ContainsKey);
        var before = riding.Values.Select(element => Freeze(element, ReadFullCached)).ToArray();
        // The scope is every frozen id plus the members and synced points. The members and synced
        // points are also passed on as their own set, separate from the frozen states.
        var scope = riding.Keys.Concat(members).Concat(syncedPoints).ToArray();
        var first = new Observation(new HashSet<long>(scope),
            () => before.All(state => _document!.GetElement(new ElementId(state.Id)) is { } element
                && Freeze(element, ReadFullCached).State == state.State),
            () => [.. before], before,
            new HashSet<long>(members.Concat(syncedPoints)), societies);
        return Combine([first, .. dimension]);
    }

    /// <summary>Carried ⊇ the rider itself, its deletion closure, its type,
    /// its dependent element types, its sketch with the sketch plane and
    /// members, and everything carried by the railings and openings it
    /// hosts.</summary>
    private HashSet<long> CarriedBy(Element rider)
    {
        var carried = new HashSet<long>
        { rider.Id.Value };
        // The deletion closure comes first. Railings and openings hosted by the rider are then
        // expanded recursively with the same rules.
        foreach (var id in RevitReplacementProtection.DeletionClosure(_document!, rider))
            carried.Add(id);
        if (_document!.GetElement(rider.GetTypeId()) is ElementType riderType)
            carried.Add(riderType.Id.Value);
        carried.UnionWith(rider.GetDependentElements(new ElementIsElementTypeFilter())
            .Select(id => id.Value));
        if (RevitSketchRewrite.SketchOf(rider) is { } sketch)
        {
            // The host sketch's plane and sketch members ride with it.
            carried.UnionWith(new long[] { sketch.Id.Value, sketch.SketchPlane.Id.Value }
                .Concat(sketch.GetAllElements().Select(id => id.Value)));
        }
        foreach (var railing in rider.GetDependentElements(new ElementClassFilter(typeof(Railing)))
            .Select(_document!.GetElement).OfType<Railing>().Where(railing => railing.HostId == rider.Id))
            carried.UnionWith(CarriedBy(railing));
        // Openings are included only when the rider is their Host.
        foreach (var opening in rider.GetDependentElements(new ElementClassFilter(typeof(Opening)))
            .Select(_document!.GetElement).OfType<Opening>().Where(opening => opening.Host?.Id == rider.Id))
            carried.UnionWith(CarriedBy(opening));
        return carried;
    }

    /// <summary>
    /// A railing's hand rails and top rail, their dependents and the
    /// railing's own dependents follow it.  Only model parts are named;
    /// view-owned elements, dimensions and tags are left out.
    /// </summary>
    private IEnumerable<long> RailPartsOf(Railing railing) =>
        railing.GetHandRails().Append(railing.TopRail)
            .Where(id => id != ElementId.InvalidElementId)
            .SelectMany(rail => _document!.GetElement(rail)?.GetDependentElements(null)
                ?? new List<ElementId>())
            .Concat(railing.GetDependentElements(null))
            // A railing's view-owned annotation does not ride the level.
            .Where(id => id != railing.Id &&
                (_document!.GetElement(id) is not { } part
                    || part.OwnerViewId == ElementId.InvalidElementId
                        && part is not Dimension and not IndependentTag))
            .Select(id => id.Value);

    /// <summary>Records the elements a regeneration added under each parent,
    /// and marks those of a glazing footprint roof as modified as well.</summary>
    private void RecordRegenerated(IReadOnlySet<long> parents)
    {
        var audit = RevitDocumentWriteGuard.CurrentAudit(_document!);
        // Nothing is recorded outside a step or when the document has no current audit.
        if (_step is null || audit is null)
            return;
        foreach (var parent in parents)
        {
            var creator = _document!.GetElement(new ElementId(parent));
            if (creator is null)
                continue;
            // Only dependents the audit reports as added are recorded, and never the creator
            // itself.
            foreach (var dependent in creator.GetDependentElements(null)
                .Where(id => id != creator.Id && audit.WasAdded(id.Value)))
            {
                // The added element is frozen now and becomes the latest state for later
                // comparison.
                _latest[dependent.Value] = Freeze(
                    _document!.GetElement(dependent)!, ReadFullCached);
                _scope.Add(dependent.Value);
                _added.Add(dependent.Value);
                _step.Added.Add(dependent.Value);
                // A glazing roof's regeneration also rewrites the added
                // element in place, so it is recorded as modified too.
                if (creator is FootPrintRoof roof && RevitRoofGlazing.IsGlazing(roof.RoofType))
                {
                    _modified.Add(dependent.Value);
                    _step.Modified.Add(dependent.Value);
                }
            }
        }
    }
}
