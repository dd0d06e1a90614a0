/*
 * Creates, updates and replaces Revit elements from typed commands. CreateGuarded wraps
 * CreateCore: it turns any exception into Failed and writes a missing fire rating after a
 * successful create. CreateCore picks a creator by the command's runtime type in two groups. The
 * first group returns a full CreateResult. The second returns only an element id, which CreateCore
 * then stamps with identity and builds into a result. Update and Replace each open a rollback
 * scope and run through Scoped, so a refusal thrown inside becomes a Held or Refused result
 * instead of escaping. Nullable fields carry per-run state, and when one is null the affected step
 * returns empty, defers or skips.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;

using Serilog;

namespace RevitAddin;

/// <summary>
/// Create an element by Revit API from a typed create command. Each kind delegates to a focused creator; a command carries its own category, level and
/// geometry, so adding a kind is a new creator and a new switch arm.
/// </summary>
public sealed partial class RevitElementCreator : IElementCreator, IIdentityStampRepairHost, IWallRunReach
{
    /// <summary>
    /// Handed to the slab-opening creator on every slab-opening create, as it stands, including
    /// null.
    /// </summary>
    private WallCutTopBinding? _replacedWallCutTop;

    /// <summary>
    /// One creator per element kind, each built with the base logger rather than the logger given
    /// to the constructor; CreateCore picks among them by the command's runtime type.
    /// </summary>
    private readonly RevitWallCreator _walls = new(Logging.Base);
    private readonly RevitFloorCreator _floors = new(Logging.Base);
    private readonly RevitToposolidCreator _toposolids = new(Logging.Base);
    private readonly RevitOpeningCreator _openings = new(Logging.Base);
    private readonly RevitCeilingCreator _ceilings = new(Logging.Base);
    private readonly RevitWallHostedCoveringCreator _wallHostedCoverings = new(Logging.Base);
    private readonly RevitStairCreator _stairs = new(Logging.Base);
    private readonly RevitRampCreator _ramps = new(Logging.Base);
    private readonly RevitColumnCreator _columns = new(Logging.Base);
    private readonly RevitBeamCreator _beams = new(Logging.Base);
    private readonly RevitMemberCreator _members = new(Logging.Base);
    private readonly RevitRailingCreator _railings = new(Logging.Base);
    private readonly RevitFamilyCreator _families = new(Logging.Base);
    private readonly RevitImportPlaceholderCreator _importPlaceholders = new(Logging.Base);
    private readonly RevitMepCurveCreator _mepCurves = new(Logging.Base);
    private readonly RevitFootingCreator _footings = new(Logging.Base);
    private readonly RevitWindowWellCreator _windowWells = new(Logging.Base);
    private readonly RevitModelTextCreator _modelTexts = new(Logging.Base);
    private readonly RevitElevatorCreator _elevators = new(Logging.Base);
    private readonly RevitSlabOpeningCreator _slabOpenings = new(Logging.Base);
    private readonly RevitGridCreator _grids = new(Logging.Base);
    private readonly RevitCurtainWallCreator _curtainWalls = new(Logging.Base);
    private readonly RevitRoomSeparatorCreator _roomSeparators = new(Logging.Base);
    /// <summary>
    /// Assigned in the constructor rather than inline, because it needs the injected log and the
    /// shared intents sink, and a field initializer cannot refer to other instance fields.
    /// </summary>
    private readonly RevitFramingUpdate _framing;
    private readonly RevitRoofCreator _roofs = new(Logging.Base);
    /// <summary>
    /// The room creator is the one creator here built without a logger.
    /// </summary>
    private readonly RevitRoomCreator _rooms = new();
    private readonly ILogger _log;

    /// <summary>
    /// Resolves a host's source name to its element id, or null when the name does not hold an element of the active document.
    /// </summary>
    private Func<string, long?>? _hostResolver;

    /// <summary>The per-run ownership test, or null for a single-element operation.</summary>
    private Func<string, long, bool>? _ownsLiveElement;

    private Func<string, long, string?>? _ownedLiveName;

    private Func<string, Func<long, bool>>? _ownershipSnapshot;

    private Action<string, long, string, IdentityStampValues>? _confirmIdentityWrite;

    private Func<long, bool>? _replacementOwnership;

    private RevitReplacementProtection? _replacementProtection;

    /// <summary>
    /// When null, the room and sketch captures return empty arrays, and the ramp and curtain-wall
    /// creates skip recording their extra created ids.
    /// </summary>
    private RevitNativePreservation? _preservation;
    private DestructiveHoldRequalification? _destructiveHolds;
    /// <summary>
    /// When null, the captures return empty, the fire-rating check after a create is skipped, and a
    /// create that yields no id is reported as Deferred instead of Failed.
    /// </summary>
    private Document? _activeDocument;
    /// <summary>
    /// Source of the identity values stamped inline on a new wall before commit, and of the global
    /// id that CreateCore checks afterwards to confirm that stamp.
    /// </summary>
    private ModelSnapshot? _identitySnapshot;
    /// <summary>
    /// One sink shared by framing, IdentityRepairs, the fire-rating write and the curtain-wall
    /// qualification, so all of them record inapplicable intents in the same list.
    /// </summary>
    private readonly ListInapplicableIntentSink _inapplicableIntents = new();
    private const double LocationCurveToleranceFeet = 1e-06;
    private IReadOnlySet<long>? _changedBeforeThePass;
    private (RevitNativePreservation Preservation, PreexistingWallReach Reach)? _preexistingWallReach;

    /// <summary>
    /// Uses a logger tagged with this class as its source context.
    /// </summary>
    public RevitElementCreator()
        : this(Logging.Base.ForContext<RevitElementCreator>()) { }

    public RevitElementCreator(ILogger log)
    {
        // The injected log goes to this class, the imported-mesh creator and framing; the per-kind
        // creator fields above use the base logger instead.
        _log = log;
        _importedMeshes = new(log);
        _framing = new(log, _inapplicableIntents);
        IdentityRepairs = new(_inapplicableIntents);
    }

    /// <summary>
    /// Captures the sketched hosts within the updated wall's reach so their dimensions to the wall can be preserved.
    /// </summary>
    private RevitNativePreservation.Observation[] CaptureSketchesDimensionedTo(IElementCommand command, Wall updated)
    {
        // Returns nothing unless preservation and a document are present, the command is a wall
        // create and the updated wall exists.
        if (_preservation is null || _activeDocument is not { } document || command is not CreateWallCommand wall || updated is null)
        {
            return Array.Empty<RevitNativePreservation.Observation>();
        }

        // The ownership test is taken once and reused for every host the collector finds.
        Func<long, bool> owned = OwnedInActiveDocument();
        // Only hosts whose bounding boxes meet the wall's reach outline are examined, and only
        // when they also belong to the sketched-host classes on the next line.
        using var reach = new BoundingBoxIntersectsFilter(WallReach(wall, updated, true));
        using var sketchedHosts = new ElementMulticlassFilter(RevitNativePreservation.SketchedHostClasses);
        // The id predicate leaves out the updated wall itself; the last argument decides per host,
        // from whether this run owns it and whether it is pinned, if the sketch-dimension relation
        // is released.
        return _preservation.CaptureSketchesDimensionedTo(
            new FilteredElementCollector(document).WherePasses(sketchedHosts).WherePasses(reach).ToElements(),
            id => id == updated.Id.Value,
            reason => _log.Warning("forward apply: sketch preservation refused {Name}: {Reason}", wall.SourceName, reason),
            host => NativeRelations.Releases(NativeRelation.SketchDimensionedTo, null, owned(host.Id.Value), host.Pinned));
    }

    /// <summary>
    /// Captures the rooms whose bounds overlap the new room's boundary and height so they can be preserved.
    /// </summary>
    private RevitNativePreservation.Observation[] CaptureRoomNeighbors(IElementCommand command)
    {
        // An absent or empty boundary yields no neighbours, since the query box below needs at
        // least one point for Min and Max.
        if (_preservation is null || _activeDocument is not { } document || command is not CreateRoomCommand room || room.BoundaryMeters is not { Count: > 0 } boundary)
        {
            return Array.Empty<RevitNativePreservation.Observation>();
        }

        // Builds an axis-aligned query box in feet: from the level elevation up to level plus room
        // height, across the boundary's X and Y extents; for points (0,0) and (4,3) at level 3
        // with height 2.5, the box runs from (0,0,3) to (4,3,5.5), each value then converted by
        // ToFeet.
        double bottom = RevitLengthUnits.ToFeet(room.LevelElevationMeters);
        double top = bottom + RevitLengthUnits.ToFeet(room.HeightMeters);
        var lower = new XYZ(RevitLengthUnits.ToFeet(boundary.Min(point => point.X)), RevitLengthUnits.ToFeet(boundary.Min(point => point.Y)), bottom);
        var upper = new XYZ(RevitLengthUnits.ToFeet(boundary.Max(point => point.X)), RevitLengthUnits.ToFeet(boundary.Max(point => point.Y)), top);
        using var overlap = new BoundingBoxIntersectsFilter(new Outline(lower, upper));
        // Only room instances, not room types, whose bounds meet the box are captured; each
        // capture passes no fields, so it preserves the neighbour as a whole with every optional
        // argument null or false.
        return new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .WherePasses(overlap)
            .ToElements()
            .Select(neighbor => _preservation.Capture(
                neighbor,
                Array.Empty<ElementField>(),
                reason => _log.Warning("forward apply: room neighbor preservation refused {Name}: {Reason}", room.SourceName, reason),
                null, null, null, false, null, false, null, false))
            .ToArray();
    }

    /// <summary>
    /// Entry point without an inline wall identity attempt, so walls get stamped only after they
    /// are created.
    /// </summary>
    internal CreateResult CreateGuarded(IElementCommand command, UpdateContext context)
    {
        return CreateGuarded(command, context, null);
    }

    private CreateResult CreateGuarded(IElementCommand command, UpdateContext context, WallIdentityAttempt? inline)
    {
        _log.Verbose("[apply] create entry: {Kind} {Name} doc={HasDoc}", command.Kind, command.SourceName, _activeDocument is not null);
        try
        {
            // A create that applied is still reported Failed when the command carries fire-rating
            // hours, the element's carrier does not already hold them and the write fails.
            CreateResult result = CreateCore(command, context, inline);
            if (result.Status == CreateStatus.Applied
                && InstanceFireRating.HoursOf(command) is { } hours
                && _activeDocument?.GetElement(new ElementId(result.ElementId)) is { } element
                && !FireRatingParameter.ReadCarrier(element).Holds(hours)
                && !RevitFireRating.Write(element, command, _inapplicableIntents))
            {
                return CreateResult.Failed;
            }

            return result;
        }
        catch (Exception ex)
        {
            // Every exception, including the ArgumentOutOfRangeException CreateCore throws for an
            // unknown kind, ends up here as Failed.
            _log.Error(ex, "forward apply: create for {Kind} {Name} threw — counted as Failed (the coordinator refuses it)", command.Kind, command.SourceName);
            return CreateResult.Failed;
        }
    }

    public CreateResult? PreflightOpeningRecreate(CreateOpeningCommand command)
    {
        try
        {
            // A null host resolver is passed straight through to the opening creator.
            return _openings.PreflightRecreate(command, _hostResolver);
        }
        catch (Exception ex)
        {
            // When the probe throws, the result is Deferred, so the existing door instance stays
            // in place instead of being replaced.
            _log.Error(ex, "forward apply: replacement probe for door {Name} failed; retaining the existing instance", command.SourceName);
            return CreateResult.Deferred;
        }
    }

    /// <summary>
    /// Dispatches a create command to its creator, stamps the created element's identity and reports the result.
    /// </summary>
    private CreateResult CreateCore(IElementCommand command, UpdateContext context, WallIdentityAttempt? inline)
    {
        // True when the context points at a replaced element, a last write, or a last write Revit
        // shows; only the beam and member creators receive it.
        bool hasReplacedIdentity = context.ReplacedElementId.HasValue || context.LastWritten is not null || context.RevitShowsLastWrite;
        var createOpeningCommand = command as CreateOpeningCommand;
        CreateColumnCommand? createColumnCommand;
        CreateBeamCommand? createBeamCommand;
        CreateMemberCommand? createMemberCommand;
        CreateFamilyCommand? createFamilyCommand;
        CreateRoutedPipeElbowCommand? createRoutedPipeElbowCommand;
        CreateImportPlaceholderCommand? createImportPlaceholderCommand;
        CreateImportedMeshCommand? createImportedMeshCommand;
        CreateFootingCommand? createFootingCommand;
        CreatePileCommand? createPileCommand;
        CreateElevatorCommand? createElevatorCommand;
        CreateGridCommand? createGridCommand;
        CreateResult? applied;
        // First group: these creators return a whole CreateResult, or null when they cannot
        // decide.
        if (createOpeningCommand is not null)
        {
            applied = _openings.CreateOpening(createOpeningCommand, _hostResolver, OwnedInActiveDocument());
        }
        else if ((createColumnCommand = command as CreateColumnCommand) is not null)
        {
            applied = _columns.CreateColumn(createColumnCommand, OwnedInActiveDocument());
        }
        else if ((createBeamCommand = command as CreateBeamCommand) is not null)
        {
            applied = _beams.CreateBeam(createBeamCommand, JustificationForNewFraming(context), hasReplacedIdentity);
        }
        else if ((createMemberCommand = command as CreateMemberCommand) is not null)
        {
            applied = _members.CreateMember(createMemberCommand, JustificationForNewFraming(context), hasReplacedIdentity);
        }
        else if ((createFamilyCommand = command as CreateFamilyCommand) is not null)
        {
            applied = _families.CreateFamily(createFamilyCommand, _hostResolver);
        }
        else if ((createRoutedPipeElbowCommand = command as CreateRoutedPipeElbowCommand) is not null)
        {
            applied = CreateReviewedElbow(createRoutedPipeElbowCommand);
        }
        else if ((createImportPlaceholderCommand = command as CreateImportPlaceholderCommand) is not null)
        {
            applied = _importPlaceholders.Create(createImportPlaceholderCommand);
        }
        else if ((createImportedMeshCommand = command as CreateImportedMeshCommand) is not null)
        {
            applied = _importedMeshes.Create(createImportedMeshCommand);
        }
        else if ((createFootingCommand = command as CreateFootingCommand) is not null)
        {
            applied = _footings.CreateFooting(createFootingCommand, _hostResolver);
        }
        else if ((createPileCommand = command as CreatePileCommand) is not null)
        {
            applied = _footings.CreatePile(createPileCommand, _hostResolver);
        }
        else if ((createElevatorCommand = command as CreateElevatorCommand) is not null)
        {
            applied = _elevators.CreateElevator(createElevatorCommand);
        }
        else if ((createGridCommand = command as CreateGridCommand) is not null)
        {
            applied = _grids.CreateGridAxis(createGridCommand);
        }
        else
        {
            // Null sends the command on to the second group, which returns bare ids.
            applied = null;
        }

        if (applied is { } value)
        {
            // Only an Applied result that MonitoredElementRule does not refuse gets an identity
            // stamp; if stamping fails, the create is held out with that failure, and if it
            // succeeds the result gains the element's UniqueId.
            if (value.Status == CreateStatus.Applied && !MonitoredElementRule.RefusesAdoption(value))
            {
                InapplicableIntent? identityStampFailure = StampIdentity(value.ElementId, command.SourceName, command.Kind);
                if (identityStampFailure is not null)
                {
                    return CreateResult.HeldOutWith(identityStampFailure);
                }

                return value with { UniqueId = TryGetUniqueId(value.ElementId) };
            }

            // Results that did not apply are returned unchanged, with no stamp.
            return value;
        }

        // Second group: these creators return the new element id, or null when nothing was
        // created.
        CreateWallCommand? createWallCommand = command as CreateWallCommand;
        CreateFloorCommand? createFloorCommand;
        CreateToposolidCommand? createToposolidCommand;
        CreateWindowWellCommand? createWindowWellCommand;
        CreateModelTextCommand? createModelTextCommand;
        CreateCeilingCommand? createCeilingCommand;
        CreateWallHostedCoveringCommand? createWallHostedCoveringCommand;
        CreateStairCommand? createStairCommand;
        CreateRampCommand? createRampCommand;
        CreateRailingCommand? createRailingCommand;
        CreateSlabOpeningCommand? createSlabOpeningCommand;
        CreateCurtainWallCommand? createCurtainWallCommand;
        CreateRoomSeparatorCommand? createRoomSeparatorCommand;
        CreateMepCurveCommand? createMepCurveCommand;
        CreateRoofCommand? createRoofCommand;
        CreateRoomCommand? createRoomCommand;
        long? createdId;
        if (createWallCommand is not null)
        {
            // Only when an inline attempt is supplied does the wall creator get a callback; the
            // callback marks the attempt and stamps the snapshot's identity on the wall before the
            // commit.
            createdId = _walls.CreateWall(createWallCommand, OwnedInActiveDocument(), (inline is null) ? null : new Action<Wall>((element) =>
            {
                inline.Attempted = true;
                RevitElementIdentityStamp.StampBeforeCommit(element, ElementBindingIdentity.ForSnapshot(_identitySnapshot, command.SourceName), ElementBindingIdentity.UidForSnapshot(_identitySnapshot, command.SourceName), _log);
            }));
        }
        else if ((createFloorCommand = command as CreateFloorCommand) is not null)
        {
            createdId = _floors.CreateFloor(createFloorCommand, context);
        }
        else if ((createToposolidCommand = command as CreateToposolidCommand) is not null)
        {
            createdId = _toposolids.CreateToposolid(createToposolidCommand, _hostResolver, context);
        }
        else if ((createWindowWellCommand = command as CreateWindowWellCommand) is not null)
        {
            createdId = _windowWells.CreateWindowWell(createWindowWellCommand);
        }
        else if ((createModelTextCommand = command as CreateModelTextCommand) is not null)
        {
            createdId = _modelTexts.CreateModelText(createModelTextCommand);
        }
        else if ((createCeilingCommand = command as CreateCeilingCommand) is not null)
        {
            createdId = _ceilings.CreateCeiling(createCeilingCommand, context);
        }
        else if ((createWallHostedCoveringCommand = command as CreateWallHostedCoveringCommand) is not null)
        {
            createdId = _wallHostedCoverings.CreateWallHostedCovering(createWallHostedCoveringCommand, _hostResolver, OwnedInActiveDocument());
        }
        else if ((createStairCommand = command as CreateStairCommand) is not null)
        {
            createdId = CreateStairWithIdentities(createStairCommand);
        }
        else if ((createRampCommand = command as CreateRampCommand) is not null)
        {
            // Ramps and curtain walls report the extra elements they create, slabs and facets, so
            // preservation records them as created in this run.
            createdId = _ramps.CreateRamp(createRampCommand, delegate (long slabId)
            {
                _preservation?.RecordCreated(slabId);
            });
        }
        else if ((createRailingCommand = command as CreateRailingCommand) is not null)
        {
            createdId = _railings.CreateRailing(createRailingCommand);
        }
        else if ((createSlabOpeningCommand = command as CreateSlabOpeningCommand) is not null)
        {
            createdId = _slabOpenings.CreateSlabOpening(createSlabOpeningCommand, _hostResolver, OwnedInActiveDocument(), _replacedWallCutTop);
        }
        else if ((createCurtainWallCommand = command as CreateCurtainWallCommand) is not null)
        {
            createdId = _curtainWalls.CreateCurtainWall(createCurtainWallCommand, delegate (long facetId)
            {
                _preservation?.RecordCreated(facetId);
            });
        }
        else if ((createRoomSeparatorCommand = command as CreateRoomSeparatorCommand) is not null)
        {
            createdId = _roomSeparators.CreateRoomSeparator(createRoomSeparatorCommand);
        }
        else if ((createMepCurveCommand = command as CreateMepCurveCommand) is not null)
        {
            createdId = _mepCurves.Create(createMepCurveCommand, _hostResolver, OwnedInActiveDocument(), MepPeerMayWrite, MepPeerSelection);
        }
        else if ((createRoofCommand = command as CreateRoofCommand) is not null)
        {
            createdId = _roofs.CreateRoof(createRoofCommand, context);
        }
        else
        {
            // Any command that is not a room and matched no earlier arm throws here.
            if ((createRoomCommand = command as CreateRoomCommand) is null)
            {
                throw new System.ArgumentOutOfRangeException("command", command.Kind, "No Create creator for this command kind.");
            }

            createdId = _rooms.CreateRoom(createRoomCommand);
        }

        if (createdId.HasValue)
        {
            long id = createdId.Value;
            bool stampedInline = false;
            // The inline stamp counts only if the created element's stored identity equals the
            // snapshot's global id for this source name; on a mismatch or a missing element, the
            // element is stamped again below.
            if (inline?.Attempted == true)
            {
                Element? created = _activeDocument?.GetElement(new ElementId(id));
                if (created is not null && FennoRaElementIdentity.Read(created) == ElementBindingIdentity.ForSnapshot(_identitySnapshot, command.SourceName).IfcGlobalId)
                {
                    ReportStampedIdentity(command.SourceName, created);
                    stampedInline = true;
                }
            }

            if (!stampedInline)
            {
                InapplicableIntent? stampFailure = StampIdentity(id, command.SourceName, command.Kind);
                if (stampFailure is not null)
                {
                    return CreateResult.HeldOutWith(stampFailure);
                }
            }

            // Derived rail names are read only for stairs; for every other kind they stay null.
            IReadOnlyList<string>? committedDerivedRailNames = (command is CreateStairCommand) ? _stairs.CommittedDerivedRailNames(id) : null;
            // Only a room can await its boundary, and that depends on whether the creator left it
            // unplaced.
            bool awaitsBoundary = command is CreateRoomCommand && RoomPlacement.AwaitsBoundary(command, _rooms.IsUnplaced(id));
            HeldFields held = default;
            if (command is CreateMepCurveCommand)
            {
                held = _mepCurves.CreateHeld(id);
            }

            // For a room whose created number is reported, HeldFields.Number replaces any earlier
            // held value.
            if ((createRoomCommand = command as CreateRoomCommand) is not null && _rooms.ReportCreatedNumber(id, createRoomCommand))
            {
                held = HeldFields.Number;
            }

            return CreateResult.Ok(id, TryGetUniqueId(id)) with
            {
                CommittedDerivedRailNames = committedDerivedRailNames,
                AwaitsBoundary = awaitsBoundary,
                Held = held,
            };
        }

        // Without a document, a create with no id is Deferred rather than Failed, so it can be
        // tried again.
        if (_activeDocument is null)
        {
            return CreateResult.Deferred;
        }

        string? hostId;
        CreateSlabOpeningCommand? hostedSlabOpening = command as CreateSlabOpeningCommand;
        CreateWallHostedCoveringCommand? hostedCovering;
        // Only slab openings and wall-hosted coverings name a host here; every other kind reaches
        // Failed below.
        if (hostedSlabOpening is not null)
        {
            hostId = hostedSlabOpening.HostId;
        }
        else if ((hostedCovering = command as CreateWallHostedCoveringCommand) is not null)
        {
            hostId = hostedCovering.HostId;
        }
        else
        {
            hostId = null;
        }

        if (hostId is not null)
        {
            // An unresolved host, or a missing resolver, means the host is not yet in the
            // document, so the create is Deferred; a host that does resolve leaves the failure as
            // Failed.
            long? resolvedHost = _hostResolver?.Invoke(hostId);
            if (!resolvedHost.HasValue)
            {
                return CreateResult.Deferred;
            }
        }

        return CreateResult.Failed;
    }

    /// <summary>
    /// Applies an update to an existing element and reports the outcome Revit observed.
    /// </summary>
    /// <param name="elementId">The element's Revit id.</param>
    /// <param name="target">The wanted state, as a command.</param>
    /// <param name="context">What the step knows that the element alone cannot.</param>
    public UpdateResult Update(long elementId, IElementCommand target, UpdateContext context)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The curtain-wall check runs before any rollback scope opens; if it fails, the update is
        // Held with its reason and Revit is not touched.
        InapplicableIntent? failure = CurtainWallQualification.Observe(target, _inapplicableIntents);
        if (failure is not null)
        {
            return new UpdateResult(Outcome: UpdateOutcome.Held, Held: default, HostReason: failure.Reason);
        }

        // The timer runs only when verbose opening outcomes are on, so tracing costs nothing
        // otherwise.
        System.Diagnostics.Stopwatch? timer = RevitCreatorSupport.OpeningOutcomes.Verbose ? System.Diagnostics.Stopwatch.StartNew() : null;
        // Disposed in the finally below, whether the update returns or throws.
        var scope = RevitCreatorSupport.Rollbacks.Begin();
        try
        {
            // Only Applied, Updated or Generated count as success for the scope. A refusal thrown inside
            // becomes Held, with the exception message as its reason.
            UpdateResult updateResult = scope.Explained(Scoped(() => UpdateGuarded(elementId, target, context), (UpdateResult result) => result.Outcome is UpdateOutcome.Applied or UpdateOutcome.Updated or UpdateOutcome.Generated, (Exception refusal) => new UpdateResult(Outcome: RefusedStep(target, false, refusal, UpdateOutcome.Held), Held: default, HostReason: refusal.Message), target.SourceName, StepOwnership(target)));
            // The written note covers Applied and Held outcomes only; Updated and Generated leave
            // it out.
            if (updateResult.Outcome is UpdateOutcome.Applied or UpdateOutcome.Held)
            {
                NoteWritten(elementId);
            }

            if (timer is not null)
            {
                TraceApply(timer, "update", target, updateResult.Outcome.ToString(), updateResult.Outcome == UpdateOutcome.Applied);
            }

            return updateResult;
        }
        finally
        {
            scope.Dispose();
        }
    }

    /// <summary>
    /// Logs one apply step's timing in the shared [apply] line format; count is 1 when the step applied and 0 otherwise.
    /// </summary>
    private void TraceApply(System.Diagnostics.Stopwatch timer, string operation, IElementCommand command, string status, bool applied)
    {
        // For a step that applied in 0.25 s, this logs elapsedMs 250, count 1 and
        // elementsPerSecond 4; a step that did not apply logs count 0 and rate 0.
        var seconds = timer.Elapsed.TotalSeconds;
        _log.Information("[apply] element pid={ProcessId} operation={Operation} kind={Kind} name={Name} status={Status} count={Count} elapsedMs={ElapsedMs} elementsPerSecond={ElementsPerSecond}", Environment.ProcessId, operation, command.Kind, command.SourceName, status, applied ? 1 : 0, seconds * 1000, applied && seconds > 0 ? 1d / seconds : 0d);
    }

    public ReplacementResult Replace(long elementId, IElementCommand target, UpdateContext context, ReplacePlan plan)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(plan);
        // A curtain-wall failure is reported as a create that did not land, with its Field set to
        // "create" and its reason copied to HostReason.
        InapplicableIntent? inapplicableIntent = CurtainWallQualification.Observe(target, _inapplicableIntents);
        if (inapplicableIntent is not null)
        {
            return ReplacementResult.CreateDidNotLand(CreateResult.HeldOutWith(inapplicableIntent with { Field = "create" })) with { HostReason = inapplicableIntent.Reason };
        }

        var scope = RevitCreatorSupport.Rollbacks.Begin();
        try
        {
            // Success means no refusal at all; a thrown refusal becomes StaleElement carrying the
            // exception message.
            ReplacementResult replaced = Scoped(() => ReplaceGuarded(elementId, target, context, plan), (ReplacementResult result) => result.Refusal == ReplaceRefusal.None, (Exception refusal) => RefusedStep(target, false, refusal, ReplacementResult.Refused(ReplaceRefusal.StaleElement) with { HostReason = refusal.Message }), target.SourceName, StepOwnership(target));
            // The rollback scope's reason is added only for the RecreateFailed,
            // AmbiguousOpeningReplacement and StaleElement refusals that have no host reason yet;
            // a thrown refusal already carries one, so it keeps its own.
            return replaced.Refusal is ReplaceRefusal.RecreateFailed or ReplaceRefusal.AmbiguousOpeningReplacement or ReplaceRefusal.StaleElement && replaced.HostReason is null ? WithRollbackReason(replaced, scope.Reason()) : replaced;
        }
        finally
        {
            scope.Dispose();
        }
    }

    private static ReplacementResult WithRollbackReason(ReplacementResult replaced, string? reason)
    {
        // A null reason leaves the result unchanged; otherwise the reason is recorded and the
        // result is marked as refused by Revit.
        return (reason is not null) ? replaced with { HostReason = reason, RevitRefused = true } : replaced;
    }
}
