/*
 * Places a window or door from a design command into the active Revit document as a hosted family
 * instance, and later reads, retypes, moves and re-stamps that instance in place. CreateOpening
 * picks a path from the host. A roof host goes to CreateOnRoof. A curtain wall may swap a grid
 * cell's panel for a door. Any other wall gets a point snapped to its centerline, then ranked
 * family types are tried one per family through TryPlace. Each attempt runs in its own transaction
 * and gathers Revit failures in shared static buffers that are drained per attempt.
 * PreflightRecreate can rank candidates ahead of a recreate, and only the next CreateOpening for
 * the same document and command object uses them. ReadLive and WriteInPlace serve updates, and
 * TryEmptyCurtainCell gives a door's cell its panel back.
 */
using RevitAddin.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Materialises a Lanlafen AI <c>window</c>/<c>door_hole</c> via Revit's stock <b>hosted-insert</b> model (an inserting
/// family instance cutting its host at its origin) —
/// <c>NewFamilyInstance(point, symbol, host, levelResolved, StructuralType.NonStructural)</c>.
///
/// <para><b>Level:</b> passes a non-null project Level where one resolves, which Revit uses to express the
/// placement's base offset relative to that level — so the origin's absolute elevation is
/// <b>level elevation + offset</b>.</para>
///
/// <para><b>Host:</b> a wall (a curtain wall fills a grid cell instead), or a roof for a roof-hosted window. The
/// host is located through the caller's host resolver; an unresolved host defers.</para>
/// </summary>
public sealed class RevitOpeningCreator
{
    /// <summary>
    /// Caps how many distinct Revit failure messages one attempt keeps for its transcript row;
    /// NoteFailure logs and drops any past this count.
    /// </summary>
    private const int MaxFailuresPerAttempt = 25;
    /// <summary>
    /// Caps how many candidates one creation tries. With ten ranked families, only the first eight
    /// (after per-family skipping) are attempted before the create fails.
    /// </summary>
    private const int MaxPlacementAttempts = 8;
    /// <summary>
    /// Element noun passed to transaction names and in-place write helpers so their messages name
    /// an opening.
    /// </summary>
    private const string Noun = "Opening";
    /// <summary>
    /// Field name under which curtain-cell findings are reported and cleared; the same key is used
    /// for the refusal and for the clean report in FreeCellFor.
    /// </summary>
    private const string CurtainCellField = "host_id";
    /// <summary>
    /// Angle below which a roof window's remaining turn about the roof normal counts as matched,
    /// both before rotating and when checking the result.
    /// </summary>
    private const double RoofRotationToleranceRadians = 1e-06;
    /// <summary>
    /// Finding field keys: missed door stamps, the native door operation write, and the IFC
    /// predefined kind write.
    /// </summary>
    private const string StampsField = "stamps";
    private const string OperationField = "operation";
    private const string KindField = "kind";

    private readonly Serilog.ILogger _log;
    /// <summary>
    /// Optional; when null, every finding and clean report in this class is silently skipped.
    /// </summary>
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    private readonly LibrarySubstitutes? _librarySubstitutes;
    /// <summary>
    /// Optional record of which family and type each placed opening ended up with; fed only after a
    /// committed placement or a landed retype.
    /// </summary>
    private readonly HostTypePicks? _hostTypePicks;
    /// <summary>
    /// Document every create and read works against; set by SetActiveDocument and null until then,
    /// in which case creation defers.
    /// </summary>
    private Autodesk.Revit.DB.Document? _activeDocument;

    /// <remarks>
    /// Set by <see cref="PreflightRecreate"/>, which ranks the candidate list before a recreate; the next
    /// <see cref="CreateOpening"/> for the same document and command uses it instead of preparing again. A bare
    /// <c>CreateOpening</c> has no preflight behind it and prepares as it always did.
    /// </remarks>
    private PreparedOpeningCandidates? _preparedRecreate;

    /// <summary>
    /// Per-wall cache of curtain grid cells, keyed by wall id and checked against a freshness stamp
    /// so a changed wall is read again.
    /// </summary>
    private readonly StampedMemo<long, string, RevitCurtainGridCells.CurtainCells> _curtainCells = new();

    /// <summary>
    /// The logger is required; the sink, substitute record and pick record may each be absent, and
    /// every use of them is null-conditional.
    /// </summary>
    public RevitOpeningCreator(
        Serilog.ILogger log,
        IInapplicableIntentSink? inapplicableIntents = null,
        LibrarySubstitutes? librarySubstitutes = null,
        HostTypePicks? hostTypePicks = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
        _librarySubstitutes = librarySubstitutes;
        _hostTypePicks = hostTypePicks;
    }

    /// <summary>
    /// Supplies last-write evidence for an element id; WithTypeEvidence calls it only when the
    /// opening carries a placed-type stamp.
    /// </summary>
    public Func<long, LastWriteEvidence>? LastWriteEvidenceOf { get; set; }

    /// <summary>
    /// Called before a curtain cell swap. It may throw InvalidOperationException to stop the swap,
    /// or return an action that is run only after the swap's transaction commits.
    /// </summary>
    internal Func<FamilyInstance, Action?>? AuthorizeCellSwap { get; set; }

    /// <summary>
    /// Forwards the landed family, type and minted flag with the new element id to the pick record,
    /// if one was supplied.
    /// </summary>
    private void RecordPick(CreateOpeningCommand command, OpeningSymbolInfo placed, long elementId) =>
        _hostTypePicks?.Placed(command, command.Authority, placed.FamilyName, placed.Name, placed.MintedByFennoRa, elementId);

    /// <summary>
    /// Switching documents drops any prepared recreate and all cached curtain cells, since both
    /// hold state of the previous document.
    /// </summary>
    public void SetActiveDocument(Autodesk.Revit.DB.Document document)
    {
        _activeDocument = document;
        // A prepared recreate names its document by reference; clearing here keeps it from
        // surviving into another document's create.
        _preparedRecreate = null;
        _curtainCells.Clear();
    }

    /// <summary>
    /// Decides, before a door is recreated, whether the recreate can place it at all, and keeps the ranked
    /// candidates for the <see cref="CreateOpening"/> that follows. Null means the recreate may go ahead.
    /// </summary>
    public CreateResult? PreflightRecreate(CreateOpeningCommand command, Func<string, long?>? hostResolver = null)
    {
        // Any earlier preparation is dropped first, so a preflight that returns a refusal leaves
        // nothing for the following create to reuse.
        _preparedRecreate = null;
        // Windows are not preflighted; only doors can be held for their operation or routed into a
        // curtain cell.
        if (command.IsWindow)
        {
            return null;
        }

        Autodesk.Revit.DB.Document? doc = _activeDocument;
        if (doc is null)
        {
            return CreateResult.Deferred;
        }

        // Prepares the wall-door candidates up front, because the curtain-wall route below
        // compares panel-door eligibility against them.
        PreparedOpeningCandidates prepared = PrepareCandidates(doc, command, CollectSymbols(doc, CategoryOf(command.IsWindow)));
        // Without a resolver, or when the host does not resolve to a wall, the curtain check is
        // skipped and only the wall-door checks below apply.
        if (HostWallOf(doc, command, hostResolver) is { } hostWall && RevitCurtainGridCells.IsCurtainWall(hostWall))
        {
            CurtainDoorCandidates inCurtainWall = CurtainDoorCandidatesOf(doc, command, PanelTypesOf(doc, hostWall));
            // A panel door lets the recreate go ahead without keeping the wall preparation, since
            // the curtain path builds its own candidates. A hold defers. Any other route falls
            // through to the wall-door checks.
            switch (OpeningSymbolSelection.RouteInCurtainWall(inCurtainWall.Eligibility, prepared.Eligibility))
            {
                case CurtainWallDoorRoute.PanelDoor:
                    return null;
                case CurtainWallDoorRoute.Held:
                    return CreateResult.DeferredNoMatchingDoorOperation(inCurtainWall.Eligibility.Held);
            }
        }

        // No host-compatible family of the command's kind is loaded; the same miss decision the
        // create path uses is returned.
        if (prepared.Ranked.Count == 0)
        {
            return NoFamilyOfItsKind(command);
        }

        // A door whose operation no loaded family proves is held here rather than failing later
        // inside CreateOpening.
        if (prepared.Eligibility.Held is { } hold)
        {
            return HeldForItsOperation(command, hold);
        }

        // Kept only on the fully eligible path, so CandidatesForCreate can reuse the ranking
        // instead of collecting symbols again.
        _preparedRecreate = prepared;
        return null;
    }

    /// <summary>
    /// Returns Ok with the new element id, a deferral when the document, host or a suitable family
    /// is missing, or Failed when every tried candidate refused. Roof-hosted and curtain-cell doors
    /// branch off before the wall attempt loop.
    /// </summary>
    public CreateResult CreateOpening(
        CreateOpeningCommand command,
        Func<string, long?>? hostResolver,
        Func<long, bool>? ownsLiveElement = null)
    {
        ArgumentNullException.ThrowIfNull(command);

        // Reads the document once so the whole create works against a single snapshot of the
        // field.
        Autodesk.Revit.DB.Document? doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring {Kind} {Name}", command.Kind, command.SourceName);
            return CreateResult.Deferred;
        }

        // Resolved once and reused for both the roof and the wall branch; a null resolver leaves
        // it null, which defers.
        long? resolvedHost = hostResolver?.Invoke(command.HostId);
        // Roof windows take their own path; a resolved id that is not a RoofBase arrives as null
        // and CreateOnRoof defers it.
        if (command.IsRoofHosted)
        {
            return CreateOnRoof(
                doc,
                command,
                resolvedHost is { } roofId ? doc.GetElement(new ElementId(roofId)) as RoofBase : null,
                ownsLiveElement);
        }

        // A host id that is missing or names a non-wall element defers instead of failing, so a
        // later apply can bind it.
        if (resolvedHost is not long hostId || doc.GetElement(new ElementId(hostId)) is not Wall hostWall)
        {
            _log.Warning("forward apply: host '{Host}' for {Kind} {Name} not bound; deferring", command.HostId, command.Kind, command.SourceName);
            return CreateResult.Deferred;
        }

        Autodesk.Revit.DB.BuiltInCategory category = CategoryOf(command.IsWindow);
        // Consumes a matching preflight preparation if one exists, otherwise prepares afresh.
        PreparedOpeningCandidates prepared = CandidatesForCreate(doc, command);
        // Non-null only for a door in a curtain wall that either filled a cell or was deferred
        // there; null means continue as an ordinary wall-hosted opening.
        CreateResult? curtainWallOutcome = CreateInCurtainWall(doc, command, hostWall, prepared.Eligibility);
        if (curtainWallOutcome is { } filledCell)
        {
            return filledCell;
        }
        // When no family declared a wall host, selection fell back to all loaded families; that is
        // warned about, while a partial drop is only logged at debug level.
        OpeningSymbolSelection.HostCompatibleCandidates hostCompatible = prepared.HostCompatible;
        if (hostCompatible.FellBackToAll)
        {
            _log.Warning(
                "forward apply: no loaded {Kind} family declares a wall host; trying every loaded family for {Name} (declared hosts: {DroppedFamilies})",
                command.Kind, command.SourceName, hostCompatible.DroppedFamilies);
        }
        else if (hostCompatible.Dropped.Count > 0)
        {
            _log.Debug(
                "forward apply: {Kind} {Name} set aside {Dropped} of {Total} loaded candidate(s) whose family hosts elsewhere: {DroppedFamilies}",
                command.Kind, command.SourceName, hostCompatible.Dropped.Count, prepared.Infos.Count, hostCompatible.DroppedFamilies);
        }
        // Checked after the host-compatibility logging so a fallback or drop is reported before
        // the missing-family deferral.
        if (prepared.Ranked.Count == 0)
        {
            string kindWord = command.IsWindow ? "window" : "door";
            _log.Warning("forward apply: no {Kind} family loaded; deferring {Name} (load a {Kind} family and re-apply)", kindWord, command.SourceName, kindWord);
            return NoFamilyOfItsKind(command);
        }

        // A door is built only with a family that proves the operation the design named; otherwise it is held.
        OpeningSymbolSelection.DoorEligibility eligibility = prepared.Eligibility;
        // The hold carries the requirement that failed: kind, operation, leaf count and accepted
        // tokens, plus any named family that was refused.
        if (eligibility.Held is { } hold)
        {
            _log.Warning(
                "forward apply: no loaded {Kind} family proves Operation '{Operation}' with {Panels} leaf(s) (accepted tokens: {Tokens}; refused named family: {Named}); deferring {Name}",
                hold.Requirement.Kind,
                hold.Requirement.Operation,
                hold.Requirement.PanelCount,
                string.Join(" or ", hold.Requirement.AcceptedTokens),
                hold.RefusedNamed?.FamilyName ?? "none",
                command.SourceName);
            return HeldForItsOperation(command, hold);
        }
        IReadOnlyList<OpeningSymbolInfo> candidates = eligibility.Candidates;

        // Snap the origin onto the host wall's centerline so the cut aligns with the wall (the level is passed
        // separately, below, to anchor the placement's vertical offset).
        Level? placementLevel = ResolvePlacementLevel(doc, hostWall, command);
        // The world point is built from the command and the resolved level's elevation, or zero
        // elevation when no level resolves. It is then snapped onto the wall centerline while
        // keeping its height.
        PointXYZ wallPoint = WallHostedPlacement.OpeningWorldPoint(
            command, placementLevel is { } level ? RevitLevelElevation.ProjectFeet(level) : 0.0);
        var point = new XYZ(wallPoint.X, wallPoint.Y, wallPoint.Z);
        // A wall without a curve location, or a point the curve cannot project, leaves the point
        // unchanged.
        var projected = ProjectOntoHostWall(hostWall, point);
        if (!projected.IsAlmostEqualTo(point))
        {
            _log.Debug(
                "forward apply: snapped {Kind} {Name} onto host wall segment (Δ={Delta:F3} ft)",
                command.Kind, command.SourceName, point.DistanceTo(projected));
        }
        point = projected;

        // Bind the parameter facts we depend on BEFORE opening a transaction — binding a shared parameter to a
        // category is itself a document modification.
        EnsureSharedParametersBound(doc);
        // Decides whether the leading candidate is used as is, substituted, or minted as a new
        // sized type.
        SymbolChoice choice = PlanSymbol(doc, command, prepared.SymbolsByIdentity, candidates);
        SymbolPlan mintPlan = choice.Plan;

        // The planned type leads; every other ranked candidate follows once.
        List<OpeningSymbolInfo> attempts = new List<OpeningSymbolInfo>(candidates.Count) { mintPlan.Base };
        // OpeningSymbolInfo is a record, so the filter compares by value. With candidates [A:1,
        // A:2, B:1] and plan base A:2, the attempts become [A:2, A:1, B:1].
        attempts.AddRange(candidates.Where(candidate => candidate != mintPlan.Base));
        // Family count is reported in the logs only; the loop itself is bounded by
        // MaxPlacementAttempts and by per-family skipping.
        int attemptFamilies = attempts.Select(candidate => candidate.FamilyName).Distinct().Count();
        if (attempts.Count > 1)
        {
            _log.Debug(
                "forward apply: {Kind} {Name} has {Total} ranked candidate(s) across {Families} family(ies); trying up to {Budget}, one family per refusal (a failure of all of them means the opening, not the symbol, is the problem)",
                command.Kind,
                command.SourceName,
                attempts.Count,
                attemptFamilies,
                MaxPlacementAttempts);
        }
        List<OpeningApplyAttempt> transcript = new();

