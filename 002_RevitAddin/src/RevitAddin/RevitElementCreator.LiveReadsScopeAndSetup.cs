/*
 * Reads the live state of existing Revit elements, sends in-place updates to per-kind creators,
 * and holds the per-document native preservation scope that wraps writes. SetActiveDocument resets
 * the per-document state, builds a new RevitNativePreservation and passes the document to every
 * creator; DiscardPendingEffects rebuilds that scope later. Writes go through
 * ExecutePreservedStepKeepingRefusal, which refuses when no scope exists, and Scoped adds an
 * inapplicable-intent element scope that commits only when the step landed. Ownership predicates
 * accept an element if the scope created it or if the caller's document-keyed ownership check owns
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;

namespace RevitAddin;

public sealed partial class RevitElementCreator : IElementCreator, IIdentityStampRepairHost, IWallRunReach
{
    /// <summary>
    /// Returns ids that may be deleted when a sketch-based element's outline is rewritten, or an
    /// empty array when no sketch field is requested or the element has no sketch. The element's
    /// deletion closure is the starting set. The element and its sketch are removed so they
    /// survive, and sketch planes are added. Owned openings without internal human data are added
    /// with their closure, their sketch plane and their sketch-line curves.
    /// </summary>
    private IEnumerable<long> ReplaceableSketchParts(Document document, Element element, IReadOnlyCollection<ElementField> fields)
    {
        // Only Outline, Boundary, Profile and Openings touch the sketch; a request for other
        // fields alone returns no parts.
        if (!fields.Any(field => field is ElementField.Outline or ElementField.Boundary
                or ElementField.Profile or ElementField.Openings))
            return Array.Empty<long>();
        var sketch = RevitSketchRewrite.SketchOf(element);
        if (sketch == null) return Array.Empty<long>();

        // The ownership predicate is taken once, so every opening in this scan is judged against
        // the same ownership state.
        var owned = ReplacementOwnership(document);
        var parts = RevitReplacementProtection.DeletionClosure(document, element);
        // The element itself and the sketch being rewritten are kept, so they must not end up in
        // the deletion set even though the closure includes them.
        parts.Remove(element.Id.Value);
        parts.Remove(sketch.Id.Value);
        parts.Add(sketch.SketchPlane.Id.Value);
        // Dependents of both the sketch and the element are scanned; an id reached through both is
        // kept once, because parts is a set.
        foreach (var dependentId in sketch.GetDependentElements(null).Concat(element.GetDependentElements(null)))
        {
            var dependent = document.GetElement(dependentId);
            if (dependent is SketchPlane)
            {
                parts.Add(dependentId.Value);
                continue;
            }
            if (dependent is not Opening opening) continue;
            // Openings this pass does not own, or that carry internal human data, are skipped and
            // left in the model.
            if (!owned(dependentId.Value) || RevitReplacementProtection.HasInternalHumanData(opening)) continue;
            parts.UnionWith(RevitReplacementProtection.DeletionClosure(document, opening));
            var openingSketch = RevitSketchRewrite.SketchOf(opening);
            if (openingSketch == null) continue;
            parts.Add(openingSketch.SketchPlane.Id.Value);
            foreach (var curveId in openingSketch.GetAllElements())
            {
                var curveElement = document.GetElement(curveId);
                // Only model curves in the sketch-lines category qualify; curves carrying internal
                // human data stay.
                if (curveElement is ModelCurve curve && curveElement.Category is { } category
                    && category.BuiltInCategory == BuiltInCategory.OST_SketchLines
                    && !RevitReplacementProtection.HasInternalHumanData(curve))
                    parts.Add(curveId.Value);
            }
        }
        return parts;
    }

    /// <summary>
    /// The covering test runs before the ElementUpdatePlan guard, so a wall-hosted covering always
    /// goes to its own updater. Any other kind the plan covers throws, because those must use
    /// ReadLive/WriteInPlace, and kinds with no arm throw ArgumentOutOfRangeException.
    /// </summary>
    private UpdateResult UpdateCore(long elementId, IElementCommand target, UpdateContext context, IReadOnlyList<ElementField> fields)
    {
        if (target is CreateWallHostedCoveringCommand covering)
            return _wallHostedCoverings.UpdateWallHostedCovering(elementId, covering, context);
        if (ElementUpdatePlan.Covers(target))
            throw new InvalidOperationException(target.Kind + " '" + target.SourceName
                + "' is decided by ElementUpdatePlan: use ReadLive/WriteInPlace, not Update");
        // Walls get an ownership predicate taken now; rooms get a placement-point release built
        // from the requested fields.
        return target switch
        {
            CreateWallCommand wall => _walls.UpdateWall(elementId, wall, context, OwnedInActiveDocument()),
            CreateFloorCommand floor => _floors.UpdateFloor(elementId, floor, context),
            CreateRoutedPipeElbowCommand elbow => UpdateReviewedElbow(elementId, elbow),
            CreateImportPlaceholderCommand placeholder => _importPlaceholders.Update(elementId, placeholder, context),
            CreateImportedMeshCommand mesh => _importedMeshes.Update(elementId, mesh, context),
            CreateToposolidCommand toposolid => _toposolids.UpdateToposolid(elementId, toposolid, _hostResolver, context),
            CreateGridCommand grid => _grids.UpdateGridAxis(elementId, grid, context),
            CreateRoomCommand room => _rooms.UpdateWithReadback(elementId, room, context,
                NativeStateReleases.PlacementPoint(fields, true)),
            _ => throw new ArgumentOutOfRangeException(nameof(target), target.Kind, "No Update arm for this command kind."),
        };
    }

    /// <summary>
    /// Returns null when no document is active, the id resolves to no element, or the read throws;
    /// a throw is logged as a warning and identity capture is skipped.
    /// </summary>
    public string TryGetUniqueId(long elementId)
    {
        try
        {
            return _activeDocument?.GetElement(new ElementId(elementId))?.UniqueId;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "forward apply: UniqueId read failed for element {Id}; identity capture skipped", elementId);
            return null;
        }
    }

    /// <summary>
    /// Grid healing itself is done by the grid creator; this supplies the write step it runs inside
    /// a preserved transaction. The step captures GridExtents observations for every grid before
    /// widening and enlists them only when widen returns a value. A null result counts as not
    /// landed, and a refusal also yields null.
    /// </summary>
    public int? HealOwnedGridExtents(IReadOnlyCollection<(long, string)> owned, (double, double)? previousSpan = null,
        IReadOnlyDictionary<long, (bool, bool)> automaticEndsByElementId = null,
        Func<long, CreateGridCommand> latestCommandOf = null)
    {
        return _grids.HealOwnedVerticalExtents(owned, (grids, widen) => ExecutePreservedStep<int?>(
            FennoRaTransactionName.For(TransactionOp.Update, "Grid Extents", null),
            () =>
            {
                // Capture has to come before widen() so each observation records the extents as
                // they were before the write.
                var observations = grids.Select(grid => _preservation.Capture(grid, [ElementField.GridExtents],
                    reason => _log.Warning("forward apply: grid extent preservation refused {Id}: {Reason}",
                        grid.Id.Value, reason))).ToArray();
                var widened = widen();
                if (widened.HasValue)
                {
                    foreach (var observation in observations)
                        _preservation.Enlist(observation);
                }
                return widened;
            },
            widened => widened.HasValue,
            _ => null), previousSpan, automaticEndsByElementId, latestCommandOf);
    }

    /// <summary>
    /// Checks run in a fixed order: a curtain-wall qualification refusal, plan coverage, an active
    /// document, then the element's existence. Only after those is the live state read. Hosted
    /// kinds are tried first, then ReadCovered. Any exception during the read becomes a Failed
    /// result rather than propagating.
    /// </summary>
    public LiveReadResult ReadLive(long elementId, IElementCommand target, UpdateContext context)
    {
        ArgumentNullException.ThrowIfNull(target);
        var qualification = CurtainWallQualification.Observe(target, _inapplicableIntents);
        if (qualification != null) return LiveReadResult.Refused(qualification);
        if (!ElementUpdatePlan.Covers(target)) return LiveReadResult.NotCovered;
        var doc = _activeDocument;
        if (doc == null) return LiveReadResult.Unread(UpdateOutcome.NoDocument);
        var element = doc.GetElement(new ElementId(elementId));
        if (element == null) return LiveReadResult.Unread(UpdateOutcome.Missing);
        try
        {
            var read = ReadHosted(doc, element, target, context);
            // A null from ReadHosted means the kind is not hosted there (including non-strip
            // footings), so the covered reader is tried; a null from that too becomes WrongType.
            if (read == null)
            {
                var covered = ReadCovered(doc, element, target, context);
                read = covered != null ? LiveReadResult.Read(covered) : LiveReadResult.Unread(UpdateOutcome.WrongType);
            }
            if (read.NotRead == UpdateOutcome.WrongType)
                LogWrongElementType(element, target);
            // A family whose design type is not already in place is also checked against the
            // existing instance's body, which can refuse the read.
            if (target is CreateFamilyCommand family && read.Live is FamilyLive familyLive)
            {
                _families.ReportSizeOnTheDesignType(family, familyLive);
                if (!familyLive.DesignTypeInPlace.HasValue)
                {
                    var bodyRefusal = _families.ExistingBodyRefusal((FamilyInstance)element, family);
                    if (bodyRefusal != null) return LiveReadResult.Refused(bodyRefusal);
                }
            }
            var live = read.Live;
            // Fire rating is read only when the command carries a rating in hours; otherwise the
            // read is returned unchanged.
            if (live == null || !InstanceFireRating.HoursOf(target).HasValue)
                return read;
            return LiveReadResult.Read(live with { FireRating = FireRatingParameter.Read(element) });
        }
        catch (Exception ex)
        {
            _log.Error(ex, "forward apply: live read of {Kind} {Name} threw; the update is refused", target.Kind, target.SourceName);
            return LiveReadResult.Unread(UpdateOutcome.Failed);
        }
    }

    /// <summary>
    /// True only when a preservation scope exists, the cut has a top binding, and the scope raises
    /// no destructive-deletion refusal for it; every other case returns false.
    /// </summary>
    private bool LevelBoundCutUnchangedSinceAccepted(Opening cut, string sourceName)
    {
        if (_preservation != null && RevitSlabOpeningCreator.TopBindingOf(cut).HasValue)
            return _preservation.DestructiveDeletionRefusal(cut, sourceName, _identitySnapshot?.ProjectId) == null;
        return false;
    }

    /// <summary>
    /// Returns null for kinds this reader does not handle so ReadLive can fall back to ReadCovered;
    /// a slab-opening command on an element that is not an Opening is WrongType directly.
    /// </summary>
    private LiveReadResult ReadHosted(Document doc, Element element, IElementCommand target, UpdateContext context)
    {
        return target switch
        {
            CreateOpeningCommand opening => _openings.ReadLive(doc, element, opening, context, _hostResolver),
            CreateSlabOpeningCommand slabOpening => element is Opening cut
                ? _slabOpenings.ReadLive(doc, cut, slabOpening, context, _hostResolver,
                    LevelBoundCutUnchangedSinceAccepted(cut, slabOpening.SourceName))
                : LiveReadResult.Unread(UpdateOutcome.WrongType),
            CreateFamilyCommand family => _families.ReadLive(doc, element, family, context, _hostResolver),
            CreateFootingCommand { FootingKind: "strip" } footing => _footings.ReadStripLive(doc, element, footing, context, _hostResolver),
            CreateFootingCommand => null,
            CreateWallHostedCoveringCommand covering => _wallHostedCoverings.ReadLive(doc, element, covering, context, _hostResolver),
            _ => null,
        };
    }

    /// <summary>
    /// With no active scope this yields the empty contract, never null.
    /// </summary>
    internal RevitNativeEffectContract PendingEffectContract => _preservation?.Contract ?? RevitNativeEffectContract.Empty;

    /// <summary>
    /// Unlike PassPreservation just below, this throws when no scope is active; PassPreservation
    /// returns null instead.
    /// </summary>
    internal RevitNativePreservation Preservation =>
        _preservation ?? throw new InvalidOperationException("No active native preservation scope.");

    internal RevitNativePreservation PassPreservation => _preservation;

    /// <summary>
    /// Adapts a message-based refusal callback to the exception-based overload by passing only the
    /// refusal's message.
    /// </summary>
    internal T ExecutePreservedStep<T>(string transactionName, Func<T> write, Func<T, bool> landed, Func<string, T> refused)
    {
        return ExecutePreservedStepKeepingRefusal(transactionName, write, landed, refusal => refused(refusal.Message));
    }

    /// <summary>
    /// Without a scope the step never runs and the refusal callback gets an
    /// InvalidOperationException. The ownership predicate defaults to one taken from the current
    /// document and scope at call time.
    /// </summary>
    internal T ExecutePreservedStepKeepingRefusal<T>(string transactionName, Func<T> write, Func<T, bool> landed,
        Func<Exception, T> refused, Func<long, bool> owned = null)
    {
        if (_preservation == null)
            return refused(new InvalidOperationException("No active native preservation scope."));
        // Refusals are logged as warnings before the caller's refusal handler turns them into a
        // result.
        return _preservation.ExecuteKeepingRefusal(transactionName, write, landed, refusal =>
        {
            _log.Warning("Native writer refused: {Reason}", refusal.Message);
            return refused(refusal);
        }, owned ?? OwnedInActiveDocument());
    }

    /// <summary>
    /// These three members use _preservation directly, so they require an active scope.
    /// </summary>
    internal RevitNativePreservation.Observation CaptureNativeFields(Element element, IReadOnlyCollection<ElementField> fields)
    {
        return _preservation.Capture(element, fields);
    }

    internal RevitNativePreservation.Observation CaptureNativeMetadata(IEnumerable<Element> elements,
        IReadOnlySet<Guid> schemas, IReadOnlySet<Guid> parameters = null)
    {
        return _preservation.CaptureMetadataObservation(elements, schemas, parameters);
    }

    internal void AcceptNativeObservation(RevitNativePreservation.Observation observation)
    {
        _preservation.Enlist(observation);
    }

    /// <summary>
    /// A new empty set is returned when no scope exists.
    /// </summary>
    public IReadOnlySet<long> PendingEffectScope => _preservation?.Scope ?? new HashSet<long>();

    /// <summary>
    /// With no scope there is nothing to verify, so this returns true and reason stays null.
    /// </summary>
    public bool ValidatePendingEffects(out string reason)
    {
        reason = null;
        return _preservation?.Verify(out reason) ?? true;
    }

    /// <summary>
    /// Makes sure IFC property-set bindings exist before writing and records the widened bindings
    /// as a support change. It then classifies any pre-existing elements deleted during binding as
    /// either Revit's own or not, which needs the pass audit. Returns at once when no document or
    /// scope is active.
    /// </summary>
    public void BindIntegrationParametersForPass()
    {
        var doc = _activeDocument;
        if (doc == null || _preservation == null) return;
        var audit = RevitDocumentWriteGuard.CurrentAudit(doc);
        // The deletions are copied to an array before binding so the later Except compares against
        // the state before binding.
        var deletedBefore = audit?.DeletedPreexisting.ToArray() ?? Array.Empty<long>();
        var widened = RevitIfcPsetParameters.EnsureBoundBeforeWriting(doc, _log, _inapplicableIntents);
        _preservation.RecordSupportChanged(widened);
        if (audit == null)
        {
            if (widened.Count != 0)
                _log.Warning("[ifc-psets] widened {Count} binding(s) with no pass audit to read their deletions from", widened.Count);
            return;
        }
        // Example: deletions {5} before and {5, 9, 12} after give {9, 12}; if
        // RecordRevitsOwnDeletions returns {12}, then {9} is accepted as Revit's own and 12 is
        // reported.
        var deletedWhileBinding = audit.DeletedPreexisting.Except(deletedBefore).ToArray();
        if (deletedWhileBinding.Length == 0) return;
        var notRevitsOwn = _preservation.RecordRevitsOwnDeletions(deletedBefore, deletedWhileBinding);
        var revitsOwn = deletedWhileBinding.Except(notRevitsOwn).ToArray();
        if (revitsOwn.Length != 0)
            _log.Information("[ifc-psets] accepted {Count} binding record deletion(s) Revit made while widening: {Ids}",
                revitsOwn.Length, string.Join(", ", revitsOwn));
        if (notRevitsOwn.Count != 0)
            _log.Warning("[ifc-psets] the binding deleted {Count} element(s) that are not Revit's own (a collector returned them at pass entry, or the pass created them): {Ids}; the pass will refuse them",
                notRevitsOwn.Count, string.Join(", ", notRevitsOwn));
    }

    /// <summary>
    /// Throws away the current scope's pending effects by replacing it with a fresh scope on the
    /// same document, or null when none is active. The type and level caches are then invalidated.
    /// </summary>
    public void DiscardPendingEffects()
    {
        var document = _activeDocument;
        _preservation = document == null
            ? null
            : new RevitNativePreservation(document, true) { Requalified = _destructiveHolds };
        RevitCreatorSupport.InvalidateTypes();
        RevitCreatorSupport.InvalidateLevels();
    }

    /// <summary>
    /// Flight identities of each stair in the identity snapshot, keyed by source name with ordinal
    /// comparison; rebuilt by SetIdentitySnapshot.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, StairFlightIdentity>> _stairIdentities =
        new(StringComparer.Ordinal);

    private readonly RevitImportedMeshCreator _importedMeshes;

    internal RevitFloorPlanRefusals FloorPlanRefusals { get; } = new();

    /// <summary>
    /// By default no MEP peer may write; SetActiveDocument restores this default.
    /// </summary>
    internal Func<string, bool> MepPeerMayWrite { get; set; } = _ => false;

    /// <summary>
    /// Most creators are injected and null-checked. The import-placeholder, MEP-curve, model-text,
    /// imported-mesh and framing helpers are built here from the logger and intent sink. The intent
    /// sink itself may be null.
    /// </summary>
    public RevitElementCreator(RevitWallCreator walls, RevitFloorCreator floors, RevitOpeningCreator openings,
        RevitCeilingCreator ceilings, RevitWallHostedCoveringCreator wallHostedCoverings, RevitStairCreator stairs,
        RevitRampCreator ramps, RevitColumnCreator columns, RevitBeamCreator beams, RevitMemberCreator members,
        RevitRailingCreator railings, RevitFamilyCreator families, RevitFootingCreator footings,
        RevitWindowWellCreator windowWells, RevitElevatorCreator elevators, RevitSlabOpeningCreator slabOpenings,
        RevitGridCreator grids, RevitCurtainWallCreator curtainWalls, RevitRoomSeparatorCreator roomSeparators,
        RevitRoofCreator roofs, RevitRoomCreator rooms, RevitToposolidCreator toposolids, Serilog.ILogger log,
        ListInapplicableIntentSink inapplicableIntents = null)
    {
        _walls = walls ?? throw new ArgumentNullException(nameof(walls));
        _floors = floors ?? throw new ArgumentNullException(nameof(floors));
        _toposolids = toposolids ?? throw new ArgumentNullException(nameof(toposolids));
        _openings = openings ?? throw new ArgumentNullException(nameof(openings));
        // The opening creator calls back into this class to authorize cell swaps.
        _openings.AuthorizeCellSwap = AuthorizeCellSwap;
        _ceilings = ceilings ?? throw new ArgumentNullException(nameof(ceilings));
        _wallHostedCoverings = wallHostedCoverings ?? throw new ArgumentNullException(nameof(wallHostedCoverings));
        _stairs = stairs ?? throw new ArgumentNullException(nameof(stairs));
        _ramps = ramps ?? throw new ArgumentNullException(nameof(ramps));
        _columns = columns ?? throw new ArgumentNullException(nameof(columns));
        _beams = beams ?? throw new ArgumentNullException(nameof(beams));
        _members = members ?? throw new ArgumentNullException(nameof(members));
        _railings = railings ?? throw new ArgumentNullException(nameof(railings));
        _families = families ?? throw new ArgumentNullException(nameof(families));
        _importPlaceholders = new RevitImportPlaceholderCreator(log, inapplicableIntents);
        _mepCurves = new RevitMepCurveCreator(log, inapplicableIntents);
        _footings = footings ?? throw new ArgumentNullException(nameof(footings));
        _windowWells = windowWells ?? throw new ArgumentNullException(nameof(windowWells));
        _modelTexts = new RevitModelTextCreator(log);
        _elevators = elevators ?? throw new ArgumentNullException(nameof(elevators));
        _slabOpenings = slabOpenings ?? throw new ArgumentNullException(nameof(slabOpenings));
        _grids = grids ?? throw new ArgumentNullException(nameof(grids));
        _curtainWalls = curtainWalls ?? throw new ArgumentNullException(nameof(curtainWalls));
        _roomSeparators = roomSeparators ?? throw new ArgumentNullException(nameof(roomSeparators));
        _roofs = roofs ?? throw new ArgumentNullException(nameof(roofs));
        _rooms = rooms ?? throw new ArgumentNullException(nameof(rooms));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _importedMeshes = new(log);
        _inapplicableIntents = inapplicableIntents;
        _framing = new RevitFramingUpdate(log, inapplicableIntents);
        IdentityRepairs = new IdentityStampRepairs(inapplicableIntents);
        // These lambdas call OwnedInActiveDocument and read _activeDocument on each call, so they
        // follow later SetActiveDocument and SetOwnershipCheck calls.
        _rooms.UseWriteOwnership(
            id => OwnedInActiveDocument()(id),
            id => _ownedLiveName?.Invoke(RevitDocumentKeys.KeyFor(_activeDocument, _log), id));
    }

    /// <summary>
    /// Runs dispatch inside an inapplicable-intent element scope, directly when no preservation
    /// scope is active, otherwise as a preserved step. The intent scope is committed, and any
    /// refusal for sourceName retired, only when the result landed. The scope is always disposed.
    /// </summary>
    private T Scoped<T>(Func<T> dispatch, Func<T, bool> landed, Func<Exception, T> refused,
        string sourceName = null, Func<long, bool> owned = null)
    {
        var scope = _inapplicableIntents?.BeginElementScope();
        try
        {
            var result = _preservation == null
                ? dispatch()
                : ExecutePreservedStepKeepingRefusal(
                    FennoRaTransactionName.For(TransactionOp.Update, "NativeStep", null),
                    dispatch, landed, refused, owned);
            if (landed(result))
            {
                if (sourceName != null)
                    RetirePreservationRefusal(sourceName);
                scope?.Commit();
            }
            return result;
        }
        finally
        {
            scope?.Dispose();
        }
    }

    public void SetHostResolver(Func<string, long?> hostResolver)
    {
        _hostResolver = hostResolver;
    }

    internal IReadOnlySet<string> MepPeerSelection { get; set; }

    public void SetDestructiveHolds(DestructiveHoldRequalification destructiveHolds)
    {
        _destructiveHolds = destructiveHolds;
    }

    /// <summary>
    /// Replacing the ownership delegates also clears the two replacement fields, so nothing set
    /// under the previous check is reused.
    /// </summary>
    public void SetOwnershipCheck(Func<string, long, bool> ownsLiveElement,
        Func<string, Func<long, bool>> ownershipSnapshot = null,
        Action<string, long, string, IdentityStampValues> confirmIdentityWrite = null,
        Func<string, long, string> ownedLiveName = null)
    {
        _ownsLiveElement = ownsLiveElement;
        _ownedLiveName = ownedLiveName;
        _ownershipSnapshot = ownershipSnapshot;
        _confirmIdentityWrite = confirmIdentityWrite;
        _replacementOwnership = null;
        _replacementProtection = null;
    }

    /// <summary>
    /// Captures the ownership delegate, document and scope as they are now, so the predicate keeps
    /// that view after they change. The document key is computed lazily and at most once, and only
    /// when the scope did not create the id.
    /// </summary>
    internal Func<long, bool> OwnedInActiveDocument()
    {
        var ownsLiveElement = _ownsLiveElement;
        var document = _activeDocument;
        var preservation = _preservation;
        var key = new Lazy<string>(() => RevitDocumentKeys.KeyFor(document, _log));
        return elementId => (preservation?.OwnsCreated(elementId) ?? false)
            || (ownsLiveElement?.Invoke(key.Value, elementId) ?? false);
    }

    /// <summary>
    /// Passing the same snapshot again is a no-op. Otherwise the stair identity cache is rebuilt
    /// from the stair commands the snapshot would create. A later stair with the same source name
    /// overwrites an earlier one.
    /// </summary>
    public void SetIdentitySnapshot(ModelSnapshot snapshot)
    {
        if (ReferenceEquals(_identitySnapshot, snapshot)) return;
        if (snapshot != null)
            ElementBindingIdentity.ValidateSnapshot(snapshot);
        _identitySnapshot = snapshot;
        _stairIdentities.Clear();
        if (snapshot == null) return;
        foreach (var stair in ForwardTranslator.ElementsToCreate(snapshot, new HashSet<string>()).OfType<CreateStairCommand>())
            _stairIdentities[stair.SourceName] = stair.UniqueFlightIdentities();
    }

    internal Document ActiveDocument => _activeDocument;

    /// <summary>
    /// Clears all per-document state, including the MEP peer permissions, before building a new
    /// preservation scope and passing the document to every creator. Passing null leaves no scope.
    /// </summary>
    public void SetActiveDocument(Document document)
    {
        _replacementOwnership = null;
        _replacementProtection = null;
        _activeDocument = document;
        _changedBeforeThePass = null;
        MepPeerMayWrite = _ => false;
        MepPeerSelection = null;
        _preservation = document != null
            ? new RevitNativePreservation(document, true) { Requalified = _destructiveHolds }
            : null;
        _walls.SetActiveDocument(document);
        _floors.SetActiveDocument(document);
        _toposolids.SetActiveDocument(document);
        _openings.SetActiveDocument(document);
        _ceilings.SetActiveDocument(document);
        _wallHostedCoverings.SetActiveDocument(document);
        _stairs.SetActiveDocument(document);
        _ramps.SetActiveDocument(document);
        _columns.SetActiveDocument(document);
        _beams.SetActiveDocument(document);
        _members.SetActiveDocument(document);
        _railings.SetActiveDocument(document);
        _families.SetActiveDocument(document);
        _importPlaceholders.SetActiveDocument(document);
        _importedMeshes.SetActiveDocument(document);
        _mepCurves.SetActiveDocument(document);
        _footings.SetActiveDocument(document);
        _windowWells.SetActiveDocument(document);
        _modelTexts.SetActiveDocument(document);
        _elevators.SetActiveDocument(document);
        _slabOpenings.SetActiveDocument(document);
        _grids.SetActiveDocument(document);
        _curtainWalls.SetActiveDocument(document);
        _roomSeparators.SetActiveDocument(document);
        _roofs.SetActiveDocument(document);
        _rooms.SetActiveDocument(document);
    }

    /// <summary>
    /// Creates with a default UpdateContext.
    /// </summary>
    public CreateResult Create(IElementCommand command)
    {
        return Create(command, default(UpdateContext));
    }
}
