/*
 * Rebuilds an existing Revit element from a command, and keeps the original whenever the rebuild
 * cannot be carried through. ReplaceGuarded opens one transaction group and turns any refusal or
 * exception into a rollback. ReplaceInGroup makes its checks before the group starts: pinning,
 * native floor or terrain drift, fire-rating ownership, native data the deletion would lose, and
 * carried-over values that point at removed elements. It then either creates and deletes, or
 * deletes and creates, and CarryOverAndCommit restores preserved data and assimilates the group.
 * The members share _activeDocument, _preservation, the cached ownership and protection objects,
 * and _replacedWallCutTop. Small read-only probes return null when a read fails.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;
using Serilog;
#pragma warning disable IDE0008

namespace RevitAddin;

public sealed partial class RevitElementCreator : IElementCreator, IIdentityStampRepairHost, IWallRunReach {
    /// <summary>
    /// Rebuilds one element inside a single transaction group. Any refusal or
    /// throw rolls the group back, so the original element is kept.
    /// </summary>
    ReplacementResult ReplaceGuarded(long elementId, IElementCommand target, UpdateContext context, ReplacePlan plan) {
        if (_activeDocument is not { } document) {
            return ReplacementResult.Refused(ReplaceRefusal.NoActiveDocument);
        }
        // createdId is passed by ref through the build helpers, so the catch block below still
        // knows which new element was created and can tell ForgetCreated to drop it.
        long? createdId = null;
        using var group = RevitDocumentWriteGuard.NewTransactionGroup(
            document, FennoRaTransactionName.For(TransactionOp.Replace, target.Kind, target.SourceName));
        try {
            // The declared-host observation is captured before anything changes, but it is
            // enlisted with _preservation only when the rebuild finished without a refusal.
            var observation = CaptureDeclaredHost(target, elementId);
            var result = ReplaceInGroup(document, group, elementId, target, context, plan, ref createdId);
            if (result.Refusal != ReplaceRefusal.None) {
                RollBack(document, group, target, createdId, result);
            } else if (observation is not null) {
                _preservation.Enlist(observation);
            }
            return result;
        } catch (Exception ex) {
            _log.Error(ex, "forward apply: rebuild of {Kind} {Name} threw; rolled back, the original is kept",
                target.Kind, target.SourceName);
            // The exception message and whether Revit itself raised it are kept on the result, so
            // callers can tell a host refusal apart from other failures.
            var revitRefused = RevitCreatorSupport.IsRevitsRefusal(ex);
            var refused = ReplacementResult.Refused(ReplaceRefusal.HostRefused) with {
                HostReason = ex.Message, RevitRefused = revitRefused
            };
            RollBack(document, group, target, createdId, refused);
            return refused;
        }
    }

    /// <summary>
    /// Returns true when any captured parameter value is an element id inside the deletion closure,
    /// because copying it would point the rebuilt element at something the delete removed; a null
    /// carry-over gives false.
    /// </summary>
    static bool CarryOverReferencesRemovedElement(CarryOverParams? carryOver, HashSet<long> closure) =>
        carryOver is not null &&
        carryOver.Values.Any(value => value.ElementIdValue is long id && closure.Contains(id));

    ReplacementResult ReplaceInGroup(
        Document document, TransactionGroup group, long elementId, IElementCommand target,
        UpdateContext context, ReplacePlan plan, ref long? createdId) {
        // A missing original yields a not-preserved result before the group is started, so there
        // is nothing to roll back.
        var original = document.GetElement(new ElementId(elementId));
        if (original is null) {
            return ReplacementResult.NotPreserved(ReplacementRefusal.None);
        }
        if (original.Pinned) {
            return ReplacementResult.Refused(ReplaceRefusal.Pinned);
        }
        // A floor is rebuilt only while its native outline still matches the accepted last write;
        // a HostChanged or Unreadable verdict keeps the native floor and gives the reason.
        if (original is Floor floor && target is CreateFloorCommand floorCommand &&
            RevitFloorCreator.BoundaryVerdict(floor, floorCommand, context) is FieldVerdict.HostChanged or FieldVerdict.Unreadable) {
            return ReplacementResult.NotPreserved(ReplacementRefusal.None) with {
                HostReason = "The native floor outline or surface differs from the accepted last write or cannot be expressed by the design; it is kept."
            };
        }
        if (original is Toposolid toposolid && target is CreateToposolidCommand toposolidCommand &&
            RevitToposolidCreator.GeometryVerdict(toposolid, toposolidCommand, context) is FieldVerdict.HostChanged or FieldVerdict.Unreadable) {
            return ReplacementResult.NotPreserved(ReplacementRefusal.None) with {
                HostReason = "The native terrain outline, relief or height differs from the accepted last write or cannot be read; it is kept."
            };
        }
        // The fire rating is read before any deletion because it is used twice: to refuse when the
        // host owns the value, and later to restamp its text on the rebuilt element.
        var fireRating = FireRatingParameter.Read(original);
        // This refusal applies only when the target carries fire-rating hours; the finding is
        // reported to _inapplicableIntents when one is set.
        if (InstanceFireRating.HoursOf(target) is double hours &&
            ElementUpdatePlan.FireRatingVerdict(target, context, fireRating) is FieldVerdict.HostChanged or FieldVerdict.Unreadable) {
            _inapplicableIntents?.Report(InstanceFireRating.HostOwnsItFinding(target.SourceName, hours, fireRating));
            return ReplacementResult.Refused(ReplaceRefusal.HostRefused);
        }
        // The closure is the set of ids the deletion is allowed to remove; for a curtain wall last
        // written by this code, the grid ids proven to have been written are added to it.
        var closure = QualifiedDeletionClosure(document, original, null, out _);
        if (original is Wall wall && context.LastWritten is CreateCurtainWallCommand curtainWall) {
            closure.UnionWith(RevitCurtainGridStations.ProvenWrittenGridIds(wall, curtainWall));
        }
        // Read-only family values are captured from the original now, while it still exists, and
        // are checked again after the rebuild.
        var requiredValues = RevitReadOnlyFamilyValues.Capture(original, closure);
        var refusal = NativeDataReplacementWouldLose(document, original, closure, target, requiredValues);
        if (refusal != ReplacementRefusal.None) {
            return ReplacementResult.NotPreserved(refusal);
        }
        // The plan is rewritten locally: the allowed removals become the closure, and the
        // carry-over rule receives whether instance parameters are among the authorized fields.
        plan = plan with {
            AllowedRemovals = closure,
            CarryOver = new CarryOverRule(plan.AuthorizedFields.Contains(ElementField.InstanceParameters))
        };
        var carryOver = RevitCarryOver.Snapshot(original, plan.CarryOver);
        // For stairs whose view mark matches the written value, the extensible-storage entity is
        // read now so CarryOverAndCommit can set it on the rebuilt stair.
        Entity? routedWalk = original is Stairs && FennoRaViewMark.MatchesWrittenValue(original)
            ? original.GetEntity(Schema.Lookup(FennoRaViewMark.SchemaGuid))
            : null;
        // A null predicate means the preservation cannot be captured; reason explains why, and the
        // element is kept.
        var preserves = CaptureReplacementPreservation(original, target, plan, out var reason);
        if (preserves is null) {
            return ReplacementResult.NotPreserved(ReplacementRefusal.None) with { HostReason = reason };
        }
        // Runs before the group starts; it only tells _preservation which stair-type parameters
        // may change during the rebuild.
        PermitStairTypeReplan(document, original, plan.AuthorizedFields);
        if (CarryOverReferencesRemovedElement(carryOver, closure)) {
            return ReplacementResult.NotPreserved(ReplacementRefusal.CarryOverReferencesRemoved);
        }
        // The group is started only after every check has passed, so each earlier return leaves it
        // unstarted and RollBack has nothing open to undo.
        if (group.Start() != TransactionStatus.Started) {
            return ReplacementResult.Refused(ReplaceRefusal.HostRefused);
        }
        // The deletion is deferred in a delegate so each order can run it at its own point.
        Func<DeleteOutcome> deleteOriginal = () => DeleteOriginal(elementId, target, closure, requiredValues);
        ReplacementResult built;
        // Any order other than DeleteThenCreate is treated as create-then-delete, and the create
        // context carries the replaced id.
        if (plan.Order != ReplaceOrder.DeleteThenCreate) {
            var createContext = context with { ReplacedElementId = elementId };
            built = CreateThenDelete(elementId, target, createContext, plan, deleteOriginal, ref createdId);
        } else {
            built = DeleteThenCreate(elementId, target, context, plan, deleteOriginal, ref createdId);
        }
        // The two items of the landed-type tuple fill HostReason and the flag on the refused
        // result.
        if (built.Refusal == ReplaceRefusal.None &&
            LandedTypeRefusal(document, target, context, plan, built.Creation) is { } landed) {
            return ReplacementResult.Refused(ReplaceRefusal.LandedTypeMismatch) with {
                HostReason = landed.Item1, StandInMissing = landed.Item2
            };
        }
        // When fire rating is not an authorized field and the original had a rating, its text is
        // stamped onto the rebuilt element in its own transaction inside the group. Any failed
        // start, stamp or commit refuses the rebuild, and the whole group is rolled back.
        if (built.Refusal == ReplaceRefusal.None && createdId is long newId &&
            !plan.AuthorizedFields.Contains(ElementField.FireRating) && fireRating.State != FireRatingState.None &&
            document.GetElement(new ElementId(newId)) is { } rebuilt) {
            using var transaction = RevitDocumentWriteGuard.NewTransaction(
                document, FennoRaTransactionName.For(TransactionOp.Preserve, "Preserve fire rating text", null));
            if (transaction.Start() != TransactionStatus.Started ||
                !FireRatingParameter.StampText(rebuilt, fireRating.Text) ||
                transaction.Commit() != TransactionStatus.Committed) {
                return ReplacementResult.Refused(ReplaceRefusal.HostRefused);
            }
        }
        // Build refusals are returned only after the two checks above, which themselves skip
        // refused builds.
        if (built.Refusal != ReplaceRefusal.None) {
            return built;
        }
        return CarryOverAndCommit(document, group, built, carryOver, preserves, routedWalk, requiredValues);
    }

    /// <summary>
    /// Counts the other stairs that use the same type. StairsTypeClimbPermit uses that count, the
    /// authorized fields and whether the type was minted here to choose which type parameters may
    /// change.
    /// </summary>
    void PermitStairTypeReplan(Document document, Element old, IReadOnlyList<ElementField> authorized) {
        if (old is not Stairs || document.GetElement(old.GetTypeId()) is not StairsType type) {
            return;
        }
        var sharingStairs = new FilteredElementCollector(document)
            .OfClass(typeof(Stairs))
            .Count(stair => stair.Id != old.Id && stair.GetTypeId() == type.Id);
        var parameters = StairsTypeClimbPermit.Parameters(
            authorized, RevitMintedTypeStamp.IsMintedByFennoRa(type), sharingStairs);
        if (parameters.Count > 0) {
            // Each permitted name is parsed into a BuiltInParameter and stored as a long; a name
            // that is not a member makes Enum.Parse throw, and ReplaceGuarded turns that into a
            // HostRefused rollback.
            var permitted = parameters.Select(name => (long)Enum.Parse<BuiltInParameter>(name)).ToHashSet();
            _preservation.PermitStairTypeReplan(type, permitted);
        }
    }

    ReplacementResult DeleteThenCreate(
        long elementId, IElementCommand target, UpdateContext context, ReplacePlan plan,
        Func<DeleteOutcome> deleteOriginal, ref long? createdId) {
        // When the element being replaced is an opening, its top binding is read before deletion
        // so the creation step can use it; the finally block clears the field even on a throw, so
        // it cannot reach a later creation.
        _replacedWallCutTop = _activeDocument?.GetElement(new ElementId(elementId)) is Opening opening
            ? RevitSlabOpeningCreator.TopBindingOf(opening)
            : null;
        try {
            return DeleteThenCreateCut(elementId, target, context, plan, deleteOriginal, ref createdId);
        } finally {
            _replacedWallCutTop = null;
        }
    }

    ReplacementResult DeleteThenCreateCut(
        long elementId, IElementCommand target, UpdateContext context, ReplacePlan plan,
        Func<DeleteOutcome> deleteOriginal, ref long? createdId) {
        // The original goes first in this order, so a failed delete refuses before anything is
        // created.
        var deleted = deleteOriginal();
        if (deleted.Status != DeleteStatus.Deleted) {
            return ReplacementResult.Refused(ReplaceRefusal.DeleteFailed);
        }
        // Ids removed beyond the plan's allowed set refuse the rebuild, and the group rollback
        // brings them back.
        var unexpected = plan.UnexpectedRemovals(elementId, deleted.RemovedIds);
        if (unexpected.Count > 0) {
            return ReplacementResult.RemovedUnexpectedly(unexpected);
        }
        var creation = CreateGuarded(target, context);
        // createdId stays null unless the creation reports Created, so RollBack forgets only an
        // element that exists.
        createdId = creation.Status == CreateStatus.Created ? creation.ElementId : null;
        return createdId.HasValue
            ? ReplacementResult.Replaced(creation, deleted.RemovedIds)
            : ReplacementResult.CreateDidNotLand(creation);
    }

    ReplacementRefusal NativeDataReplacementWouldLose(
        Document document, Element original, IReadOnlySet<long> closure, IElementCommand target,
        RevitReadOnlyFamilyValues requiredValues) {
        // true marks the deletion as part of a replacement rather than a plain delete.
        var refusal = NativeDeletionRefusal(document, original, closure, true, requiredValues);
        if (refusal == ReplacementRefusal.None) {
            return refusal;
        }
        // The warning lists the original's dependents that lie outside the closure, which would be
        // lost with it.
        _log.Warning("forward apply: the rebuild of {Name} cannot preserve native data ({Refusal}); {Loss}",
            target.SourceName, refusal,
            DescribeLoss(document,
                original.GetDependentElements(null).Select(id => id.Value).Where(id => !closure.Contains(id)),
                closure, original.Id.Value));
        return refusal;
    }

    ReplacementRefusal NativeDeletionRefusal(
        Document document, Element original, IReadOnlySet<long> closure, bool replaced,
        RevitReadOnlyFamilyValues requiredValues) {
        // The protection object is created lazily on first use and reused for every later call.
        var owned = ReplacementOwnership(document);
        _replacementProtection ??= new RevitReplacementProtection(document);
        return NativePreservationPlan.Refusal(
            _replacementProtection.StateOf(original, closure, owned(original.Id.Value), replaced, requiredValues));
    }

    /// <summary>
    /// Built once and cached. Ownership comes from the ownership snapshot keyed by the document, or
    /// from the active document when no snapshot is set. An id also counts as owned when
    /// _preservation records it as created.
    /// </summary>
    Func<long, bool> ReplacementOwnership(Document document) {
        if (_replacementOwnership is null) {
            var recorded = _ownershipSnapshot?.Invoke(RevitDocumentKeys.KeyFor(document, _log)) ?? OwnedInActiveDocument();
            _replacementOwnership = id => recorded(id) || (_preservation?.OwnsCreated(id) ?? false);
        }
        return _replacementOwnership;
    }

    ReplacementResult CreateThenDelete(
        long elementId, IElementCommand target, UpdateContext context, ReplacePlan plan,
        Func<DeleteOutcome> deleteOriginal, ref long? createdId) {
        // In this order a failed creation returns before the original is touched.
        var creation = CreateGuarded(target, context);
        if (creation.Status != CreateStatus.Created) {
            return ReplacementResult.CreateDidNotLand(creation);
        }
        createdId = creation.ElementId;
        // The new element's dependents are read before the original is deleted, so removals among
        // them are not counted as unexpected.
        var cascade = CascadeIdsOf(creation.ElementId);
        var deleted = deleteOriginal();
        if (deleted.Status != DeleteStatus.Deleted) {
            return ReplacementResult.Refused(ReplaceRefusal.DeleteFailed);
        }
        var unexpected = plan.UnexpectedRemovals(elementId, deleted.RemovedIds, creation.ElementId, cascade);
        if (unexpected.Count != 0) {
            return ReplacementResult.RemovedUnexpectedly(unexpected);
        }
        return ReplacementResult.Replaced(creation, deleted.RemovedIds);
    }

    IReadOnlyCollection<long> CascadeIdsOf(long elementId) {
        if (_activeDocument?.GetElement(new ElementId(elementId)) is not { } created) {
            return [];
        }
        return created.GetDependentElements(null).Select(id => id.Value).ToHashSet();
    }

    ReplacementResult CarryOverAndCommit(
        Document document, TransactionGroup group, ReplacementResult built, CarryOverParams? carryOver,
        Func<Element, bool> preserves, Entity? routedWalk, RevitReadOnlyFamilyValues requiredValues) {
        // The created element is looked up by id. A stair that is missing or whose UniqueId
        // differs from the one recorded at creation refuses the rebuild instead of taking the
        // routed walk.
        if (carryOver is not null &&
            !RevitCarryOver.TryApply(document, built.Creation.ElementId, carryOver, _log)) {
            return ReplacementResult.Refused(ReplaceRefusal.CarryOverFailed);
        }
        if (routedWalk is not null) {
            if (document.GetElement(new ElementId(built.Creation.ElementId)) is not Stairs stair ||
                stair.UniqueId != built.Creation.UniqueId) {
                return ReplacementResult.Refused(ReplaceRefusal.CarryOverFailed);
            }
            using var transaction = RevitDocumentWriteGuard.NewTransaction(
                document, FennoRaTransactionName.For(TransactionOp.Preserve, "Preserve routed stair walk", null));
            if (transaction.Start() != TransactionStatus.Started) {
                return ReplacementResult.Refused(ReplaceRefusal.CarryOverFailed);
            }
            stair.SetEntity(routedWalk);
            if (transaction.Commit() != TransactionStatus.Committed) {
                return ReplacementResult.Refused(ReplaceRefusal.CarryOverFailed);
            }
        }
        // RebuildRefusal is the last check before assimilation; a non-null result is returned
        // as-is and the caller rolls back.
        if (RebuildRefusal(document, built, carryOver, preserves, requiredValues) is { } refused) {
            return refused;
        }
        // Assimilate merges the inner transactions into one undoable step; anything other than
        // Committed counts as a host refusal.
        if (group.Assimilate() != TransactionStatus.Committed) {
            return ReplacementResult.Refused(ReplaceRefusal.HostRefused);
        }
        // Bookkeeping happens only after a successful commit. The Require call registers the same
        // preservation check to be re-run later against the committed rebuild.
        _preservation.RecordDeleted(built.RemovedIds);
        _preservation.RecordCreated(built.Creation.ElementId);
        _preservation.Require(() => RebuildStillPreserved(document, built, carryOver, preserves, requiredValues));
        return built;
    }

    void RollBack(
        Document document, TransactionGroup group, IElementCommand target, long? createdId, ReplacementResult result) {
        // Cached types and levels are dropped because the rolled-back transactions may have added
        // or changed them.
        RevitInPlaceWrite.RollBackIfOpen(group);
        RevitCreatorSupport.InvalidateTypes();
        RevitCreatorSupport.InvalidateLevels();
        if (createdId is long created) {
            ForgetCreated(target, created);
        }
        _log.Warning(
            "forward apply: rebuild of {Kind} {Name} refused ({Refusal}); rolled back, the original is kept; removed beyond its cascade set: [{Unexpected}]",
            target.Kind, target.SourceName, result.Refusal,
            string.Join(", ", result.UnexpectedRemovals.Select(id => DescribeElement(document, id))));
    }

    /// <summary>
    /// Prints the id, the element's class name and its category name, with empty quotes when there
    /// is no category; when the id no longer resolves, only the id is printed.
    /// </summary>
    static string DescribeElement(Document document, long elementId) =>
        document.GetElement(new ElementId(elementId)) is { } element
            ? $"{elementId} {element.GetType().Name} '{element.Category?.Name}'"
            : $"{elementId}";

    /// <summary>
    /// Only stair and opening targets keep per-creation records that must be dropped after a
    /// rollback.
    /// </summary>
    void ForgetCreated(IElementCommand target, long createdId) {
        if (target is CreateStairCommand) {
            _stairs.ForgetCreated(createdId);
        }
        if (target is CreateOpeningCommand) {
            RevitCreatorSupport.OpeningOutcomes.Forget(target.Kind, target.SourceName);
        }
    }

    /// <summary>
    /// Null means unknown: no active document, no element, or a failed read.
    /// </summary>
    public bool? IsPinned(long elementId) {
        try {
            return _activeDocument?.GetElement(new ElementId(elementId)) is { } element ? element.Pinned : null;
        } catch (Exception ex) {
            _log.Warning(ex, "forward apply: pin read failed for element {Id}", elementId);
            return null;
        }
    }

    public bool? IsMonitoringLinkElement(long elementId) {
        try {
            return _activeDocument?.GetElement(new ElementId(elementId)) is { } element
                ? RevitMonitoredElements.IsMonitoring(element)
                : null;
        } catch (Exception ex) {
            _log.Warning(ex, "forward apply: monitored-element read failed for element {Id}", elementId);
            return null;
        }
    }

    /// <summary>
    /// Returns the group's name, or its numeric id in invariant culture when the group element or
    /// its name is null; it returns null when the element is not grouped.
    /// </summary>
    public string? ModelGroupOf(long elementId) {
        try {
            if (_activeDocument is not { } document ||
                document.GetElement(new ElementId(elementId)) is not { } element ||
                element.GroupId == ElementId.InvalidElementId) {
                return null;
            }
            return document.GetElement(element.GroupId)?.Name ??
                element.GroupId.Value.ToString(CultureInfo.InvariantCulture);
        } catch (Exception ex) {
            _log.Warning(ex, "forward apply: model group read failed for element {Id}", elementId);
            return null;
        }
    }

    /// <summary>
    /// An empty list means the element is gone; null means the read threw, and the caller refuses
    /// the rebuild.
    /// </summary>
    public IReadOnlyList<DependentElement>? ReadDependents(long elementId) {
        try {
            if (_activeDocument?.GetElement(new ElementId(elementId)) is not { } element) {
                return [];
            }
            return RevitDependentElements.Read(element);
        } catch (Exception ex) {
            _log.Error(ex, "forward apply: cascade-set read failed for element {Id}; its rebuild is refused", elementId);
            return null;
        }
    }

    /// <summary>
    /// Without an active document the provenance is Unknown.
    /// </summary>
    public ElementProvenance ProvenanceOf(long elementId) =>
        _activeDocument is not null
            ? RevitDocumentWriteGuard.ProvenanceOf(_activeDocument, elementId)
            : ElementProvenance.Unknown;

    /// <summary>
    /// Only the listed command kinds are checked against the element's class; every other target is
    /// accepted.
    /// </summary>
    static bool CanBeUpdatedAs(Element element, IElementCommand target) => target switch {
        CreateWallCommand or CreateWallHostedCoveringCommand => element is Wall,
        CreateFloorCommand => element is Floor,
        CreateToposolidCommand => element is Toposolid,
        CreateGridCommand => element is Grid,
        CreateRoomCommand => element is Autodesk.Revit.DB.Architecture.Room,
        _ => true
    };
}