        // Collects, without duplicates and in order, the ids of joins the failure handler found
        // not owned, over every rolled-back attempt. They are reported once if all attempts fail.
        var unownedJoin = new SortedSet<long>();
        // Without an ownership test, no live element counts as owned, so only the instance being
        // created is treated as this command's own for joins.
        Func<long, bool> owns = ownsLiveElement ?? (static _ => false);
        IReadOnlyList<OpeningSymbolInfo> remaining = attempts;
        int attempt = 0;
        // Stops when the candidate list runs out or the attempt budget is spent, whichever comes
        // first.
        while (remaining.Count > 0 && attempt < MaxPlacementAttempts)
        {
            attempt++;
            OpeningSymbolInfo candidate = remaining[0];
            // The dictionary was built from the same symbols the candidates came from, so every
            // ranked candidate has a FamilySymbol entry.
            var symbol = choice.Symbols[(candidate.FamilyName, candidate.Name)];
            // Only the first attempt may mint; later candidates are placed as their existing
            // types. The first attempt is always the plan's base, as built above.
            SymbolPlan? candidateMint = attempt == 1 ? mintPlan : null;

            _log.Debug(
                "forward apply: placing {Kind} {Name} attempt candidate '{Family}:{Type}' (attempt {Attempt}/{Budget}) host={Host}(id={HostId}) at ({X:F2},{Y:F2},{Z:F2})ft level={Level}(elev={LevelElev:F2}ft)",
                command.Kind, command.SourceName, candidate.FamilyName, candidate.Name, attempt, MaxPlacementAttempts,
                command.HostId, hostId, point.X, point.Y, point.Z,
                placementLevel?.Name ?? "(null)", placementLevel is not null ? RevitLevelElevation.ProjectFeet(placementLevel) : -1.0);

            // Each attempt runs its own transaction; a failure rolls back only that attempt's
            // changes.
            PlacementOutcome outcome = TryPlace(
                doc,
                command,
                symbol,
                candidate,
                hostWall,
                placementLevel,
                point,
                category,
                candidateMint,
                owns,
                choice.AuthoredTypeLoaded);
            // Committed maps to success, a rollback or a refusal to failed, and an exception to
            // threw. The failures gathered during this attempt are drained into the row and the
            // buffers are reset.
            transcript.Add(new OpeningApplyAttempt(
                attempt,
                candidate.FamilyName,
                candidate.Name,
                outcome is PlacementOutcome.Committed ? OpeningApplyAttemptResult.CreateSucceeded
                    : outcome is PlacementOutcome.RolledBack or PlacementOutcome.Refused ? OpeningApplyAttemptResult.Failed
                    : OpeningApplyAttemptResult.Threw,
                DrainAttemptFailures(),
                (outcome as PlacementOutcome.Threw)?.Error.Message));

            // On success the substitution findings, the pick and the full transcript are recorded
            // before returning, and any earlier join finding for this source is cleared.
            if (outcome is PlacementOutcome.Committed committed)
            {
                ReportSubstitutionFinding(command, candidate, committed.PlacedInfo, choice.AuthoredTypeLoaded);
                RecordPick(command, committed.PlacedInfo, committed.InstanceId);
                RecordOutcome(command, OpeningApplyState.Succeeded, transcript);
                _inapplicableIntents?.ReportClean(command.SourceName, "join");
                return CreateResult.Ok(committed.InstanceId);
            }

            // Only rollbacks carry unowned join ids; a throw contributes just its message to the
            // transcript.
            if (outcome is PlacementOutcome.RolledBack rolledBack)
            {
                unownedJoin.UnionWith(rolledBack.UnownedJoinElementIds);
                _log.Warning(
                    "forward apply: {Kind} {Name} candidate '{Family}:{Type}' (attempt {Attempt}/{Budget}) rolled back; skipping the family's other types and trying the next family",
                    command.Kind, command.SourceName, candidate.FamilyName, candidate.Name, attempt, MaxPlacementAttempts);
            }
            else if (outcome is PlacementOutcome.Threw threw)
            {
                _log.Warning(
                    threw.Error,
                    "forward apply: {Kind} {Name} candidate '{Family}:{Type}' (attempt {Attempt}/{Budget}) threw; skipping the family's other types and trying the next family",
                    command.Kind, command.SourceName, candidate.FamilyName, candidate.Name, attempt, MaxPlacementAttempts);
            }

            // One attempt per family: a refusal skips the family's other types.
            remaining = OpeningSymbolSelection.CandidatesAfterRefusal(remaining, candidate.FamilyName);
        }

        // Reached when candidates or the budget ran out; the transcript holds one row per attempt
        // made.
        RecordOutcome(command, OpeningApplyState.Failed, transcript);
        // Reports the collected unowned joins as the reason the creation may have been blocked,
        // tagged with the opening's kind word.
        RevitCreatorSupport.SuppressApplyFailures.ReportUnownedJoin(
            _inapplicableIntents,
            unownedJoin.ToList(),
            command.SourceName,
            command.IsWindow ? "window" : "door",
            JoinBlockedOperation.Creating);
        _log.Error(
            "forward apply: {Kind} {Name} exhausted {Attempts} attempt(s), one per refused family, of {Total} ranked candidate(s) across {Families} family(ies) without a committed placement",
            command.Kind, command.SourceName, attempt, candidates.Count, attemptFamilies);
        // Failed, unlike the deferrals above, means families were tried and Revit refused each
        // one.
        return CreateResult.Failed;
    }

    /// <summary>
    /// Publishes the outcome row with every attempt so the apply's result for this opening can be
    /// inspected afterwards.
    /// </summary>
    private static void RecordOutcome(CreateOpeningCommand command, OpeningApplyState state, IReadOnlyList<OpeningApplyAttempt> attempts) =>
        RevitCreatorSupport.OpeningOutcomes.Record(new OpeningApplyOutcome(
            command.SourceName,
            command.Kind,
            command.HostId,
            state,
            attempts));

    /// <summary>
    /// Asks the miss decision what to return, supplying the missing-family deferral as its default.
    /// Any finding it yields is reported before the result is returned.
    /// </summary>
    private CreateResult NoFamilyOfItsKind(CreateOpeningCommand command)
    {
        (CreateResult result, InapplicableIntent? finding) = LibraryFamilyMiss.Decide(
            command, false, (CreateResult.DeferredMissingFamily, (InapplicableIntent?)null));
        if (finding is not null)
        {
            _inapplicableIntents?.Report(finding);
        }
        return result;
    }

    /// <summary>
    /// Reports the held-door finding, if the miss logic yields one, and returns a deferral carrying
    /// the hold so the caller can show which operation was unmet.
    /// </summary>
    private CreateResult HeldForItsOperation(CreateOpeningCommand command, OpeningSymbolSelection.DoorHold hold)
    {
        InapplicableIntent? finding = LibraryFamilyMiss.HeldForItsOperation(command);
        if (finding is not null)
        {
            _inapplicableIntents?.Report(finding);
        }
        return CreateResult.DeferredNoMatchingDoorOperation(hold);
    }

    /// <summary>
    /// Consumes the preflight preparation: it is cleared whether or not it matches, so it is used
    /// at most once.
    /// </summary>
    private PreparedOpeningCandidates CandidatesForCreate(Autodesk.Revit.DB.Document doc, CreateOpeningCommand command)
    {
        PreparedOpeningCandidates? prepared = _preparedRecreate;
        _preparedRecreate = null;
        // Matches by reference on both the document and the command object, so an equal but
        // different command prepares again.
        if (prepared is null || !ReferenceEquals(prepared.Document, doc) || !ReferenceEquals(prepared.Command, command))
        {
            return PrepareCandidates(doc, command, CollectSymbols(doc, CategoryOf(command.IsWindow)));
        }
        return prepared;
    }

    /// <summary>
    /// Turns loaded symbols into candidates by de-duplicating, keeping those whose family can take
    /// the command's host kind, ranking them, then deciding door eligibility from the ranking.
    /// </summary>
    private static PreparedOpeningCandidates PrepareCandidates(
        Autodesk.Revit.DB.Document doc, CreateOpeningCommand command, IEnumerable<FamilySymbol> loaded)
    {
        var symbolsByIdentity = new Dictionary<(string, string), FamilySymbol>();
        var infos = new List<OpeningSymbolInfo>();
        foreach (FamilySymbol symbol in loaded)
        {
            OpeningSymbolInfo info = RevitFamilyParams.ToSymbolInfo(symbol);
            // The first symbol wins for a family and type pair; a later symbol with the same names
            // is neither stored nor added to the infos.
            if (symbolsByIdentity.TryAdd((info.FamilyName, info.Name), symbol))
            {
                infos.Add(info);
            }
        }

        // HostCompatible also records what was dropped and whether selection fell back to every
        // family, which CreateOpening logs.
        OpeningSymbolSelection.HostCompatibleCandidates hostCompatible = OpeningSymbolSelection.KeepHostCompatible(infos, command.HostKind);
        IReadOnlyList<OpeningSymbolInfo> ranked = OpeningSymbolSelection.Rank(command, hostCompatible.Kept);
        return new PreparedOpeningCandidates(
            doc, command, symbolsByIdentity, infos, hostCompatible, ranked, OpeningSymbolSelection.Eligible(command, ranked));
    }

    /// <summary>
    /// Resets both failure buffers. TryPlace and TryFillCell call it before each attempt, and
    /// DrainAttemptFailures calls it after copying.
    /// </summary>
    private static void BeginAttempt()
    {
        PendingFailures.Clear();
        PendingFailureKeys.Clear();
    }

    /// <summary>Revit failures of the placement in flight; drained once per attempt into its transcript row.</summary>
    private static readonly List<ApplyFailureMessage> PendingFailures = new();

    /// <summary>Identities of the failures in flight, so a retried message is counted once.</summary>
    private static readonly HashSet<string> PendingFailureKeys = new(StringComparer.Ordinal);

    /// <remarks>
    /// The transcript keeps at most <see cref="MaxFailuresPerAttempt"/> distinct messages per attempt; later
    /// distinct messages are logged as an incomplete row instead of joining the list.
    /// </remarks>
    private static void NoteFailure(ApplyFailureMessage message, Serilog.ILogger log, string label)
    {
        // First occurrence wins: a message raised again in the same attempt is not counted twice.
        if (!PendingFailureKeys.Add(message.Key))
        {
            return;
        }

        // The key was already added above, so a dropped message repeated later returns silently.
        // With 25 stored, a 26th distinct message warns once and is not kept; its repeats are then
        // skipped at the key check.
        if (PendingFailures.Count >= MaxFailuresPerAttempt)
        {
            log.Warning(
                "forward apply: {Label} raised more than {Limit} distinct failures in one attempt; the outcome row for it is INCOMPLETE",
                label, MaxFailuresPerAttempt);
            return;
        }

        PendingFailures.Add(message);
    }

    /// <summary>
    /// Copies before clearing, so the returned list stays intact after the buffers are reset for
    /// the next attempt.
    /// </summary>
    private static IReadOnlyList<ApplyFailureMessage> DrainAttemptFailures()
    {
        var drained = new List<ApplyFailureMessage>(PendingFailures);
        BeginAttempt();
        return drained;
    }

    // === Update / Delete ===========================================================================

    public LiveReadResult ReadLive(
        Autodesk.Revit.DB.Document doc, Element element,
        CreateOpeningCommand target, UpdateContext context, Func<string, long?> hostResolver)
    {
        // The last written command, when there is one, decides the kind checked below, so the
        // element is judged against what was actually written.
        CreateOpeningCommand? lastWritten = context.LastWritten as CreateOpeningCommand;
        // An element that is no longer a family instance, or not in the expected window or door
        // category, is treated as deleted.
        if (element is not FamilyInstance instance || !IsOpeningOfKind(instance, lastWritten?.IsWindow ?? target.IsWindow))
        {
            return LiveReadResult.Unread(UpdateOutcome.Deleted);
        }

        // Any of the design, the last write or the live host being a roof sends the read down the
        // roof path, which refuses the mismatched cases itself.
        if (target.IsRoofHosted || lastWritten?.IsRoofHosted == true || instance.Host is RoofBase)
        {
            return ReadRoofHostedOpening(doc, instance, target, context, hostResolver);
        }

        // The design's host must resolve to a wall; otherwise the update is deferred without
        // reading the element.
        if (HostWallOf(doc, target, hostResolver) is not Wall hostWall)
        {
            _log.Warning(
                "forward apply: host '{Host}' for {Kind} {Name} not bound; deferring its update",
                target.HostId, target.Kind, target.SourceName);
            return LiveReadResult.Unread(UpdateOutcome.Deferred);
        }

        // Reads the facts, snaps points to the curtain cell when the door fills one, then adds the
        // placed-type evidence, in that order.
        return LiveReadResult.Read(WithTypeEvidence(
            instance, InCurtainCell(doc, instance, ReadOpening(doc, instance, target, lastWritten, hostWall, hostResolver))));
    }

    /// <summary>
    /// Reads an opening's live facts. Its placement is read twice — what the opening shows and what the design now
    /// asks — and both are projected onto the opening's live host wall by the same rule.
    /// </summary>
    private static OpeningLive ReadOpening(
        Autodesk.Revit.DB.Document doc, FamilyInstance opening, CreateOpeningCommand target,
        CreateOpeningCommand? written, Wall designHost, Func<string, long?>? hostResolver)
    {
        // The window flag comes from the live category, not from the design, so a stamp read below
        // matches what the element is.
        bool isWindow = IsOpeningOfKind(opening, true);
        var liveHost = opening.Host as Wall;
        // The opening's own level elevation is used for both design points, so they are comparable
        // with the live point measured from that level.
        var hostElevation = LevelElevationFeetOf(doc, opening);
        string? mark = OpeningMark.Read(opening);

        // The design point and the last written point are projected onto the live host, not the
        // design host, so a move is judged along the wall the opening actually sits in. A missing
        // fire rating becomes NaN.
        return new OpeningLive(
            opening.Pinned,
            isWindow,
            new HostedPlacement(opening.Host?.Id.Value, PointOf(opening)),
            RevitCreatorSupport.LevelIdOrNull(opening.LevelId),
            RevitCreatorSupport.LevelCandidatesOf(doc),
            new HostedPlacement(designHost.Id.Value, ToPoint(PointOn(liveHost, target, hostElevation))),
            written is null ? null : new HostedPlacement(
                HostWallOf(doc, written, hostResolver)?.Id.Value,
                ToPoint(PointOn(liveHost, written, hostElevation))),
            isWindow ? SillMetersOf(opening) : null,
            hostElevation,
            OpeningFlipRead.Measured(opening.CanFlipHand, opening.HandFlipped),
            isWindow ? null : OpeningFlipRead.Measured(opening.CanFlipFacing, opening.FacingFlipped),
            mark,
            mark is not null && OpeningMark.ReadIfcTag(opening) == mark,
            RevitFamilyParams.ToInstanceSymbolInfo(opening),
            RevitFamilyParams.IsOpeningSizeWritable(opening),
            RevitFireRating.ReadOf(opening) ?? double.NaN,
            isWindow ? WindowStampsOf(opening) : DoorStampsOf(opening),
            false,
            false);
    }

    /// <summary>null unless the door carries its operation, leaf count and exit type parameters.</summary>
    private static OpeningStampedFacts? DoorStampsOf(FamilyInstance door)
    {
        // All three door stamps must exist with the right storage types, and the leaf count must
        // hold a value; the text stamps may be empty.
        Autodesk.Revit.DB.Parameter? kind = door.LookupParameter("FennoRa_DoorOperation");
        Autodesk.Revit.DB.Parameter? panels = door.LookupParameter("FennoRa_DoorPanelCount");
        Autodesk.Revit.DB.Parameter? exitType = door.LookupParameter("FennoRa_EvacuationExitType");
        // A single missing or mistyped parameter makes the whole stamp set null rather than
        // partial.
        if (kind is null || kind.StorageType != StorageType.String
            || panels is null || panels.StorageType != StorageType.Integer || !panels.HasValue
            || exitType is null || exitType.StorageType != StorageType.String)
        {
            return null;
        }
        return OpeningStampedFacts.Door(kind.AsString(), panels.AsInteger(), exitType.AsString());
    }

    /// <summary>null when the window does not carry every carrier parameter.</summary>
    private static OpeningStampedFacts? WindowStampsOf(FamilyInstance window)
    {
        // Reads one operation stamp per window panel, for three panels; any one missing or not
        // text makes the result null.
        var panels = new List<string>();
        for (int index = 0; index < 3; index++)
        {
            Autodesk.Revit.DB.Parameter? panel = window.LookupParameter(OpeningStampRead.WindowPanelOperationParameter(index));
            if (panel is null || panel.StorageType != StorageType.String)
            {
                return null;
            }
            panels.Add(panel.AsString());
        }

        // The partitioning and fall-protection stamps must both be text parameters for the
        // window's stamps to be read.
        Autodesk.Revit.DB.Parameter? partitioning = window.LookupParameter("FennoRa_WindowPartitioning");
        Autodesk.Revit.DB.Parameter? fallProtection = window.LookupParameter("FennoRa_WindowFallProtection");
        return partitioning is null || partitioning.StorageType != StorageType.String
                || fallProtection is null || fallProtection.StorageType != StorageType.String
            ? null
            : OpeningStampedFacts.Window(panels, partitioning.AsString(), fallProtection.AsString());
    }

    /// <summary>
    /// Uses the same point rule as creation: the command's world point at the given level
    /// elevation, projected onto the host when there is one.
    /// </summary>
    private static XYZ PointOn(Wall? host, CreateOpeningCommand command, double levelElevationFeet)
    {
        PointXYZ point = WallHostedPlacement.OpeningWorldPoint(command, levelElevationFeet);
        var world = new XYZ(point.X, point.Y, point.Z);
        return host is not null ? ProjectOntoHostWall(host, world) : world;
    }

    /// <remarks>Zero where it is missing or not a level.</remarks>
    private static double LevelElevationFeetOf(Autodesk.Revit.DB.Document doc, FamilyInstance opening)
    {
        // Falls back to zero when the opening's level id does not resolve to a Level.
        return doc.GetElement(opening.LevelId) is Level level
            ? RevitLevelElevation.ProjectFeet(level)
            : 0.0;
    }

    /// <summary>
    /// Null when there is no resolver, when the resolver returns null, or when the element is not a
    /// wall.
    /// </summary>
    private static Wall? HostWallOf(Autodesk.Revit.DB.Document doc, CreateOpeningCommand command, Func<string, long?>? hostResolver)
    {
        return hostResolver?.Invoke(command.HostId) is { } hostId
            ? doc.GetElement(new ElementId(hostId)) as Wall
            : null;
    }

    /// <summary>
    /// Compares the opening's category as given by the curtain-cell helper with the window or door
    /// built-in category.
    /// </summary>
    private static bool IsOpeningOfKind(FamilyInstance opening, bool isWindow) =>
        RevitCurtainGridCells.CategoryOf(opening) == CategoryOf(isWindow);

    private static BuiltInCategory CategoryOf(bool isWindow) =>
        isWindow ? BuiltInCategory.OST_Windows : BuiltInCategory.OST_Doors;

    /// <summary>
    /// Null for an opening whose location is not a point.
    /// </summary>
    private static PointXYZ? PointOf(FamilyInstance opening)
    {
        return opening.Location is LocationPoint point ? ToPoint(point.Point) : null;
    }

    private static PointXYZ ToPoint(XYZ point) => new(point.X, point.Y, point.Z);

    /// <summary>A window's sill height is a built-in length, not a shared parameter.</summary>
    private static double? SillMetersOf(FamilyInstance window)
    {
        // Null when the parameter is missing or not a double; otherwise converted from Revit
        // internal feet to meters.
        var parameter = window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
        return parameter is null || parameter.StorageType != StorageType.Double
            ? null
            : RevitLengthUnits.ToMeters(parameter.AsDouble());
    }

    // === Non-recreate field writes, in place ========================================================

    /// <summary>
    /// Writes the changed fields onto the already-placed opening without recreating it: a re-type, its level,
    /// sill height and position, then its mark, rating, flips and stamps. Returns whether the write landed.
    /// </summary>
    public bool WriteInPlace(
        Autodesk.Revit.DB.Document doc,
        FamilyInstance opening,
        CreateOpeningCommand target,
        IReadOnlyList<ElementField> fields,
        bool carryKind = false,
        CreateOpeningCommand? lastWritten = null,
        Action<(string Required, string Gap)>? standInRefused = null)
    {
        // Parameter bindings change the document, so they happen before any write transaction
        // opens.
        EnsureSharedParametersBound(doc);

        // Curtain-cell doors are retyped from the cell's swappable door types and skip the size
        // carry below.
        bool cellPanel = RevitCurtainGridCells.FillsACell(opening);
        // A retype choice exists only when the symbol field changed. For ordinary openings it is
        // chosen from every symbol of the target's category. When nothing is eligible or the door
        // is held, it is null and Retype refuses.
        SymbolChoice? retype = fields.Contains(ElementField.Symbol)
            ? cellPanel
                ? CurtainRetypeChoice(doc, target, opening)
                : ChooseSymbol(PrepareCandidates(doc, target,
                    RevitCreatorSupport.FamilySymbolsOf(doc).Where(symbol => IsOfCategory(symbol, CategoryOf(target.IsWindow)))))
            : null;
        (double? Width, double? Height)? sizeBefore = RevitInstanceSizeDriver.BuiltinSize(opening);
        (long Family, TypeSizeDriverCarry Carry)? typeEdits = retype is null ? null : CaptureTypeDriverEdits(opening);
        // Recorded before the retype so a change of family can be detected afterwards.
        long retypeFamilyBefore = opening.Symbol.Family.Id.Value;
        FamilySymbol? retypeMinted = null;
        // A failed retype refuses the whole write before any other field is touched.
        if (fields.Contains(ElementField.Symbol))
        {
            FamilyInstance? retyped = Retype(doc, opening, target, retype, out retypeMinted);
            if (retyped is null)
            {
                return Logged(opening, target, fields, false);
            }
            opening = retyped;
        }

        // A re-type onto another family leaves the size read before it describing a different family.
        if (opening.Symbol.Family.Id.Value != retypeFamilyBefore)
        {
            // The pre-retype size belongs to another family's parameters, so size driving must not
            // treat it as the previous state.
            sizeBefore = null;
        }

        // The writes short-circuit. A refused level skips the sill, the move and the facts. The
        // level runs first because the sill and move read the opening's level afterwards.
        bool written =
            (!fields.Contains(ElementField.Level) || RevitInPlaceWrite.SetLevel(
                opening, BuiltInParameter.FAMILY_LEVEL_PARAM, ResolvePlacementLevel(doc, opening.Host as Wall, target, reportDrift: false), Noun, target.SourceName))

            // The sill height is measured from the opening's level.
            && (!fields.Contains(ElementField.SillHeight) || RevitInPlaceWrite.SetLength(
                opening, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, WallHostedPlacement.OpeningSillHeightMeters(target, LevelElevationFeetOf(doc, opening)), Noun, target.SourceName))

            && (!fields.Contains(ElementField.World) || MoveOntoTheDesign(doc, opening, target))

            && WriteFacts(doc, opening, target, fields, retype, carryKind, sizeBefore, retypeMinted, typeEdits);

        if (written && retype is not null)
        {
            // Cell-filling doors are judged with the cell flag, and the check distinguishes
            // whether the authored type was loaded.
            string? refusal = OpeningTypeFit.LandedTypeRefusal(
                RevitFamilyParams.ToInstanceSymbolInfo(opening), target, lastWritten, cellPanel,
                "re-type", retype.AuthoredTypeLoaded);
            // A refusal returns false here. The pick record and the substitution findings below
            // are then skipped.
            if (refusal is not null)
            {
                standInRefused?.Invoke((refusal, OpeningTypeFit.LandedTypeGap(target, retype.AuthoredTypeLoaded)));
                return Logged(opening, target, fields, false);
            }
            RecordPick(target, RevitFamilyParams.ToInstanceSymbolInfo(opening), opening.Id.Value);
            OpeningSubstitutionFindings.Report(
                _inapplicableIntents, target, retype.Plan.Base,
                RevitFamilyParams.ToInstanceSymbolInfo(opening), retype.AuthoredTypeLoaded, cellPanel);
        }
        else if (written && !target.IsWindow && fields.Contains(ElementField.DoorCapabilities))
        {
            // With no retype, door capability findings compare the instance with itself, since the
            // type did not change.
            OpeningSymbolInfo instance = RevitFamilyParams.ToInstanceSymbolInfo(opening);
            OpeningSubstitutionFindings.ReportDoorCapabilities(_inapplicableIntents, target, instance, instance);
        }

        return Logged(opening, target, fields, written);
    }

    /// <summary>Logs the outcome of an in-place write and returns it.</summary>
    private bool Logged(FamilyInstance opening, CreateOpeningCommand target, IReadOnlyList<ElementField> fields, bool written)
    {
        // Logs which fields were written, using the plan's field names, with a single written or
        // refused outcome.
        _log.Debug(
            "forward apply: {Kind} ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            target.Kind,
            opening.Id.Value,
            target.SourceName,
            string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            written ? "written" : "refused");
        return written;
    }

    /// <summary>
    /// Moves the opening to the design point on its live host at its current level elevation.
    /// Failures in the move's transaction go through the same diagnostics as creation.
    /// </summary>
    private bool MoveOntoTheDesign(Autodesk.Revit.DB.Document doc, FamilyInstance opening, CreateOpeningCommand target)
    {
        // The window flag is passed so the move helper can treat windows and doors differently.
        bool moved = RevitInPlaceWrite.MoveOnto(
            doc,
            opening,
            PointOn(opening.Host as Wall, target, LevelElevationFeetOf(doc, opening)),
            target.IsWindow,
            tx => SuppressWithDiagnostics(tx, target),
            Noun,
            target.SourceName);
        // The move helper rolls back its own transaction when the target is missed; this only
        // logs.
        if (!moved)
        {
            _log.Warning("forward apply: {Kind} {Name} did not reach its point on the host; the move is rolled back", target.Kind, target.SourceName);
        }
        return moved;
    }

    /// <summary>
    /// Writes mark, rating, size carry, flips and stamps in one transaction. A failed kind guard,
    /// size carry, mark or rating rolls all of them back together.
    /// </summary>
    private bool WriteFacts(
        Autodesk.Revit.DB.Document doc,
        FamilyInstance opening,
        CreateOpeningCommand target,
        IReadOnlyList<ElementField> fields,
        SymbolChoice? retype,
        bool carryKind,
        (double? Width, double? Height)? sizeBefore,
        FamilySymbol? mintedHere,
        (long Family, TypeSizeDriverCarry Carry)? typeEdits)
    {
        // Captured before the transaction so a flip-induced shift in position can be logged
        // afterwards.
        XYZ? before = (opening.Location as LocationPoint)?.Point;
        using Transaction tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Update, Noun, target.SourceName));
        // Failure dialogs are suppressed for this transaction and every failure is logged and
        // noted for diagnostics.
        tx.Start();
        SuppressWithDiagnostics(tx, target);
        // Checked before any write: a door retype that would need an IFC kind write, with no carry
        // allowed, is refused outright.
        if (retype is not null && !RetypeKeepsExistingKind(opening, target, carryKind))
        {
            tx.RollBack();
            return false;
        }

        // Mark and rating are attempted now, but their failure only rolls back later, after the
        // flips and stamps have also run.
        bool markWritten = !fields.Contains(ElementField.Mark) || OpeningMark.Set(opening, target.Mark, _log, Label(target));
        bool ratingWritten = !fields.Contains(ElementField.FireRating) || WriteRating(opening, target);
        InapplicableIntent? sizeFinding = null;
        // Cell-filling doors take their size from the grid path, so only ordinary openings carry
        // type edits and drive size.
        if (retype is not null && !RevitCurtainGridCells.FillsACell(opening))
        {
            // The person's type-level size edits must carry onto the new type before instance
            // dimensions are written over them.
            if (!CarryTypeDriverEdits(opening, mintedHere, typeEdits))
            {
                tx.RollBack();
                return false;
            }
            // Writes instance dimensions first, then drives the remaining size parameters. The
            // finding is reported only after commit.
            WriteInstanceDimensions(opening, target);
            sizeFinding = DriveOwnSize(opening, target, mintedHere, sizeBefore, false, typeEdits?.Carry.Drivers);
            // Re-reads the type drivers after size driving; if the edited size did not survive,
            // the whole retype rolls back.
            if (typeEdits is { } edits && !edits.Carry.Matches(RevitInstanceSizeDriver.Readings(opening, edits.Carry.Drivers)))
            {
                tx.RollBack();
                return RevitInPlaceWrite.Refused("the resized type did not retain the person's edited opening size");
            }
            // With retireFaithful set, a retype that is no longer a substitution removes the
            // substitution stamp the opening carried.
            StampSubstitution(opening, target, retype.Plan.Base, RevitFamilyParams.ToInstanceSymbolInfo(opening), retype.AuthoredTypeLoaded, retireFaithful: true);
        }

        // Flips run only for the flip fields that changed, and facing is applied only to doors.
        ApplyFlips(opening, target, fields.Contains(ElementField.HandFlipped), fields.Contains(ElementField.FacingFlipped));
        // The IFC kind is written only on a retype that carries the kind; otherwise the existing
        // kind is left as it is.
        StampOpeningFacts(opening, target, RevitFamilyParams.ToSymbolInfo(opening.Symbol), retype is not null && carryKind);
        if (retype is not null)
        {
            // Records the new type as the placed type, so later reads can tell the type came from
            // this write.
            RevitPlacedTypeStamp.Mark(opening, opening.Symbol, string.Empty);
        }
        // Both results are checked after every other write, so a failed mark or rating discards
        // the flips and stamps too.
        if (!markWritten || !ratingWritten)
        {
            tx.RollBack();
            return false;
        }

        // Any status other than Committed counts as not written.
        bool committed = tx.Commit() == TransactionStatus.Committed;
        // Size-driver and geometry findings are reported only after commit, when the measured
        // instance reflects the retype.
        if (committed && retype is not null && !RevitCurtainGridCells.FillsACell(opening))
        {
            ReportSizeDriverFinding(target.SourceName, sizeFinding);
            ReportInstanceGeometrySize(opening, target);
        }
        // The flip readback uses an exact comparison, so any change at all in the point after a
        // flip is logged at verbose level.
        if (committed && before is not null && opening.Location is LocationPoint after
            && (fields.Contains(ElementField.HandFlipped) || fields.Contains(ElementField.FacingFlipped))
            && (before.X != after.Point.X || before.Y != after.Point.Y || before.Z != after.Point.Z))
        {
            XYZ moved = after.Point;
            _log.Verbose(
                "forward apply: opening {Name} flip placement readback in feet: before=({BeforeX:R},{BeforeY:R},{BeforeZ:R}) after=({AfterX:R},{AfterY:R},{AfterZ:R}) delta=({DeltaX:R},{DeltaY:R},{DeltaZ:R})",
                target.SourceName, before.X, before.Y, before.Z, moved.X, moved.Y, moved.Z,
                moved.X - before.X, moved.Y - before.Y, moved.Z - before.Z);
        }
        return committed;
    }

    /// <summary>
    /// Applies the target's fire rating; findings go to the same sink.
    /// </summary>
    private bool WriteRating(Element opening, CreateOpeningCommand target) =>
        RevitFireRating.Apply(opening, target, _inapplicableIntents);

    /// <summary>
    /// Forms the label "Kind SourceName" that prefixes log lines and failure diagnostics.
    /// </summary>
    private static string Label(CreateOpeningCommand command) => command.Kind + " " + command.SourceName;

    /// <summary>
    /// Returns the retyped instance, or null if the choice is null or the retype failed. mintedHere
    /// is set only when a new type was minted and the retype landed.
    /// </summary>
    private FamilyInstance? Retype(
        Autodesk.Revit.DB.Document doc, FamilyInstance opening, CreateOpeningCommand target, SymbolChoice? choice, out FamilySymbol? mintedHere)
    {
        FamilySymbol? minted = null;
        // The symbol factory runs inside the retype helper, so any mint happens where that helper
        // calls it.
        FamilyInstance? retyped = choice is null ? null : RevitInPlaceWrite.Retyped(
            doc,
            opening,
            () =>
            {
                FamilySymbol symbol = PlacementSymbolOf(doc, target, choice);
                // A returned symbol other than the plan's base means a mint created a new type,
                // which size driving then treats as writable.
                if (symbol.Id != choice.Base.Id)
                {
                    minted = symbol;
                }
                return symbol;
            },
            Noun,
            target.SourceName,
            null,
            RevitCurtainGridCells.FillsACell(opening),
            _log);
        // A mint followed by a failed retype is not reported as minted here.
        mintedHere = retyped is null ? null : minted;
        return retyped;
    }

    /// <summary>
    /// Use and substitute plans return the base type; a mint plan sizes a new type to the target's
    /// width and height.
    /// </summary>
    private FamilySymbol PlacementSymbolOf(Autodesk.Revit.DB.Document doc, CreateOpeningCommand target, SymbolChoice choice)
    {
        // The mint may still return the base symbol; Retype compares the ids to tell whether a new
        // type exists.
        if (choice.Plan.Action != SymbolAction.Mint)
        {
            return choice.Base;
        }
        return RevitCreatorSupport.ExecuteMint(
            doc,
            new RevitCreatorSupport.PendingSymbolMint(choice.Base, choice.Plan, target.WidthMeters, target.HeightMeters, null, null),
            _log,
            Label(target));
    }

    // === Curtain walls ==============================================================================

    private RevitCurtainGridCells.CurtainCells? CellsOf(Autodesk.Revit.DB.Document doc, Wall wall) =>
        _curtainCells.Get(wall.Id.Value, RevitCurtainGridCells.FreshnessOf(doc, wall), () => RevitCurtainGridCells.Read(doc, wall));

    /// <summary>
    /// Swap options for cells are read from the first panel instance's valid types. A wall without
    /// a grid or panels gives an empty set.
    /// </summary>
    private static IReadOnlySet<long> PanelTypesOf(Autodesk.Revit.DB.Document doc, Wall curtainWall)
    {
        // Only family-instance panels are considered; other grid elements are skipped.
        FamilyInstance? panel = curtainWall.CurtainGrid?.GetPanelIds()
            .Select(doc.GetElement)
            .OfType<FamilyInstance>()
            .FirstOrDefault();
        return panel is null ? new HashSet<long>() : PanelTypesOf(panel);
    }

    /// <summary>
    /// The valid type ids an element can be switched to, as raw long values.
    /// </summary>
    private static IReadOnlySet<long> PanelTypesOf(Element panel) =>
        panel.GetValidTypes().Select(id => id.Value).ToHashSet();

    /// <summary>
    /// Collects every loaded door symbol. Those a cell panel can switch to are tagged with the
    /// curtain-panel host kind, and eligibility is then judged for curtain placement.
    /// </summary>
    private static CurtainDoorCandidates CurtainDoorCandidatesOf(
        Autodesk.Revit.DB.Document doc, CreateOpeningCommand command, IReadOnlySet<long> panelTypes)
    {
        var symbols = new Dictionary<(string, string), FamilySymbol>();
        var infos = new List<OpeningSymbolInfo>();
        foreach (FamilySymbol symbol in CollectSymbols(doc, BuiltInCategory.OST_Doors))
        {
            OpeningSymbolInfo info = RevitFamilyParams.ToSymbolInfo(symbol);
            if (symbols.TryAdd((info.FamilyName, info.Name), symbol))
            {
                // Records are copied with a new host kind, so the shared infos are not changed.
                infos.Add(panelTypes.Contains(symbol.Id.Value) ? info with { HostKind = "curtain_panel" } : info);
            }
        }
        // The symbol map holds all door symbols, so later lookups by family and type find every
        // eligible candidate.
        return new CurtainDoorCandidates(symbols, OpeningSymbolSelection.EligibleInCurtainWall(command, infos));
    }

    /// <summary>
    /// Returns null for windows, non-curtain hosts and the wall-door route, so the caller continues
    /// with ordinary wall placement. Otherwise it returns the cell result or a deferral.
    /// </summary>
    private CreateResult? CreateInCurtainWall(
        Autodesk.Revit.DB.Document doc, CreateOpeningCommand command, Wall host, OpeningSymbolSelection.DoorEligibility asWallDoor)
    {
        // Only doors can replace a curtain panel; a window in a curtain wall goes through the
        // ordinary path.
        if (command.IsWindow || !RevitCurtainGridCells.IsCurtainWall(host))
        {
            return null;
        }

        CurtainDoorCandidates candidates = CurtainDoorCandidatesOf(doc, command, PanelTypesOf(doc, host));
        // The route weighs curtain eligibility against wall-door eligibility. Any route other than
        // panel door or wall door defers with the curtain hold.
        switch (OpeningSymbolSelection.RouteInCurtainWall(candidates.Eligibility, asWallDoor))
        {
            case CurtainWallDoorRoute.PanelDoor:
                return CreateCurtainPanelDoor(doc, command, host, candidates);
            case CurtainWallDoorRoute.WallDoor:
                _log.Debug(
                    "forward apply: no curtain wall door type can be {Kind} {Name}; embedding a door family in curtain wall {Host}",
                    command.Kind, command.SourceName, command.HostId);
                return null;
            default:
                _log.Warning(
                    "forward apply: no loaded door family can be {Kind} {Name} in curtain wall {Host}; deferring",
                    command.Kind, command.SourceName, command.HostId);
                return CreateResult.DeferredNoMatchingDoorOperation(candidates.Eligibility.Held);
        }
    }

    /// <summary>
    /// Finds the free cell first, then tries one curtain door type per family, up to the placement
    /// budget. No attempt transcript is recorded on this path.
    /// </summary>
    private CreateResult CreateCurtainPanelDoor(
        Autodesk.Revit.DB.Document doc, CreateOpeningCommand command, Wall curtainWall, CurtainDoorCandidates candidates)
    {
        // A missing or occupied cell has already been reported by FreeCellFor, so this only fails.
        FamilyInstance? panel = FreeCellFor(doc, command, curtainWall);
        if (panel is null)
        {
            return CreateResult.Failed;
        }

        EnsureSharedParametersBound(doc);
        IReadOnlyList<OpeningSymbolInfo> remaining = candidates.Eligibility.Candidates;
        // Same per-family narrowing as the wall loop: after a refusal, the candidate list is
        // reduced before the next attempt.
        for (int attempt = 1; remaining.Count > 0 && attempt <= MaxPlacementAttempts; attempt++)
        {
            OpeningSymbolInfo candidate = remaining[0];
            // Returns the door on a committed swap; null for every kind of refusal, so the loop
            // moves on.
            FamilyInstance? door = TryFillCell(doc, command, panel, candidates.Symbols[(candidate.FamilyName, candidate.Name)]);
            if (door is not null)
            {
                // Reports whether the placed cell door substitutes for the authored type, with the
                // cell flag set. Authored-type presence is checked against the curtain symbol map.
                OpeningSubstitutionFindings.Report(
                    _inapplicableIntents,
                    command,
                    candidate,
                    RevitFamilyParams.ToInstanceSymbolInfo(door),
                    OpeningSymbolSelection.AuthoredTypeLoaded(command, (family, type) => candidates.Symbols.ContainsKey((family, type))),
                    true);
                RecordPick(command, RevitFamilyParams.ToInstanceSymbolInfo(door), door.Id.Value);
                return CreateResult.Ok(door.Id.Value);
            }
            remaining = OpeningSymbolSelection.CandidatesAfterRefusal(remaining, candidate.FamilyName);
        }

        _log.Error("forward apply: {Kind} {Name}: Revit refused every curtain wall door family for its cell", command.Kind, command.SourceName);
        return CreateResult.Failed;
    }

    /// <summary>
    /// Returns the panel filling the cell that holds the door's origin, or null with a
    /// high-severity finding when no cell holds it or the cell already holds a door.
    /// </summary>
    private FamilyInstance? FreeCellFor(Autodesk.Revit.DB.Document doc, CreateOpeningCommand command, Wall curtainWall)
    {
        Level? level = ResolvePlacementLevel(doc, curtainWall, command);
        // Computes the origin the same way as wall placement, so a cell is matched by the same
        // point the wall path would use.
        PointXYZ origin = WallHostedPlacement.OpeningWorldPoint(command, level is null ? 0.0 : RevitLevelElevation.ProjectFeet(level));
        // Uses the cached cells; a null cache result counts as no cell.
        RevitCurtainGridCells.FilledCell? cell = CellsOf(doc, curtainWall)?.At(origin);
        // Example: an origin inside a cell already filled by a door gets the occupied-cell
        // refusal. One outside every cell gets the first refusal.
        string? refusal = cell is null
            ? "no cell of the curtain wall holds the door's origin"
            : IsOpeningOfKind(cell.Filler, false)
                ? $"its cell already holds door {cell.Filler.Id.Value} (another door, or this one with its binding lost)"
                : null;
        // A null refusal implies a cell was found, which is why the null-forgiving access below is
        // used.
        if (refusal is null)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, CurtainCellField);
            return cell!.Filler;
        }

        _log.Warning(
            "forward apply: {Kind} {Name} not placed in curtain wall {Host}: {Refusal}",
            command.Kind, command.SourceName, command.HostId, refusal);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            CurtainCellField,
            "a door filling one cell of curtain wall '" + command.HostId + "'",
            refusal,
            "A door in a curtain wall replaces the panel of the grid cell its origin stands in, and " + refusal
            + ". Move the door's origin into a free cell (the DSL reports a door that misses its cell), and Lanlafen AI places it.",
            "high"));
        return null;
    }

    /// <summary>
    /// Swaps one cell panel for a door type in its own transaction and returns the door only after
    /// commit. The mark must land for the swap to keep.
    /// </summary>
    private FamilyInstance? TryFillCell(
        Autodesk.Revit.DB.Document doc, CreateOpeningCommand command, FamilyInstance panel, FamilySymbol symbol)
    {
        // Resets the failure buffers so the post-commit log shows only this swap's failures.
        BeginAttempt();
        Action? confirmSwap;
        try
        {
            // Authorisation happens before the transaction. Only InvalidOperationException is
            // treated as a refusal; other exceptions propagate.
            confirmSwap = AuthorizeCellSwap?.Invoke(panel);
        }
        catch (InvalidOperationException ex)
        {
            _log.Warning(
                ex,
                "forward apply: {Kind} {Name}: its cell {Panel} cannot be observed for a swap to '{Family}:{Type}': {Reason}",
                command.Kind, command.SourceName, RevitCurtainGridCells.Describe(panel), symbol.FamilyName, symbol.Name, ex.Message);
            return null;
        }

        // The panel's record is read before the swap replaces it, so the door can carry it and
        // TryEmptyCurtainCell can restore it.
        var heldPanel = RevitCurtainCellPanelStamp.Of(panel);
        try
        {
            using Transaction tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName));
            tx.Start();
            // Failures during the swap are suppressed and noted, so a non-commit can list what
            // Revit reported.
            SuppressWithDiagnostics(tx, command);
            FamilyInstance? door = SwapCell(doc, command, panel, symbol);
            if (door is null)
            {
                tx.RollBack();
                return null;
            }

            // A door whose mark cannot be written is not kept; the swap rolls back.
            if (!OpeningMark.Set(door, command.Mark, _log, Label(command)))
            {
                _log.Warning(
                    "forward apply: {Kind} {Name}: the Mark did not land on {Door}; the swap is rolled back",
                    command.Kind, command.SourceName, RevitCurtainGridCells.Describe(door));
                tx.RollBack();
                return null;
            }

            // A fresh cell door applies both flips and all stamps, including the kind, as a new
            // wall placement does.
            ApplyFlips(door, command, true, true);
            StampOpeningFacts(door, command, RevitFamilyParams.ToSymbolInfo(symbol), true);
            // Moves the remembered panel record onto the door.
            RevitCurtainCellPanelStamp.Mark(door, heldPanel);
            RevitPlacedTypeStamp.Mark(door, door.Symbol, string.Empty);
            // The swap confirmation runs only on a Committed status, so a rollback leaves the
            // observer unconfirmed.
            TransactionStatus status = tx.Commit();
            if (status == TransactionStatus.Committed)
            {
                confirmSwap?.Invoke();
                return door;
            }

            _log.Warning(
                "forward apply: {Kind} {Name}: the swap to '{Family}:{Type}' did not commit (status={Status}); Revit said: [{Failures}]",
                command.Kind, command.SourceName, symbol.FamilyName, symbol.Name, status,
                string.Join(" | ", DrainAttemptFailures().Select(failure => failure.Severity + ": " + failure.Description)));
            return null;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            _log.Warning(
                ex,
                "forward apply: {Kind} {Name}: Revit refused '{Family}:{Type}' for its cell",
                command.Kind, command.SourceName, symbol.FamilyName, symbol.Name);
            return null;
        }
    }

    private FamilyInstance? SwapCell(
        Autodesk.Revit.DB.Document doc, CreateOpeningCommand command, FamilyInstance panel, FamilySymbol symbol)
    {
        // An inactive type is activated before the swap.
        if (!symbol.IsActive)
        {
            _log.Debug(
                "forward apply: {Kind} {Name}: activating '{Family}:{Type}' (type {TypeId}) through RevitNativePreservation.Activate",
                command.Kind, command.SourceName, symbol.FamilyName, symbol.Name, symbol.Id.Value);
            RevitNativePreservation.Activate(symbol);
        }

        string before = RevitCurtainGridCells.Describe(panel);
        // The false flag is the pin argument; TryEmptyCurtainCell fills it from the recorded pin
        // state instead.
        Element? swapped = RevitCurtainGridCells.SwapCellType(doc, panel, symbol.Id, false, _log);
        // A swap that produced anything other than a door instance is treated as a refusal; the
        // caller rolls back.
        if (swapped is FamilyInstance door && RevitCurtainGridCells.IsDoor(door))
        {
            return door;
        }

        _log.Warning(
            "forward apply: {Kind} {Name}: panel {Before} took '{Family}:{Type}' (type {TypeId}) but the cell now holds {After}, not a door; the swap is rolled back",
            command.Kind, command.SourceName, before, symbol.FamilyName, symbol.Name, symbol.Id.Value,
            swapped is null ? "nothing" : RevitCurtainGridCells.Describe(swapped));
        return null;
    }

    /// <summary>
    /// A door filling a curtain wall cell stands where its cell is, so its live placement and both design
    /// placements are read as the cell they fall in.
    /// </summary>
    private OpeningLive InCurtainCell(Autodesk.Revit.DB.Document doc, FamilyInstance opening, OpeningLive live)
    {
        // Windows, openings that fill no cell, and non-wall hosts are returned unchanged.
        if (live.IsWindow || !RevitCurtainGridCells.FillsACell(opening) || opening.Host is not Wall wall)
        {
            return live;
        }

        // Null cells leave the live point null and the design points unsnapped.
        RevitCurtainGridCells.CurtainCells? cells = CellsOf(doc, wall);

        // Replaces a design point with the point of the cell it falls in. A point outside every
        // cell, or a null point, stays as it is.
        PointXYZ? Snap(PointXYZ? point) =>
            cells is not null && point is { } at && cells.At(at) is { } cell ? cells.PointOf(cell) : point;

        // The live point becomes the door's own cell point, or null when the cached cells do not
        // list this door.
        RevitCurtainGridCells.FilledCell? own = cells?.Of(opening);
        // All three placements are expressed as cell points, so a move within the same cell reads
        // as no change.
        return live with
        {
            Placement = live.Placement with { PointFeet = own is null ? null : cells!.PointOf(own) },
            DesignPlacement = live.DesignPlacement with { PointFeet = Snap(live.DesignPlacement.PointFeet) },
            LastWrittenPlacement = live.LastWrittenPlacement is null
                ? null
                : live.LastWrittenPlacement with { PointFeet = Snap(live.LastWrittenPlacement.PointFeet) },
            FillsCurtainCell = true,
        };
    }

    /// <summary>
    /// Cell doors are never minted: the first eligible curtain door type is used as it is, with no
    /// parameter writes.
    /// </summary>
    private static SymbolChoice? CurtainRetypeChoice(Autodesk.Revit.DB.Document doc, CreateOpeningCommand target, FamilyInstance door)
    {
        CurtainDoorCandidates candidates = CurtainDoorCandidatesOf(doc, target, PanelTypesOf(door));
        // A hold or an empty list yields null, which makes the retype refuse.
        if (candidates.Eligibility.Held is not null || candidates.Eligibility.Candidates.Count == 0)
        {
            return null;
        }

        OpeningSymbolInfo first = candidates.Eligibility.Candidates[0];
        // Reuses the curtain symbol map for the authored-type check, so the check sees every
        // loaded door symbol.
        return new SymbolChoice(
            candidates.Symbols,
            candidates.Eligibility.Candidates,
            new SymbolPlan(SymbolAction.Use, first, first.Name, Array.Empty<SymbolParamWrite>(), null),
            OpeningSymbolSelection.AuthoredTypeLoaded(target, (family, type) => candidates.Symbols.ContainsKey((family, type))));
    }

    /// <summary>
    /// Gives a curtain door's cell its panel back: the panel type it recorded when it still fits, else the curtain
    /// type's default panel. False when the door fills no curtain cell or the panel does not come back clean.
    /// </summary>
    internal static bool TryEmptyCurtainCell(Autodesk.Revit.DB.Document doc, FamilyInstance door, Serilog.ILogger log)
    {
        // Requires a door filling a cell of a wall whose type is a curtain kind; anything else is
        // left alone and returns false.
        if (!RevitCurtainGridCells.FillsACell(door)
            || door.Host is not Wall wall
            || wall.WallType is not { Kind: WallKind.Curtain } curtainType)
        {
            return false;
        }

        // Null when the door never recorded the panel its cell held.
        var held = RevitCurtainCellPanelStamp.Read(door);
        // The recorded panel type is used only when the record exists, was not pinned, still
        // resolves, and is a valid type for this cell. Otherwise the curtain type's default panel
        // is used.
        ElementType? panelType =
            held is not null && !held.WasPinned
            && doc.GetElement(held.PanelTypeUniqueId) is ElementType recorded
            && door.GetValidTypes().Contains(recorded.Id)
                ? recorded
                : doc.GetElement(RevitCurtainGridCells.DefaultPanelTypeId(curtainType)) as ElementType;

        // Warns when there is no record, or when an unpinned record's type could not be reused. A
        // pinned record falling back is not warned about.
        if (held is null || (!held.WasPinned && panelType?.UniqueId != held.PanelTypeUniqueId))
        {
            log.Warning(
                "curtain door {Door}: {Reason}; its cell gets its curtain type's panel '{Panel}' back",
                door.Id.Value,
                held is null
                    ? "it carries no record of the panel its cell held"
                    : "the panel type " + held.PanelTypeUniqueId + " its cell held is gone or no longer fits",
                panelType?.Name ?? "(none)");
        }

        // With no record, the swap is told the panel was pinned. The door's identity and stamps
        // must then clear off the new panel for this to return true.
        return panelType is not null
            && RevitCurtainGridCells.SwapCellType(doc, door, panelType.Id, held?.WasPinned ?? true, log) is FamilyInstance panel
            && ForgetTheDoor(panel, held?.Mark ?? string.Empty, log);
    }

    /// <summary>
    /// Removes the door's traces from the panel that replaced it and restores the panel's mark. It
    /// returns true only when every item cleared or already held its value.
    /// </summary>
    private static bool ForgetTheDoor(FamilyInstance panel, string mark, Serilog.ILogger log)
    {
        // The panel record is erased unconditionally, before the checked clears.
        RevitCurtainCellPanelStamp.Erase(panel);
        var refused = new List<string>();
        // Each failed clear adds a readable name, and any name makes the caller's delete roll
        // back.
        refused.AddRange(RevitElementIdentityStamp.ClearIdentity(panel) ? Array.Empty<string>() : new[] { "its identity" });
        refused.AddRange(StampParameters.Where(name => !Holds(panel.LookupParameter(name), string.Empty)));
        refused.AddRange(Holds(panel.get_Parameter(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE), string.Empty) ? Array.Empty<string>() : new[] { "IFC Predefined Type" });
        refused.AddRange(Holds(panel.LookupParameter("IfcTag"), string.Empty) ? Array.Empty<string>() : new[] { "IfcTag" });
        // The mark is restored to the value the panel held, or emptied when there was no record.
        refused.AddRange(Holds(panel.get_Parameter(BuiltInParameter.ALL_MODEL_MARK), mark) ? Array.Empty<string>() : new[] { "Mark" });
        if (refused.Count != 0)
        {
            log.Warning(
                "curtain cell {Panel}: the door's {Refused} did not clear off the panel; the delete is rolled back",
                RevitCurtainGridCells.Describe(panel), string.Join(", ", refused));
        }
        return refused.Count == 0;

        // True when the text parameter is absent, not text, already holds the value, or takes it now.
        static bool Holds(Parameter? text, string to) =>
            text is null
            || text.StorageType != StorageType.String
            || (text.AsString() ?? string.Empty) == to
            || (!text.IsReadOnly && text.Set(to));
    }

    /// <summary>
    /// Releases the instance IFC predefined type for a door retype whose kind comes from the type.
    /// Preservation then lets that parameter change. Otherwise it returns null.
    /// </summary>
    internal static RevitNativePreservation.MetadataRelease? KindCarryRelease(
        Element element, IElementCommand command, IReadOnlyCollection<ElementField> fields)
    {
        // Requires a door command with a symbol change, a door instance, a text instance kind
        // parameter, and the gate helper's agreement given the type's kind and whether the
        // instance holds a value.
        if (command is CreateOpeningCommand door
            && !door.IsWindow
            && fields.Contains(ElementField.Symbol)
            && element is FamilyInstance instance
            && IsOpeningOfKind(instance, false)
            && instance.get_Parameter(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE) is { StorageType: StorageType.String } kind
            && DoorKinds.CarriesGateFromType(
                door.DoorKind,
                RevitFamilyParams.IfcPredefinedTypeText(instance.Symbol, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE_TYPE),
                kind.HasValue))
        {
            // No GUID-keyed parameters are released; only the built-in IFC predefined type id is.
            return new RevitNativePreservation.MetadataRelease(
                new HashSet<Guid>(),
                new HashSet<Guid>(),
                new HashSet<long> { (long)BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE });
        }
        return null;
    }

    /// <summary>
    /// Returns false, reporting a high-severity finding, when a door retype needs an instance IFC
    /// kind write and the kind may not be carried.
    /// </summary>
    private bool RetypeKeepsExistingKind(FamilyInstance opening, CreateOpeningCommand command, bool carryKind)
    {
        // Windows have no kind guard, and a carried kind is written by StampOpeningFacts instead.
        if (command.IsWindow || carryKind)
        {
            return true;
        }

        // A null token means no kind write is needed, so the earlier kind finding is cleared.
        string? token = KindTokenFor(opening, command, RevitFamilyParams.ToSymbolInfo(opening.Symbol));
        if (token is null)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, KindField);
            return true;
        }

        const string reason = "Retyping needs an instance IFC Predefined Type write, but its existing value is protected. Set the intended IFC Predefined Type in Revit before applying this family change.";
        _log.Warning("forward apply: door {Name} retype kept its existing IFC kind: {Reason}", command.SourceName, reason);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            KindField,
            token,
            RevitFamilyParams.IfcPredefinedTypeText(opening, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE) ?? "(unset)",
            reason,
            "high"));
        // False makes WriteFacts roll back the whole retype.
        return false;
    }

    // === Roofs ======================================================================================

    private LiveReadResult ReadRoofHostedOpening(
        Autodesk.Revit.DB.Document doc, FamilyInstance opening, CreateOpeningCommand target,
        UpdateContext context, Func<string, long?>? hostResolver)
    {
        // A design that left the roof, or a live host that is no longer a roof, cannot be written
        // in place, so the read is refused.
        if (!target.IsRoofHosted || opening.Host is not RoofBase roof)
        {
            return LiveReadResult.Refused(RoofHostedWindowPlacement.UpdateNotWritten(target));
        }

        // An unresolved roof defers the update.
        if (hostResolver?.Invoke(target.HostId) is not long hostId)
        {
            return LiveReadResult.Unread(UpdateOutcome.Deferred);
        }

        CreateOpeningCommand? lastWritten = context.LastWritten as CreateOpeningCommand;
        Level? level = RevitPointPlacement.LevelOf(opening);
        XYZ hand = opening.HandOrientation;
        string? mark = OpeningMark.Read(opening);
        // Builds the same live record shape as a wall opening. It has no sill or facing read,
        // elevation comes from the opening's level, and the stamps are read as a window's.
        OpeningLive live = WithTypeEvidence(opening, new OpeningLive(
            opening.Pinned,
            true,
            new HostedPlacement(roof.Id.Value, PointOf(opening)),
            level?.Id.Value,
            RevitCreatorSupport.LevelCandidatesOf(doc),
            RoofPlacementOf(target, hostId),
            lastWritten is null ? null : RoofPlacementOf(lastWritten, hostResolver?.Invoke(lastWritten.HostId)),
            null,
            level is null ? 0.0 : RevitLevelElevation.ProjectFeet(level),
            OpeningFlipRead.Measured(opening.CanFlipHand, opening.HandFlipped),
            null,
            mark,
            mark is not null && OpeningMark.ReadIfcTag(opening) == mark,
            RevitFamilyParams.ToInstanceSymbolInfo(opening),
            RevitFamilyParams.IsOpeningSizeWritable(opening),
            RevitFireRating.ReadOf(opening) ?? double.NaN,
            WindowStampsOf(opening),
            false,
            false)
        {
            // The plan rotation is derived from the live hand orientation and whether the hand is
            // flipped.
            RoofRotationRadians = RoofHostedWindowPlacement.PlanRotationOf(hand.X, hand.Y, opening.CanFlipHand && opening.HandFlipped),
        });

        // Roof windows are read only when nothing needs writing. Any other decision is refused,
        // because this class writes no roof window updates.
        if (ElementUpdatePlan.Decide(target, context, live) is not AlreadyCurrent)
        {
            return LiveReadResult.Refused(RoofHostedWindowPlacement.UpdateNotWritten(target));
        }
        return LiveReadResult.Read(live);
    }

    /// <summary>
    /// Compares only plan position: the point carries the command's origin in feet with zero
    /// height.
    /// </summary>
    private static HostedPlacement RoofPlacementOf(CreateOpeningCommand command, long? hostId) =>
        new(hostId, new PointXYZ(Feet(command.OriginXMeters), Feet(command.OriginYMeters), 0.0));

    /// <summary>
    /// Creates a roof window: defers without a roof, needs input when roof placement is switched
    /// off, then tries one candidate per family. The last seating refusal is kept as the hold if
    /// all fail.
    /// </summary>
    private CreateResult CreateOnRoof(
        Autodesk.Revit.DB.Document doc, CreateOpeningCommand command, RoofBase? roof, Func<long, bool>? ownsLiveElement)
    {
        if (roof is null)
        {
            _log.Warning("forward apply: roof '{Host}' for window {Name} not bound; deferring", command.HostId, command.SourceName);
            return CreateResult.Deferred;
        }

        // A global switch; when off, the finding says so and the result asks for user input
        // instead of trying.
        if (!RoofHostedWindowPlacement.Enabled)
        {
            _inapplicableIntents?.Report(RoofHostedWindowPlacement.SwitchedOff(command));
            return CreateResult.DeferredNeedsUserInput;
        }

        // Shares the preflight handoff; this path's preflight returns early for windows, so it
        // usually prepares afresh.
        PreparedOpeningCandidates prepared = CandidatesForCreate(doc, command);
        if (prepared.Ranked.Count == 0)
        {
            (CreateResult missing, InapplicableIntent? finding) = RoofHostedWindowPlacement.MissingFamily(command, prepared.HostCompatible.DroppedFamilies);
            if (finding is not null)
            {
                _inapplicableIntents?.Report(finding);
            }
            return missing;
        }

        // A command without a level elevation resolves no level here, because no wall is given, so
        // the roof's own level is used.
        Level? level = ResolvePlacementLevel(doc, null, command) ?? doc.GetElement(roof.LevelId) as Level;
        double levelFeet = level is null ? 0.0 : RevitLevelElevation.ProjectFeet(level);
        // The point sits at the level's elevation; the roof host and SeatOnRoof decide where it
        // ends up.
        var point = new XYZ(Feet(command.OriginXMeters), Feet(command.OriginYMeters), levelFeet);
        EnsureSharedParametersBound(doc);
        SymbolChoice choice = PlanSymbol(doc, command, prepared.SymbolsByIdentity, prepared.Eligibility.Candidates);
        // Same ordering as the wall path: the plan's base first, then every other eligible
        // candidate once.
        var attempts = new List<OpeningSymbolInfo> { choice.Plan.Base };
        attempts.AddRange(prepared.Eligibility.Candidates.Where(candidate => candidate != choice.Plan.Base));

        var transcript = new List<OpeningApplyAttempt>();
        InapplicableIntent? held = null;
        Func<long, bool> owns = ownsLiveElement ?? (static _ => false);
        IReadOnlyList<OpeningSymbolInfo> remaining = attempts;
        // The transcript count doubles as the attempt counter and the budget check.
        while (remaining.Count > 0 && transcript.Count < MaxPlacementAttempts)
        {
            OpeningSymbolInfo candidate = remaining[0];
            PlacementOutcome outcome = TryPlace(
                doc,
                command,
                choice.Symbols[(candidate.FamilyName, candidate.Name)],
                candidate,
                roof,
                level,
                point,
                BuiltInCategory.OST_Windows,
                transcript.Count == 0 ? choice.Plan : null,
                owns,
                choice.AuthoredTypeLoaded);
            // Unlike the wall path, a refusal counts as failed and anything else not committed
            // also counts as failed.
            transcript.Add(new OpeningApplyAttempt(
                transcript.Count + 1,
                candidate.FamilyName,
                candidate.Name,
                outcome is PlacementOutcome.Committed ? OpeningApplyAttemptResult.CreateSucceeded
                    : outcome is PlacementOutcome.Threw ? OpeningApplyAttemptResult.Threw
                    : OpeningApplyAttemptResult.Failed,
                DrainAttemptFailures(),
                (outcome as PlacementOutcome.Threw)?.Error.Message));

            if (outcome is PlacementOutcome.Committed committed)
            {
                ReportSubstitutionFinding(command, candidate, committed.PlacedInfo, choice.AuthoredTypeLoaded);
                RecordPick(command, committed.PlacedInfo, committed.InstanceId);
                RecordOutcome(command, OpeningApplyState.Succeeded, transcript);
                return CreateResult.Ok(committed.InstanceId);
            }

            // Keeps the most recent seating refusal; a later rollback or throw does not clear it.
            held = (outcome as PlacementOutcome.Refused)?.Finding ?? held;
            _log.Warning(
                "forward apply: window {Name} on roof '{Host}' with '{Family}:{Type}' did not land ({Outcome}); trying the next family",
                command.SourceName, command.HostId, candidate.FamilyName, candidate.Name, outcome.GetType().Name);
            remaining = OpeningSymbolSelection.CandidatesAfterRefusal(remaining, candidate.FamilyName);
        }

        RecordOutcome(command, OpeningApplyState.Failed, transcript);
        // A seating refusal makes the result held out with that finding; otherwise plain failure.
        return held is not null ? HoldOffRoof(held) : CreateResult.Failed;
    }

    /// <summary>
    /// Logs the held finding and returns a held-out result that carries it.
    /// </summary>
    private CreateResult HoldOffRoof(InapplicableIntent finding)
    {
        _log.Warning("forward apply: {Element} held out: {Actual}", finding.Element, finding.Actual);
        return CreateResult.HeldOutWith(finding);
    }

    /// <summary>
    /// Turns a freshly placed roof window about the roof normal to the design's rotation, then checks that the turn
    /// held and that the window cut the roof. Null when it is seated.
    /// </summary>
    private static InapplicableIntent? SeatOnRoof(
        Autodesk.Revit.DB.Document doc, FamilyInstance instance, Element roof, CreateOpeningCommand command, string family, double? roofVolumeBefore)
    {
        // Regenerates so the transform and hand orientation reflect the placement on the roof.
        doc.Regenerate();
        XYZ basisZ = instance.GetTransform().BasisZ;
        // The normal is turned to point upward, so the turn is always measured about an upward
        // axis.
        XYZ normal = basisZ.Z < 0.0 ? basisZ.Negate() : basisZ;
        var roofNormal = new PointXYZ(normal.X, normal.Y, normal.Z);
        // The turn still needed is computed from the design rotation, the roof normal, and the
        // current hand with its flip state.
        double turn = RoofHostedWindowPlacement.TurnAboutNormal(
            command.RotationRadians, roofNormal, VectorOf(instance.HandOrientation), instance.CanFlipHand && instance.HandFlipped);
        // Rotates only above tolerance and when the instance has a point location, about an
        // unbound axis along the normal through that point.
        if (Math.Abs(turn) > RoofRotationToleranceRadians && instance.Location is LocationPoint location)
        {
            ElementTransformUtils.RotateElement(doc, instance.Id, Line.CreateUnbound(location.Point, normal), turn);
            doc.Regenerate();
        }

        // Measured again after rotating; a residual above tolerance means the turn did not hold,
        // and that is reported.
        double residual = RoofHostedWindowPlacement.TurnAboutNormal(
            command.RotationRadians, roofNormal, VectorOf(instance.HandOrientation), instance.CanFlipHand && instance.HandFlipped);
        if (Math.Abs(residual) > RoofRotationToleranceRadians)
        {
            return RoofHostedWindowPlacement.RotationMissed(command, residual);
        }

        // The window counts as seated only when the roof's computed volume dropped. With 100
        // before and 98 after it is seated. An equal volume, or either volume missing, yields the
        // uncut finding.
        return RoofVolumeOf(roof) is { } after && roofVolumeBefore is { } before && after < before
            ? null
            : RoofHostedWindowPlacement.LeavesRoofUncut(command, family);
    }

    /// <summary>
    /// Null when the roof has no computed volume parameter or it holds no value.
    /// </summary>
    private static double? RoofVolumeOf(Element roof)
    {
        Parameter? volume = roof.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
        return volume is null || !volume.HasValue ? null : volume.AsDouble();
    }

    private static PointXYZ VectorOf(XYZ vector) => new(vector.X, vector.Y, vector.Z);

    // === Size drivers ===============================================================================

    private InapplicableIntent? DriveOwnSize(
        FamilyInstance instance,
        CreateOpeningCommand command,
        FamilySymbol? mintedHere,
        (double? Width, double? Height)? sizeBefore,
        bool allowProbe = true,
        SizeDrivers? preservedTypeDrivers = null)
    {
        // Only instances with their own length parameters are driven.
        if (!RevitInstanceGeometrySize.HasOwnLength(instance))
        {
            return null;
        }

        // Uses drivers already learnt for the family. Probing happens only for a minted type, when
        // probing is allowed, and when the instance misses the design size.
        SizeDrivers? drivers = RevitInstanceSizeDriver.Remembered(instance.Symbol.Family)
            ?? (mintedHere is not null && allowProbe && RevitInstanceSizeDriver.MissesItsSize(instance, command.WidthMeters, command.HeightMeters)
                ? ProbeAndRemember(instance, command, mintedHere)
                : null);
        if (drivers is null)
        {
            return null;
        }

        // Drivers on a type minted here are writable. A reused type's drivers are protected, so
        // the two driver sets swap roles below.
        bool mintedType = mintedHere?.Id == instance.Symbol.Id;
        SizeDrivers typeDrivers = RevitInstanceSizeDriver.TypeDrivers(instance, drivers);
        (SizeDrivers toWrite, SizeDrivers kept) = InstanceSizeDriver.ToWrite(
            drivers,
            command.WidthMeters,
            command.HeightMeters,
            sizeBefore,
            RevitInstanceSizeDriver.Readings(instance, drivers),
            mintedType ? preservedTypeDrivers : typeDrivers,
            mintedType ? typeDrivers : null);
        // Kept drivers are left as found and logged, and the finding below reports them.
        if (kept != SizeDrivers.None)
        {
            _log.Warning(
                "forward apply: {Label} size driver(s) width '{Width}' height '{Height}' kept: a person set them or they belong to a reused type that may serve other instances",
                Label(command), kept.Width, kept.Height);
        }

        // Writes the drivers chosen for writing; any that did not take the size are only logged.
        IReadOnlyList<string> missed = RevitInstanceSizeDriver.Write(instance, toWrite, command.WidthMeters, command.HeightMeters);
        if (missed.Count != 0)
        {
            _log.Warning("forward apply: {Label} size driver(s) [{Drivers}] did not take the design's size", Label(command), string.Join(", ", missed));
        }

        // The finding is built from the kept drivers' current readings against the design width
        // and height.
        return InstanceSizeDriver.HeldFinding(
            command.SourceName, kept, command.WidthMeters, command.HeightMeters, RevitInstanceSizeDriver.Readings(instance, kept));
    }

    /// <summary>
    /// Clears the size-driver finding on success, else reports it.
    /// </summary>
    private void ReportSizeDriverFinding(string sourceName, InapplicableIntent? finding)
    {
        if (finding is null)
        {
            _inapplicableIntents?.ReportClean(sourceName, "family_type_size_driver");
            return;
        }
        _inapplicableIntents?.Report(finding);
    }

    /// <summary>
    /// Captures edits a person made to type-level size drivers before a retype. It is null when no
    /// drivers are known for the family or none sit on the type.
    /// </summary>
    private static (long Family, TypeSizeDriverCarry Carry)? CaptureTypeDriverEdits(FamilyInstance instance)
    {
        SizeDrivers? remembered = RevitInstanceSizeDriver.Remembered(instance.Symbol.Family);
        if (remembered is null)
        {
            return null;
        }

        SizeDrivers typeDrivers = RevitInstanceSizeDriver.TypeDrivers(instance, remembered);
        TypeSizeDriverCarry carry = TypeSizeDriverCarry.Capture(
            typeDrivers, RevitInstanceSizeDriver.BuiltinSize(instance), RevitInstanceSizeDriver.Readings(instance, typeDrivers));
        // The family id is kept so carrying can tell whether the retype stayed in the same family.
        return carry.Drivers == SizeDrivers.None ? null : (instance.Symbol.Family.Id.Value, carry);
    }

    /// <summary>
    /// True when there was nothing to carry. Otherwise the captured edits must fit the destination
    /// type, be written onto a minted type, and read back equal.
    /// </summary>
    private static bool CarryTypeDriverEdits(FamilyInstance instance, FamilySymbol? mintedHere, (long Family, TypeSizeDriverCarry Carry)? captured)
    {
        if (captured is not { } held)
        {
            return true;
        }

        bool mintedType = mintedHere?.Id == instance.Symbol.Id;
        SizeDrivers destination = RevitInstanceSizeDriver.TypeDrivers(
            instance, RevitInstanceSizeDriver.Remembered(instance.Symbol.Family) ?? SizeDrivers.None);
        // Preservation depends on whether the family is the same, whether the type is fresh, the
        // destination's type drivers and their current readings.
        if (!held.Carry.CanPreserve(
                held.Family == instance.Symbol.Family.Id.Value,
                mintedType,
                destination,
                RevitInstanceSizeDriver.Readings(instance, held.Carry.Drivers)))
        {
            return RevitInPlaceWrite.Refused("the destination type cannot preserve the person's edited opening size with the same proved parameters; reused types cannot be changed");
        }

        // Only a type minted here is written; a reused type must already match.
        if (mintedType)
        {
            RevitInstanceSizeDriver.Write(instance, held.Carry.Drivers, held.Carry.WidthMeters.GetValueOrDefault(), held.Carry.HeightMeters.GetValueOrDefault());
        }

        // Refused returns false, so either branch yields false when the readback does not match.
        return held.Carry.Matches(RevitInstanceSizeDriver.Readings(instance, held.Carry.Drivers))
            || RevitInPlaceWrite.Refused("the fresh type did not retain the person's edited opening size");
    }

    /// <summary>
    /// Probes a family's size drivers. A decided result is learnt for the family and stamped on the
    /// minted type, and the drivers are returned either way. A throw yields null.
    /// </summary>
    private SizeDrivers? ProbeAndRemember(FamilyInstance instance, CreateOpeningCommand command, FamilySymbol mintedHere)
    {
        (SizeDrivers Drivers, bool Decided) probe;
        try
        {
            probe = RevitInstanceSizeDriver.Probe(instance);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "forward apply: {Label} size drivers NOT probed: the probe threw", Label(command));
            return null;
        }

        // Only a decided probe is remembered, so an undecided family is probed again on its next
        // mint.
        if (probe.Decided)
        {
            RevitInstanceSizeDriver.Learn(instance.Symbol.Family, probe.Drivers);
            RevitSizeDriverStamp.Stamp(mintedHere, probe.Drivers);
        }
        else
        {
            _log.Warning(
                "forward apply: {Label} family '{Family}' has more than {Max} own length parameters; a size the probe left undecided is not remembered, so the next mint probes again",
                Label(command), instance.Symbol.FamilyName, 12);
        }

        _log.Information(
            "forward apply: {Label} family '{Family}' size drivers probed: width '{Width}', height '{Height}'",
            Label(command), instance.Symbol.FamilyName, probe.Drivers.Width, probe.Drivers.Height);
        // Returned even when undecided, so this placement still uses what the probe found.
        return probe.Drivers;
    }

    /// <summary>
    /// Releases the size driver parameters a retype would write, so preservation allows them to
    /// change. It applies only to non-cell instances with learnt drivers and at least one parameter
    /// to write.
    /// </summary>
    internal static RevitNativePreservation.MetadataRelease? SizeDriverRelease(
        Element element, IElementCommand command, IReadOnlyCollection<ElementField> fields)
    {
        // The write set is computed as DriveOwnSize would compute it, but with no preserved or
        // minted type drivers.
        if (command is CreateOpeningCommand opening
            && fields.Contains(ElementField.Symbol)
            && element is FamilyInstance instance
            && !RevitCurtainGridCells.FillsACell(instance)
            && RevitInstanceGeometrySize.HasOwnLength(instance)
            && RevitInstanceSizeDriver.Remembered(instance.Symbol.Family) is { } drivers
            && RevitInstanceSizeDriver.ParameterIds(
                instance,
                InstanceSizeDriver.ToWrite(
                    drivers,
                    opening.WidthMeters,
                    opening.HeightMeters,
                    RevitInstanceSizeDriver.BuiltinSize(instance),
                    RevitInstanceSizeDriver.Readings(instance, drivers),
                    null,
                    null).Item1) is { Count: > 0 } parameterIds)
        {
            // Only element-id-keyed parameters are released.
            return new RevitNativePreservation.MetadataRelease(new HashSet<Guid>(), new HashSet<Guid>(), parameterIds);
        }
        return null;
    }

    // === Record stamps ==============================================================================

    /// <summary>Every shared parameter an opening's facts ride on — the window stamps plus the door stamps.</summary>
    internal static IReadOnlySet<string> StampParameters { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "FennoRa_DoorOperation",
        "FennoRa_DoorPanelCount",
        "FennoRa_EvacuationExitType",
        "FennoRa_FireExit",
        "FennoRa_WindowPartitioning",
        "FennoRa_WindowFallProtection",
        OpeningStampRead.WindowPanelOperationParameter(0),
        OpeningStampRead.WindowPanelOperationParameter(1),
        OpeningStampRead.WindowPanelOperationParameter(2),
    };

    /// <summary>
    /// Combines the native exit type, mapped to a role, and whether it is read-only, with the text
    /// stamp. A text stamp with no value reads as empty.
    /// </summary>
    internal static string? ReadExitRole(FamilyInstance door)
    {
        // Only an integer native parameter counts; anything else is ignored.
        Parameter? native = door.GetParameter(ParameterTypeId.DoorEvacuationExitType) is { StorageType: StorageType.Integer } exitType
            ? exitType
            : null;
        string? nativeRole = native is null ? null : DoorEvacuationExitTypeMapping.ToRole((DoorEvacuationExitType)native.AsInteger());
        Parameter? stamp = door.LookupParameter("FennoRa_EvacuationExitType");
        string? stamped = stamp is null || stamp.StorageType != StorageType.String ? null : stamp.AsString() ?? string.Empty;
        // A missing native parameter is passed as read-only.
        return OpeningStampRead.ExitRole(nativeRole, native?.IsReadOnly ?? true, stamped);
    }

    /// <summary>null when a door with no exit role carries none; otherwise whether the stamp took the role.</summary>
    internal static bool? StampExitRole(FamilyInstance door, string role)
    {
        // Returns null when there is nothing to record; otherwise whether the text stamp took the
        // role. The native and fire-exit writes are not part of the result.
        Parameter? stamp = door.LookupParameter("FennoRa_EvacuationExitType");
        // A role of none on a door with no stamp, or an empty one, writes nothing.
        if (role == "none" && string.IsNullOrEmpty(stamp?.AsString()))
        {
            return null;
        }

        // The native exit type is written when writable and integer, mapped from the role.
        if (door.GetParameter(ParameterTypeId.DoorEvacuationExitType) is { IsReadOnly: false, StorageType: StorageType.Integer } native)
        {
            native.Set((int)DoorEvacuationExitTypeMapping.FromRole(role));
        }

        // A role of none clears the stamp to empty; a missing or read-only stamp returns false.
        bool stamped = stamp is not null && !stamp.IsReadOnly && stamp.Set(role == "none" ? string.Empty : role);

        // The fire-exit flag follows whether the role serves as an exit, written as the integer
        // form of a boolean.
        if (door.LookupParameter("FennoRa_FireExit") is { IsReadOnly: false, StorageType: StorageType.Integer } fireExit)
        {
            fireExit.Set(RevitBooleanEncoding.ToParameterInteger(DoorExitRoles.ServesAsExit(role)));
        }
        return stamped;
    }

    /// <summary>
    /// Returns null when no write is wanted, else whether the hand stamp took the wanted value.
    /// </summary>
    internal static bool? StampWindowHand(FamilyInstance instance)
    {
        Parameter? hand = instance.LookupParameter("FennoRa_WindowHand");
        bool? recorded = hand is null || hand.StorageType != StorageType.Integer || !hand.HasValue
            ? null
            : hand.AsInteger() != 0;
        // The stamp decision compares the instance's actual hand flip with any recorded value.
        return OpeningStampRead.WindowHandStamp(instance.HandFlipped, recorded) is { } wanted
            ? SharedParameterStamping.SetBool(instance, "FennoRa_WindowHand", wanted)
            : null;
    }

    // === Placement ==================================================================================

    private PlacementOutcome TryPlace(
        Autodesk.Revit.DB.Document doc,
        CreateOpeningCommand command,
        FamilySymbol symbol,
        OpeningSymbolInfo info,
        Element host,
        Level? placementLevel,
        XYZ point,
        BuiltInCategory category,
        SymbolPlan? mintPlan,
        Func<long, bool> ownsLiveElement,
        bool authoredTypeLoaded)
    {
        // Clears the failure buffers, so the caller's drain after this call holds only this
        // attempt's failures.
        BeginAttempt();
        try
        {
            using Transaction tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName));
            tx.Start();
            long? createdInstanceId = null;
            // The failure handler unjoins joins that involve owned elements. The lambda reads the
            // created id lazily, so joins with the new instance count as owned once it exists.
            var failures = RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(
                JoinFailurePolicy.OwnedOrBeingCreated(ownsLiveElement, () => createdInstanceId),
                Diagnose(Label(command)),
                false);
            FailureHandlingOptions failureOptions = tx.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(failures);
            // Warnings are cleared after a rollback, so a failed attempt leaves no pending
            // failures for the next one.
            failureOptions.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failureOptions);

            FamilySymbol placedSymbol = symbol;
            OpeningSymbolInfo placedInfo = info;
            // Mints only when this attempt carries a mint plan; the mint happens inside this
            // transaction and rolls back with it.
            if (mintPlan is not null && mintPlan.Action == SymbolAction.Mint)
            {
                FamilySymbol minted = RevitCreatorSupport.ExecuteMint(
                    doc,
                    new RevitCreatorSupport.PendingSymbolMint(symbol, mintPlan, command.WidthMeters, command.HeightMeters, null, null),
                    _log,
                    Label(command));
                // A returned type other than the base becomes the placed type, and its info
                // replaces the candidate's.
                if (minted.Id != symbol.Id)
                {
                    placedSymbol = minted;
                    placedInfo = RevitFamilyParams.ToSymbolInfo(minted);
                }
            }

            // Revit needs an active symbol before it can place an instance of it.
            if (!placedSymbol.IsActive)
            {
                RevitNativePreservation.Activate(placedSymbol);
            }

            // Regenerates so the roof volume read next reflects the document before the window is
            // placed.
            if (command.IsRoofHosted)
            {
                doc.Regenerate();
            }
            // Captured before placement, so SeatOnRoof can tell whether the window cut the roof.
            double? roofVolumeBefore = command.IsRoofHosted ? RoofVolumeOf(host) : null;

            // With a level, Revit places the instance relative to that level; without one, the
            // overload without a level is used.
            FamilyInstance instance = placementLevel is not null
                ? doc.Create.NewFamilyInstance(point, placedSymbol, host, placementLevel, StructuralType.NonStructural)
                : doc.Create.NewFamilyInstance(point, placedSymbol, host, StructuralType.NonStructural);
            // Set right after creation, so the join policy treats this instance as owned from now
            // on.
            createdInstanceId = instance.Id.Value;

            // A roof window that did not turn or did not cut the roof is rolled back and returned
            // as a refusal.
            if (command.IsRoofHosted && SeatOnRoof(doc, instance, host, command, info.FamilyName, roofVolumeBefore) is { } refusal)
            {
                tx.RollBack();
                return new PlacementOutcome.Refused(refusal);
            }

            // Dimensions are written before size driving, which reads the instance afterwards.
            WriteInstanceDimensions(instance, command);
            // The minted type is passed only when one was created this attempt, which allows
            // probing its size drivers.
            InapplicableIntent? sizeFinding = DriveOwnSize(instance, command, placedSymbol.Id != symbol.Id ? placedSymbol : null, null);
            // A mark that cannot land throws. The catch below turns it into a Threw outcome, and
            // disposing the uncommitted transaction rolls it back.
            if (!OpeningMark.Set(instance, command.Mark, _log, Label(command)))
            {
                throw new InvalidOperationException("The requested opening mark has no writable native and IFC carrier.");
            }

            // The sill is set only on wall-hosted windows with a writable sill parameter, measured
            // from the placement level or from zero elevation.
            if (command.IsWindow && !command.IsRoofHosted
                && instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM) is { IsReadOnly: false } sill)
            {
                sill.Set(Feet(WallHostedPlacement.OpeningSillHeightMeters(
                    command, placementLevel is not null ? RevitLevelElevation.ProjectFeet(placementLevel) : 0.0)));
            }

            // Both flips are applied, though facing applies only to doors, and the kind is
            // written, since this is a fresh placement.
            ApplyFlips(instance, command, true, true);
            StampOpeningFacts(instance, command, placedInfo, true);
            StampSubstitution(instance, command, info, RevitFamilyParams.ToInstanceSymbolInfo(instance), authoredTypeLoaded, retireFaithful: false);
            RevitPlacedTypeStamp.Mark(instance, instance.Symbol, string.Empty);
            // A non-committed status is a rollback carrying the unowned join ids the handler saw.
            TransactionStatus status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                return new PlacementOutcome.RolledBack(failures.LastUnownedJoinElementIds);
            }

            // Re-read from the instance, so the reported info is what Revit actually placed.
            placedInfo = RevitFamilyParams.ToInstanceSymbolInfo(instance);
            ReportSizeDriverFinding(command.SourceName, sizeFinding);
            ReportInstanceGeometrySize(instance, command);
            return new PlacementOutcome.Committed(instance.Id.Value, placedInfo);
        }
        catch (Exception ex)
        {
            // Any exception, including Revit's, ends only this attempt; the loop logs it and moves
            // on.
            return new PlacementOutcome.Threw(ex);
        }
    }

    /// <summary>
    /// Returns the plan when the base type can take its writes. Otherwise it redecides among the
    /// same family's candidates, passing zero for any dimension the base type cannot write.
    /// </summary>
    private static SymbolPlan TypeScopedPlan(
        CreateOpeningCommand command,
        SymbolPlan plan,
        FamilySymbol symbol,
        IReadOnlyList<OpeningSymbolInfo> candidates,
        string? requestedOperation,
        int requestedPanelCount)
    {
        if (RevitSymbolMinter.MintAllowed(symbol, plan.Writes))
        {
            return plan;
        }

        // Example: a base type with a read-only height parameter passes the command's width and a
        // height of zero.
        double width = RevitFamilyParams.IsSymbolDimensionWritable(symbol, SymbolDimension.Width) ? command.WidthMeters : 0.0;
        double height = RevitFamilyParams.IsSymbolDimensionWritable(symbol, SymbolDimension.Height) ? command.HeightMeters : 0.0;
        // The mint candidates are restricted to the base's family, so a redecision never jumps to
        // another family.
        IReadOnlyList<OpeningSymbolInfo> sameFamily = OpeningSymbolSelection.MintCandidates(
            candidates.Where(candidate => candidate.FamilyName == plan.Base.FamilyName).ToArray(),
            plan.Base.FamilyName,
            width,
            height,
            requestedOperation,
            requestedPanelCount);
        // A null decision throws, which CreateOpening does not catch.
        return SymbolMintDecision.Decide(width, height, sameFamily, true, requestedOperation, null, RevitProjectUnitsReader.MintsInInches(symbol.Document), null)
            ?? throw new InvalidOperationException("The selected opening family has no type candidates.");
    }

    /// <summary>
    /// Null when nothing ranked or the door is held; otherwise the plan for the eligible
    /// candidates.
    /// </summary>
    private SymbolChoice? ChooseSymbol(PreparedOpeningCandidates prepared) =>
        prepared.Ranked.Count != 0 && prepared.Eligibility.Held is null
            ? PlanSymbol(prepared.Document, prepared.Command, prepared.SymbolsByIdentity, prepared.Eligibility.Candidates)
            : null;

    /// <summary>
    /// Decides the type plan from the mint candidates, narrows a mint that cannot be written, and
    /// notes whether the authored type is loaded.
    /// </summary>
    private SymbolChoice PlanSymbol(
        Autodesk.Revit.DB.Document doc,
        CreateOpeningCommand command,
        IReadOnlyDictionary<(string, string), FamilySymbol> symbolsByIdentity,
        IReadOnlyList<OpeningSymbolInfo> ranked)
    {
        // Windows request no leaf count; doors pass their panel count to any family-scoped
        // redecision.
        string? requestedOperation = OpeningSymbolSelection.RequestedOperation(command);
        int requestedPanelCount = command.IsWindow ? 0 : command.PanelCount;
        IReadOnlyList<OpeningSymbolInfo> mintCandidates = OpeningSymbolSelection.MintCandidates(command, ranked);
        // Units are read from the document, so the decision can size in inches where the project
        // mints in inches.
        SymbolPlan plan = SymbolMintDecision.Decide(
                command.WidthMeters, command.HeightMeters, mintCandidates, true, requestedOperation, null, RevitProjectUnitsReader.MintsInInches(doc), null)
            ?? throw new InvalidOperationException(command.Kind + " " + command.SourceName + ": the mint decision returned nothing for a non-empty ranked candidate list");
        // The symbol map and ranking are returned with the plan, so the attempt loop can look up
        // every candidate.
        return new SymbolChoice(
            symbolsByIdentity,
            ranked,
            MintOrSubstitute(command, plan, symbolsByIdentity, ranked, requestedOperation, requestedPanelCount),
            OpeningSymbolSelection.AuthoredTypeLoaded(command, (family, type) => symbolsByIdentity.ContainsKey((family, type))));
    }

    /// <summary>
    /// Non-mint plans pass through unchanged. A mint whose scoped base still cannot take the writes
    /// is downgraded to a substitution of that base.
    /// </summary>
    private SymbolPlan MintOrSubstitute(
        CreateOpeningCommand command,
        SymbolPlan plan,
        IReadOnlyDictionary<(string, string), FamilySymbol> symbols,
        IReadOnlyList<OpeningSymbolInfo> ranked,
        string? requestedOperation,
        int requestedPanelCount)
    {
        if (plan.Action != SymbolAction.Mint)
        {
            return plan;
        }

        // Scopes against the base's own symbol, looked up by family and type.
        SymbolPlan scoped = TypeScopedPlan(
            command, plan, symbols[(plan.Base.FamilyName, plan.Base.Name)], ranked, requestedOperation, requestedPanelCount);
        // A scoped plan that is no longer a mint, or a mint that can now be written, is used as
        // is.
        if (scoped.Action != SymbolAction.Mint || RevitSymbolMinter.MintAllowed(symbols[(scoped.Base.FamilyName, scoped.Base.Name)], scoped.Writes))
        {
            return scoped;
        }

        _log.Information(
            "forward apply: {Kind} {Name} best candidate '{Family}:{Type}' cannot take a size write (missing or read-only dimension parameter); substituting instead of minting",
            command.Kind, command.SourceName, scoped.Base.FamilyName, scoped.Base.Name);
        // The substitution uses the base type without parameter writes.
        return new SymbolPlan(SymbolAction.Substitute, scoped.Base, scoped.Base.Name, Array.Empty<SymbolParamWrite>(), null);
    }

    /// <summary>
    /// Compares category ids as longs; an element without a category never matches.
    /// </summary>
    private static bool IsOfCategory(Element element, BuiltInCategory category) =>
        element.Category?.Id.Value == (long)category;

    /// <summary>
    /// Plans instance width and height writes from the design and the instance's current readings,
    /// and applies each. A write that does not take is ignored here.
    /// </summary>
    private static void WriteInstanceDimensions(FamilyInstance instance, CreateOpeningCommand command)
    {
        foreach (SymbolParamWrite write in SymbolParamPlan.Plan(
                     command.WidthMeters,
                     command.HeightMeters,
                     RevitFamilyParams.OpeningDimensionMeters(instance, SymbolDimension.Width, null),
                     RevitFamilyParams.OpeningDimensionMeters(instance, SymbolDimension.Height, null),
                     null,
                     null,
                     null,
                     null))
        {
            RevitFamilyParams.TrySetInstanceDimension(instance, write);
        }
    }

    /// <summary>
    /// After commit, measures the instance's geometry and reports a finding when the measured size
    /// misses the design size. A measurement that throws is only logged.
    /// </summary>
    private void ReportInstanceGeometrySize(FamilyInstance instance, CreateOpeningCommand command)
    {
        (double? Width, double? Height) measured;
        try
        {
            measured = RevitInstanceGeometrySize.Measure(instance);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "forward apply: {Label} geometry size NOT checked: the placed instance could not be measured", Label(command));
            return;
        }

        // Compares measured width and height with the design; a null finding clears the earlier
        // geometry finding.
        InapplicableIntent? finding = InstanceGeometrySize.Finding(
            command.SourceName,
            instance.Symbol.FamilyName,
            command.Kind,
            InstanceGeometrySize.Misses(command.WidthMeters, command.HeightMeters, measured.Width, measured.Height));
        if (finding is null)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, "family_type_geometry");
            return;
        }

        _log.Warning("forward apply: {Label} geometry size differs — {Reason}", Label(command), finding.Reason);
        _inapplicableIntents?.Report(finding);
    }

    /// <summary>
    /// Hand and facing are gated separately, so an in-place write flips only the fields that
    /// changed.
    /// </summary>
    private void ApplyFlips(FamilyInstance instance, CreateOpeningCommand command, bool hand, bool facing)
    {
        if (hand)
        {
            ApplyOpeningFlip(instance, command, "hand_flipped", command.HandFlipped, instance.HandFlipped, () => instance.flipHand());
        }
        // Windows never get a facing flip.
        if (facing && !command.IsWindow)
        {
            ApplyOpeningFlip(instance, command, "facing_flipped", command.FacingFlipped, instance.FacingFlipped, () => instance.flipFacing());
        }
    }

    /// <summary>
    /// Windows get their panel, partitioning, fall-protection and hand stamps. Doors get operation,
    /// orientation and exit stamps, then the native operation and the optional kind, with misses
    /// reported.
    /// </summary>
    private void StampOpeningFacts(FamilyInstance instance, CreateOpeningCommand command, OpeningSymbolInfo placedInfo, bool writeKind = true)
    {
        if (command.IsWindow)
        {
            StampWindowFacts(instance, command);
            return;
        }

        // An empty operation clears the stamp; the read-back below treats a missing parameter as
        // empty.
        SharedParameterStamping.StampOrClear(instance, "FennoRa_DoorOperation", command.Operation);
        List<string> missed = new();
        // The operation is checked by reading it back, not by trusting the write.
        missed.AddRange((instance.LookupParameter("FennoRa_DoorOperation")?.AsString() ?? string.Empty) == command.Operation
            ? Array.Empty<string>()
            : new[] { "FennoRa_DoorOperation" });
        missed.AddRange(StampDoorOrientationFacts(instance, command));
        // Only an explicit false from the exit stamp counts as missed; null means nothing was
        // needed.
        missed.AddRange(StampExitRole(instance, command.ExitRole) == false
            ? new[] { "FennoRa_EvacuationExitType" }
            : Array.Empty<string>());

        // Native first: Revit's own exporter composes IfcDoorTypeOperationEnum from it.
        WriteNativeDoorOperationType(instance, command, placedInfo);
        // Callers turn the kind write off for an in-place update that does not carry the kind.
        if (writeKind)
        {
            WriteDoorKind(instance, command, placedInfo);
        }
        ReportMissedDoorStamps(instance, command, missed);
    }

    /// <summary>
    /// Reports the door stamps that did not land as one high-severity finding naming them, or
    /// clears the finding when none were missed.
    /// </summary>
    private void ReportMissedDoorStamps(FamilyInstance door, CreateOpeningCommand command, IReadOnlyList<string> missed)
    {
        if (missed.Count == 0)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, StampsField);
            return;
        }

        string names = string.Join(", ", missed);
        _log.Warning("forward apply: door {Name} ({Id}, category {Category}): stamp(s) [{Stamps}] did not land",
            command.SourceName, door.Id.Value, door.Category?.Name ?? "(none)", names);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            StampsField,
            names,
            "(not written)",
            $"Revit did not take {names} on this door (category {door.Category?.Name ?? "(none)"}): the parameter is not bound to "
            + "its category or refused the value, so its IFC export and its reverse read lack those facts.",
            "high"));
    }

    /// <summary>
    /// Writes one operation per panel from a semicolon-separated list. Example: "X;Y" stamps X on
    /// the first panel, Y on the second and clears the third.
    /// </summary>
    private static void StampWindowFacts(FamilyInstance window, CreateOpeningCommand command)
    {
        // A null or empty operation clears all three panel stamps.
        string[] panels = string.IsNullOrEmpty(command.Operation)
            ? Array.Empty<string>()
            : command.Operation.Split(";");
        for (int index = 0; index < 3; index++)
        {
            // Entries past the third are ignored, and each entry is trimmed before stamping.
            string wanted = index < panels.Length ? panels[index].Trim() : string.Empty;
            SharedParameterStamping.StampOrClear(window, OpeningStampRead.WindowPanelOperationParameter(index), wanted);
        }
        SharedParameterStamping.StampOrClear(window, "FennoRa_WindowPartitioning", command.WindowPartitioning);
        SharedParameterStamping.StampOrClear(window, "FennoRa_WindowFallProtection", command.FallProtection);
        StampWindowHand(window);
    }

    /// <summary>
    /// Stamps a substitution record when the placed type substitutes for the authored one.
    /// Otherwise, on an in-place retype, it removes any earlier record.
    /// </summary>
    private static void StampSubstitution(
        FamilyInstance instance,
        CreateOpeningCommand command,
        OpeningSymbolInfo identitySource,
        OpeningSymbolInfo placedInfo,
        bool authoredTypeLoaded,
        bool retireFaithful)
    {
        // The record keeps the authored family and type beside the placed ones and the requested
        // operation.
        if (OpeningSymbolSelection.DecideIdentity(command, identitySource, placedInfo, authoredTypeLoaded).Substituted)
        {
            RevitOpeningSubstitutionStamp.Stamp(
                instance,
                new OpeningSubstitutionRecord(
                    command.SourceName,
                    command.Family.Value,
                    command.TypeName.Value,
                    placedInfo.FamilyName,
                    placedInfo.Name,
                    OpeningSymbolSelection.RequestedOperation(command)));
            return;
        }
        // An in-place retype that is no longer a substitution drops the stamp it carried.
        if (retireFaithful)
        {
            RevitOpeningSubstitutionStamp.Remove(instance);
        }
    }

    /// <summary>
    /// Withholds Revit's failure dialogs for the transaction and forwards each failure to the diagnostics log and
    /// the attempt's transcript.
    /// </summary>
    private void SuppressWithDiagnostics(Transaction tx, CreateOpeningCommand command)
    {
        // Unlike TryPlace, this handler has no join ownership policy; it only suppresses and
        // records failures.
        FailureHandlingOptions failureOptions = tx.GetFailureHandlingOptions();
        failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(Diagnose(Label(command))));
        // Clearing after rollback keeps a rolled-back write from leaving failures behind.
        failureOptions.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(failureOptions);
    }

    /// <summary>
    /// Reports the substitution finding, records the library miss (even when none), and reports the
    /// miss as a separate finding if there is one.
    /// </summary>
    private void ReportSubstitutionFinding(CreateOpeningCommand command, OpeningSymbolInfo identitySource, OpeningSymbolInfo placed, bool authoredTypeLoaded)
    {
        OpeningSubstitutionFindings.Report(_inapplicableIntents, command, identitySource, placed, authoredTypeLoaded, false);

        // A null miss means the placed type is not a library substitute.
        InapplicableIntent? miss = LibraryFamilyMiss.Substituted(command, identitySource, placed, authoredTypeLoaded);
        _librarySubstitutes?.Record(command, miss);
        if (miss is not null)
        {
            _inapplicableIntents?.Report(miss);
        }
    }

    /// <summary>
    /// This is a lazy iterator: the writes happen only when enumerated, which the AddRange in
    /// StampOpeningFacts does at once.
    /// </summary>
    private static IEnumerable<string> StampDoorOrientationFacts(FamilyInstance instance, CreateOpeningCommand command)
    {
        // The realized hand and facing are recorded, not the command's.
        if (!SharedParameterStamping.SetBool(instance, "FennoRa_DoorHandFlipped", instance.HandFlipped))
        {
            yield return "FennoRa_DoorHandFlipped";
        }

        if (!SharedParameterStamping.SetBool(instance, "FennoRa_DoorFacingFlipped", instance.FacingFlipped))
        {
            yield return "FennoRa_DoorFacingFlipped";
        }

        if (!SharedParameterStamping.SetInt(instance, "FennoRa_DoorPanelCount", command.PanelCount))
        {
            yield return "FennoRa_DoorPanelCount";
        }
    }

    /// <summary>
    /// Marks whether the opening's type shows the last write. The last-write evidence is asked for
    /// only when a placed-type stamp is present.
    /// </summary>
    private OpeningLive WithTypeEvidence(FamilyInstance opening, OpeningLive live)
    {
        // The live symbol pairs the current type with the placed-type stamp, if any.
        LiveSymbol symbol = RevitPlacedTypeStamp.Live(opening, opening.Symbol);
        return live with
        {
            TypeShowsLastWrite = OpeningTypeFit.HasPlacementEvidence(
                symbol,
                symbol.Placed is null ? null : LastWriteEvidenceOf?.Invoke(opening.Id.Value)),
        };
    }

    /// <summary>
    /// Writes the door's native operation type, using the handed form on the instance or the
    /// hand-free form on a minted type. When the family declares another mechanism, or nothing
    /// needs proving, it declines instead.
    /// </summary>
    private void WriteNativeDoorOperationType(FamilyInstance instance, CreateOpeningCommand command, OpeningSymbolInfo declared)
    {
        // Empty means the operation is unknown — the family's own declaration stands.
        if (string.IsNullOrEmpty(command.Operation))
        {
            _inapplicableIntents?.ReportClean(command.SourceName, OperationField);
            return;
        }

        // The instance parameter's current text, when it has one, is the family's own declaration.
        Autodesk.Revit.DB.Parameter? instanceParam = instance.GetParameter(ParameterTypeId.DoorOperationType);
        string? declaredToken = instanceParam is not null && instanceParam.StorageType == StorageType.String && instanceParam.HasValue
            ? instanceParam.AsString()
            : null;
        // With no declared token, the family's declared operation and leaf count stand in;
        // otherwise the token is split into mechanism and leaf count.
        DoorOperationFacts demand = string.IsNullOrEmpty(declaredToken)
            ? new(declared.Operation, declared.PanelCount, null)
            : DoorOperationToken.Unfuse(declaredToken);
        // Decides between leaving the value to the exporter, refusing, or writing.
        switch (OpeningSymbolSelection.NativeOperationWrite(command, demand.Mechanism, demand.PanelCount, declared))
        {
            case OpeningSymbolSelection.NativeDoorOperationWrite.LeaveToExporter:
                _log.Debug(
                    "forward apply: door {Name} native Operation left to Revit's IFC exporter — the family declares nothing, and a {Operation} door with {Leaves} leaf asks nothing it must prove or the design names the family",
                    command.SourceName, command.Operation, command.PanelCount);
                _inapplicableIntents?.ReportClean(command.SourceName, OperationField);
                return;
            case OpeningSymbolSelection.NativeDoorOperationWrite.Refuse:
                // A refusal is reported only when the instance already declares a value; without
                // one it is only logged and the finding cleared.
                if (!string.IsNullOrEmpty(declaredToken))
                {
                    ReportOperationNotWritable(command, command.Operation,
                        "The door's own Operation value declares another mechanism or leaf count. Writing the requested token would relabel it without changing its geometry.");
                    return;
                }

                _log.Debug(
                    "forward apply: door {Name} native Operation left unwritten — the family does not declare the requested {Operation} mechanism and {Leaves} leaf, so the token would relabel it; its capability row says so and the FennoRa_Door pset carries the design's facts",
                    command.SourceName, command.Operation, command.PanelCount);
                _inapplicableIntents?.ReportClean(command.SourceName, OperationField);
                return;
            default:
                break;
        }

        // Per-occurrence scope takes the handed form.
        if (instanceParam is not null && !instanceParam.IsReadOnly && instanceParam.StorageType == StorageType.String)
        {
            // The instance token includes the hand, since it describes only this occurrence.
            string handed = DoorOperationToken.Fuse(command.Operation, command.PanelCount, instance.HandFlipped).Token;
            if (instanceParam.Set(handed))
            {
                _log.Debug(
                    "forward apply: door {Name} native Operation={Token} written on the INSTANCE parameter (per-occurrence scope → handed form; hand_flipped={Hand})",
                    command.SourceName, handed, instance.HandFlipped);
                _inapplicableIntents?.ReportClean(command.SourceName, OperationField);
                return;
            }
            ReportOperationNotWritable(command, handed, "Revit rejected the write to the instance parameter.");
            return;
        }

        // A type parameter is shared by every occurrence, so it takes the hand-free form and only on a minted type.
        FamilySymbol type = instance.Symbol;
        // The type token omits the hand, because every occurrence of the type shares it.
        string canonical = DoorOperationToken.Fuse(command.Operation, command.PanelCount, null).Token;
        Autodesk.Revit.DB.Parameter? typeParam = type.GetParameter(ParameterTypeId.DoorOperationType);
        if (typeParam is null || typeParam.IsReadOnly || typeParam.StorageType != StorageType.String)
        {
            ReportOperationNotWritable(command, canonical,
                "Neither the door instance nor its type exposes a writable native Operation parameter (stock door families do not carry one).");
            return;
        }

        // A type not marked as minted by this add-in may serve other doors, so the write is
        // refused and reported.
        if (!RevitMintedTypeStamp.IsMintedByFennoRa(type))
        {
            ReportOperationNotWritable(command, canonical,
                $"The native Operation parameter is TYPE-scoped and '{type.FamilyName}:{type.Name}' "
                + "is not a type Lanlafen AI minted, so writing it would change every door in the project that shares it.");
            return;
        }

        if (typeParam.Set(canonical))
        {
            _log.Debug(
                "forward apply: door {Name} native Operation={Token} written on the TYPE parameter of '{Family}:{Type}' (shared by every occurrence → hand-free canonical form)",
                command.SourceName, canonical, type.FamilyName, type.Name);
            _inapplicableIntents?.ReportClean(command.SourceName, OperationField);
            return;
        }
        ReportOperationNotWritable(command, canonical, "Revit rejected the write to the type parameter.");
    }

    /// <summary>
    /// Writes the IFC predefined type the selection asks for. Nothing to write, or a landed write,
    /// clears the finding; a refused write is a low-severity finding.
    /// </summary>
    private void WriteDoorKind(FamilyInstance instance, CreateOpeningCommand command, OpeningSymbolInfo placed)
    {
        string? token = KindTokenFor(instance, command, placed);
        Parameter? kindParameter = token is null ? null : instance.get_Parameter(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE);
        // A missing, read-only or non-text parameter counts as refused.
        if (token is null || (kindParameter is not null && !kindParameter.IsReadOnly
            && kindParameter.StorageType == StorageType.String && kindParameter.Set(token)))
        {
            _inapplicableIntents?.ReportClean(command.SourceName, KindField);
            return;
        }

        _log.Warning("forward apply: door {Name} IFC Predefined Type={Token} NOT written", command.SourceName, token);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            KindField,
            token,
            "(not written)",
            "Revit refused the write to this door's IFC Predefined Type, so its IFC export states the kind "
            + "its family does instead of the design's. To fix: set the door's IFC Predefined Type to " + token + ".",
            "low"));
    }

    /// <summary>
    /// Decides the kind token from the command, the placed type, and the type-level and
    /// instance-level IFC predefined type text. Null means no write is needed.
    /// </summary>
    private static string? KindTokenFor(FamilyInstance instance, CreateOpeningCommand command, OpeningSymbolInfo placed) =>
        OpeningSymbolSelection.KindTokenToWrite(
            command,
            placed,
            RevitFamilyParams.IfcPredefinedTypeText(instance.Symbol, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE_TYPE),
            RevitFamilyParams.IfcPredefinedTypeText(instance, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE));

    /// <summary>
    /// Logs and reports, as low severity, that the native operation was not written, with the token
    /// and the reason.
    /// </summary>
    private void ReportOperationNotWritable(CreateOpeningCommand command, string token, string reason)
    {
        _log.Warning(
            "forward apply: door {Name} native Operation={Token} NOT written — {Reason} The mechanism, leaf count and flips still ride the FennoRa_Door pset",
            command.SourceName, token, reason);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            OperationField,
            token,
            "(not written)",
            reason + " Revit's IFC export will therefore derive IfcDoorTypeOperationEnum from the family's geometry instead "
            + "of the design. The DSL mechanism, leaf count and both flips still travel explicitly on the FennoRa_Door pset, so the Lanlafen AI round trip is intact.",
            "low"));
    }

    /// <summary>
    /// Flips only when the wanted state differs from the current one. A flip the family refuses
    /// becomes a low-severity finding; otherwise the finding is cleared.
    /// </summary>
    private void ApplyOpeningFlip(FamilyInstance instance, CreateOpeningCommand command, string field, bool wantFlipped, bool currentState, Func<bool> doFlip)
    {
        // Already in the wanted state, so nothing is flipped.
        if (wantFlipped == currentState)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, field);
            return;
        }

        // Revit's flip methods return false when the family offers no such control.
        if (doFlip())
        {
            _inapplicableIntents?.ReportClean(command.SourceName, field);
            return;
        }

        _log.Warning(
            "forward apply: {Kind} {Name} {Field} cannot flip (family does not support it); surfaced as a LOW inapplicable-intent",
            command.Kind, command.SourceName, field);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            field,
            wantFlipped ? "true" : "false",
            currentState ? "true" : "false",
            $"flipHand()/flipFacing() returned false — this {command.Kind} family exposes no such control in Revit "
            + "(a fixed or sliding door leaf, a fixed window sash), so the orientation cannot be realized in the document. "
            + "IFC and the playground surface the authored orientation.",
            "low"));
    }

    /// <summary>
    /// Orthogonal projection of <paramref name="point"/> onto the host wall's centerline, keeping its elevation.
    /// </summary>
    private static XYZ ProjectOntoHostWall(Wall hostWall, XYZ point)
    {
        // A wall with no location curve leaves the point unchanged.
        if (hostWall.Location is not LocationCurve curveLocation)
        {
            return point;
        }

        // Example: a wall along X at y=0 projects (3, 0.4, 5) to (3, 0, 5); the Z is taken from
        // the original point, not from the curve.
        var alongCurve = curveLocation.Curve.Project(point);
        return alongCurve is not null
            ? new XYZ(alongCurve.XYZPoint.X, alongCurve.XYZPoint.Y, point.Z)
            : point;
    }

    /// <summary>
    /// Picks the level nearest the command's level elevation, warning on drift unless told not to.
    /// With no elevation, it falls back to the host wall's level, or null without a wall.
    /// </summary>
    private Level? ResolvePlacementLevel(Autodesk.Revit.DB.Document doc, Wall? hostWall, CreateOpeningCommand command, bool reportDrift = true)
    {
        // The nearest level to the command's level elevation; the host wall's own level only when the command
        // carries no elevation.
        if (command.LevelElevationMeters is not { } levelElevation)
        {
            // The roof path passes no wall, so a command without an elevation resolves no level
            // here.
            return hostWall is not null ? doc.GetElement(hostWall.LevelId) as Level : null;
        }

        // Resolution uses the level name as well as the elevation.
        Level? resolved = RevitCreatorSupport.ResolveNearestLevel(doc, levelElevation, command.LevelName);

        // Drift is warned about but not refused; the opening is still placed on the nearest level.
        if (reportDrift && resolved is not null
            && WallHostedPlacement.HasStoryDrift(RevitLevelElevation.ProjectFeet(resolved), levelElevation, 0.001))
        {
            _log.Warning(
                "forward apply: {Kind} {Name} requested level elevation {Requested:F3}m but the nearest Revit level '{Level}' sits at {Resolved:F3}m — placing there anyway; check level provisioning (failure or name collision)",
                command.Kind, command.SourceName, levelElevation, resolved.Name,
                RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(resolved)));
        }

        return resolved;
    }

    /// <summary>
    /// Loaded types of the given category, whether active or not.
    /// </summary>
    private static IEnumerable<FamilySymbol> CollectSymbols(Autodesk.Revit.DB.Document doc, BuiltInCategory category) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(category).Cast<FamilySymbol>();

    /// <summary>
    /// Converts meters to Revit internal units, which are feet.
    /// </summary>
    private static double Feet(double meters) => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

    /// <summary>
    /// Binds the property-set parameters before any write that depends on them, reporting binding
    /// problems as findings.
    /// </summary>
    private void EnsureSharedParametersBound(Autodesk.Revit.DB.Document doc)
    {
        RevitIfcPsetParameters.EnsureBoundBeforeWriting(doc, _log, _inapplicableIntents);
    }

    /// <summary>
    /// Returns a per-failure callback that logs the failure at information level and adds it to the
    /// current attempt's buffer.
    /// </summary>
    private Action<ApplyFailureMessage> Diagnose(string label) => message =>
    {
        _log.Information(
            "forward apply: {Label} Revit failure sev={Sev} desc=\"{Desc}\" failing=[{Failing}]",
            label, message.Severity, message.Description, string.Join(",", message.FailingElementIds));
        // Logging happens for every occurrence, but NoteFailure keeps only distinct messages, up
        // to the cap.
        NoteFailure(message, _log, label);
    };

    /// <summary>
    /// The four ends of one placement attempt. Only RolledBack carries join ids, and only Refused
    /// carries a finding.
    /// </summary>
    private abstract record PlacementOutcome
    {
        public sealed record Committed(long InstanceId, OpeningSymbolInfo PlacedInfo) : PlacementOutcome;

        /// <summary>
        /// Ids of elements in joins the failure handler could not treat as owned.
        /// </summary>
        public sealed record RolledBack(IReadOnlyList<long> UnownedJoinElementIds) : PlacementOutcome;

        public sealed record Threw(Exception Error) : PlacementOutcome;

        public sealed record Refused(InapplicableIntent Finding) : PlacementOutcome;
    }

    /// <summary>
    /// One ranking pass for a document and command, kept by reference so CandidatesForCreate can
    /// tell whether a preflight result belongs to this create.
    /// </summary>
    private sealed record PreparedOpeningCandidates(
        Autodesk.Revit.DB.Document Document,
        CreateOpeningCommand Command,
        Dictionary<(string, string), FamilySymbol> SymbolsByIdentity,
        IReadOnlyList<OpeningSymbolInfo> Infos,
        OpeningSymbolSelection.HostCompatibleCandidates HostCompatible,
        IReadOnlyList<OpeningSymbolInfo> Ranked,
        OpeningSymbolSelection.DoorEligibility Eligibility);

    /// <summary>
    /// Curtain door symbols keyed by family and type, with their eligibility for filling a cell.
    /// </summary>
    private sealed record CurtainDoorCandidates(
        Dictionary<(string, string), FamilySymbol> Symbols,
        OpeningSymbolSelection.DoorEligibility Eligibility);

    /// <summary>
    /// The type plan with the symbols and ranking it was made from, and whether the authored type
    /// is loaded.
    /// </summary>
    private sealed record SymbolChoice(
        IReadOnlyDictionary<(string, string), FamilySymbol> Symbols,
        IReadOnlyList<OpeningSymbolInfo> Ranked,
        SymbolPlan Plan,
        bool AuthoredTypeLoaded)
    {
        /// <summary>
        /// The FamilySymbol the plan is based on, looked up by family and type name.
        /// </summary>
        public FamilySymbol Base => Symbols[(Plan.Base.FamilyName, Plan.Base.Name)];
    }
}
