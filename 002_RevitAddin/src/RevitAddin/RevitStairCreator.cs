/*
 * Turns a stair command into a Revit stair through a fixed sequence of separate transactions.
 * First an owned stairs type is prepared. Then runs and sketched landings are laid out inside a
 * stairs edit scope. After the scope commits, the riser height and count are pinned and the nosing
 * and riser intent goes onto the stair's own type. Rails are then either copied from a Revit
 * auto-rail along authored paths, or taken from Revit's auto-rails and trimmed off walk-through
 * landings. Findings go to an optional sink, and reads of walls, rail owners and railing types are
 * memoized per pass for the bound document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using Serilog;
using System.Globalization;
using RegenerationFailedException = Autodesk.Revit.Exceptions.RegenerationFailedException;

namespace RevitAddin;

/// <summary>
/// Builds Revit stairs from stair commands: runs and sketched landings inside a
/// stairs edit scope, then the stair&apos;s own type, its rails and the check that
/// its walk-through landings stay clear.
/// </summary>
public sealed class RevitStairCreator
{
    /// <summary>
    /// Spacing SampleRailPath uses along each rail curve. A 1.0 m curve gets ceil(1.0 / 0.3) = 4
    /// samples. A curve of any shorter length still gets one.
    /// </summary>
    private const double RailSampleStepMeters = 0.3;
    /// <summary>
    /// Element kind passed to transaction naming and to the in-place level write.
    /// </summary>
    private const string Noun = "Stair";

    /// <summary>
    /// Stairs this instance created, keyed by element id and unique id together, so a stair only
    /// counts while both still match. ClearSiblingFences deletes rails only of stairs found in this
    /// set.
    /// </summary>
    private readonly HashSet<(long Id, string UniqueId)> _createdStairs = new();
    /// <summary>
    /// Per stair id, the names of the authored rails that stood after that stair's last successful
    /// derived-rail build. BuildStair removes the entry when it starts the stair and sets it again
    /// only when at least one rail was built.
    /// </summary>
    private readonly Dictionary<long, IReadOnlyList<string>> _committedDerivedRailNames = new();
    private readonly ILogger _log;
    /// <summary>
    /// Optional sink; every report goes through a null-conditional call, so without a sink findings
    /// are only logged.
    /// </summary>
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    /// <summary>
    /// Clock that feeds the PhaseTimer each CreateStair call creates.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Wall plan lines of the bound document, built on first read and reused until invalidated by
    /// SetActiveDocument or a written wall.
    /// </summary>
    private readonly PerPassMemo<WallPlanLineIndex> _wallPlanLines;

    /// <summary>
    /// Every stair&apos;s associated railings this pass, bucketed by owning stair.
    /// </summary>
    private readonly PerPassMemo<RailOwnerIndex> _railOwners;

    /// <summary>Every railing type, read once this pass.</summary>
    private readonly PerPassMemo<RevitRailingTypes> _railingTypes;
    /// <summary>
    /// Caps how many names or reasons go into one warning or report. CheckTravelNotObstructed adds
    /// a "(+N more)" count for the rest.
    /// </summary>
    private const int UncoveredRailNamesLogged = 8;

    /// <summary>
    /// The document each memo reads from and BuildStair writes into. While it is null, BuildStair
    /// defers the stair and any memo read throws.
    /// </summary>
    private Document? _activeDocument;
    /// <summary>
    /// Timer of the CreateStair call in progress. It is null outside a call, which turns Lap into a
    /// no-op.
    /// </summary>
    private PhaseTimer? _phases;

    /// <summary>
    /// The logger is required; without a clock, SystemClock is used. Each memo factory reads
    /// _activeDocument only when it builds, so the document can be bound after construction.
    /// </summary>
    public RevitStairCreator(
        ILogger log,
        IInapplicableIntentSink? inapplicableIntents = null,
        IClock? clock = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
        _clock = clock ?? new SystemClock();
        _wallPlanLines = new PerPassMemo<WallPlanLineIndex>(
            () => ReadWallPlanLineIndex(_activeDocument
                ?? throw new InvalidOperationException("No active document to read walls from.")));
        _railOwners = new PerPassMemo<RailOwnerIndex>(
            () => ReadRailOwnerIndex(_activeDocument
                ?? throw new InvalidOperationException("No active document to read stairs from.")));
        _railingTypes = new PerPassMemo<RevitRailingTypes>(
            () => RevitRailingTypes.Read(_activeDocument
                ?? throw new InvalidOperationException("No active document to read railing types from.")));
    }

    /// <summary>
    /// Binds the document the dispatcher currently writes into, and discards every
    /// read of the one it left behind.
    /// </summary>
    public void SetActiveDocument(Document? document)
    {
        // All three memos are dropped even when the same document is bound again, so the next read
        // always rebuilds from the model.
        _activeDocument = document;
        _wallPlanLines.Invalidate();
        _railOwners.Invalidate();
        _railingTypes.Invalidate();
    }

    /// <summary>
    /// The writes this pass committed in <paramref name="doc"/>. A written wall
    /// changes which rails stand wall-flush; a written railing changes which stair
    /// owns which rail.
    /// </summary>
    public void ElementsWritten(Document doc, IEnumerable<long> elementIds)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(elementIds);

        // Ids whose element no longer exists give null from GetElement and set neither flag.
        // Railing types are invalidated only by SetActiveDocument, never here.
        var wallsMoved = false;
        var fencesMoved = false;
        // One wall among the ids drops the whole wall index, and one railing drops the whole owner
        // index; elements of other kinds leave both memos intact.
        foreach (var id in elementIds)
        {
            var element = doc.GetElement(new ElementId(id));
            wallsMoved |= element is Wall;
            fencesMoved |= element is Railing;
        }
        if (wallsMoved)
        {
            _wallPlanLines.Invalidate();
        }
        if (fencesMoved)
        {
            _railOwners.Invalidate();
        }
    }

    /// <summary>
    /// Forgets a created stair by element id, whatever its unique id.
    /// </summary>
    internal void ForgetCreated(long stairId) =>
        _createdStairs.RemoveWhere(created => created.Id == stairId);

    /// <summary>
    /// A stair this creator itself created.
    /// </summary>
    private bool CreatedHere(Element stair) =>
        _createdStairs.Contains((stair.Id.Value, stair.UniqueId));

    /// <summary>
    /// Applies an incremental target to an existing Revit stair. Only the base and
    /// top levels named in <paramref name="fields"/> are written here.
    /// </summary>
    public bool WriteInPlace(
        Document doc,
        Stairs stair,
        CreateStairCommand target,
        IReadOnlyList<ElementField> fields)
    {
        (BuiltInParameter, Level)[] baseLevel = fields.Contains(ElementField.BaseLevel)
            ? [(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM,
                RevitCreatorSupport.ResolveNearestLevel(
                    doc,
                    target.BaseLevelElevationMeters,
                    target.BaseLevelName))]
            : [];
        (BuiltInParameter, Level)[] topLevel = fields.Contains(ElementField.TopLevel)
            ? [(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM,
                RevitCreatorSupport.ResolveNearestLevel(
                    doc,
                    target.TopLevelElevationMeters,
                    target.TopLevelName))]
            : [];
        // A field not named in the list contributes an empty array, so with neither field
        // SetLevels receives an empty list. Each named level is resolved by ResolveNearestLevel
        // from the target's elevation and name. The returned flag is logged as written or refused
        // and handed back unchanged.
        var written = RevitInPlaceWrite.SetLevels(
            stair,
            [.. baseLevel, .. topLevel],
            Noun,
            target.SourceName);
        _log.Debug(
            "forward apply: stair ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            stair.Id.Value,
            target.SourceName,
            string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            written ? "written" : "refused");
        return written;
    }

    /// <summary>
    /// The level a stair&apos;s base or top level parameter binds, or null.
    /// </summary>
    private static long? LevelIdOf(Stairs stair, BuiltInParameter parameter) =>
        RevitCreatorSupport.LevelIdOrNull(stair.get_Parameter(parameter)?.AsElementId());

    /// <summary>
    /// Authored derived-rail names from the latest stair transaction.
    /// </summary>
    public IReadOnlyList<string> CommittedDerivedRailNames(long stairsId) =>
        _committedDerivedRailNames.GetValueOrDefault(stairsId) ?? [];

    /// <summary>
    /// Entry point from <see cref="RevitDispatcher"/>. Returns the created stair&apos;s
    /// ElementId on success, or null on any failure (logged). Failures are non-fatal: a
    /// partially created stair may exist; the next pass can reconcile.
    /// </summary>
    public long? CreateStair(
        CreateStairCommand command,
        Action<long, long, StairFlightIdentity>? stampRun = null)
    {
        // Each call gets its own PhaseTimer, which private steps lap through Lap. The finally
        // block logs its summary and then drops it.
        ArgumentNullException.ThrowIfNull(command);
        _phases = new PhaseTimer(_clock);
        var resultId = default(long?);
        var committed = false;
        try
        {
            // resultId is assigned before returning so the finally block can record the stair's
            // rails and log its id. It stays null when BuildStair reports failure.
            var id = BuildStair(command, stampRun);
            resultId = id;
            return id;
        }
        catch (RegenerationFailedException)
        {
            // The batch&apos;s regeneration conflict, not one of this stair&apos;s
            // failures: hand it to the single owner that rolls back and retries.
            committed = true;
            throw;
        }
        finally
        {
            // The flag is set only on a propagating regeneration failure, which leaves the owner
            // index untouched. On every other path RecordRailOwners runs, and it returns at once
            // for a null id.
            if (!committed)
            {
                RecordRailOwners(resultId);
            }
            _phases.Lap("finish");
            _log.Debug(
                "forward apply: stair {Stair} phases {Phases} (ElementId={ElementId})",
                command.SourceName,
                _phases.Summary(),
                resultId is null ? "none" : resultId.Value.ToString(CultureInfo.InvariantCulture));
            _phases = null;
        }
    }

    /// <summary>Laps the active pass timer; a no-op when there is none.</summary>
    private void Lap(string phase) => _phases?.Lap(phase);

    /// <summary>
    /// Adds a created stair&apos;s railings to the owner index, when this pass
    /// already built one.
    /// </summary>
    private void RecordRailOwners(long? stairsId)
    {
        // A null id means no stair was built, so there is nothing to record.
        if (stairsId is not { } id)
        {
            return;
        }
        // The index is read only where a request actually asked it.
        var owners = _railOwners.BuiltOrNull;
        if (owners is null
            || _activeDocument?.GetElement(new ElementId(id)) is not Stairs stair)
        {
            return;
        }
        // Adds the new stair's railings to an index already built this pass, so later owner
        // lookups see them without re-reading every stair. When no index was built, the next full
        // read picks the stair up from the model.
        owners.Record(id, stair.GetAssociatedRailings().Select(r => r.Value));
    }

    /// <summary>
    /// The document&apos;s default stairs type, or else its lowest-id one.
    /// </summary>
    private static StairsType? ResolveBaseStairsType(Document doc) =>
        doc.GetElement(doc.GetDefaultElementTypeId(
            ElementTypeGroup.StairsType)) as StairsType
        ?? new FilteredElementCollector(doc)
            .OfClass(typeof(StairsType))
            .Cast<StairsType>()
            .OrderBy(type => type.Id.Value)
            .FirstOrDefault();

    /// <summary>
    /// Makes the stair&apos;s own type carry the flights&apos; nosing and riser
    /// intent. Where the type could not be duplicated, the shared type is left
    /// untouched and the intent is reported as inapplicable.
    /// </summary>
    private void ApplyTypeIntent(
        Document doc,
        ElementId stairsId,
        IReadOnlyList<StairFlightData> flights,
        string stairName)
    {
        // When the plan comes back null, the flights carry nothing to write, and no transaction is
        // opened.
        var intent = StairTypeParamPlan.ForFlights(flights);
        if (intent is null)
        {
            return;
        }
        // Both the built stair and its current type must resolve. The current type is the base
        // that ResolveStairsType reuses a minted copy of or duplicates.
        if (doc.GetElement(stairsId) is not Stairs built
            || doc.GetElement(built.GetTypeId()) is not StairsType baseType)
        {
            _log.Warning(
                "forward apply: stair {Stair} has no resolvable StairsType; skipping nosing/riser type params",
                stairName);
            return;
        }
        try
        {
            // Runs in its own transaction after the edit scope has committed. The stairs failure
            // handler preprocesses failures, and any failures are cleared if the transaction rolls
            // back.
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, stairName));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);

            // A shared stairs type is never repointed, so its run type is used as it stands and
            // counts as not owned. Whether parameters are written depends on the run type's
            // ownership.
            var (stairsType, stairsTypeOwned) = ResolveStairsType(doc, baseType, stairName);
            var (runType, runTypeOwned) = stairsTypeOwned
                ? ResolveRunType(doc, stairsType, stairName)
                : (doc.GetElement(stairsType.RunType) as StairsRunType, false);
            // A null run type means the stairs type points at no run type. Rolling back also
            // discards any stairs type duplicated just above.
            if (runType is null)
            {
                _log.Warning(
                    "forward apply: stair {Stair} type {Type} has no resolvable StairsRunType; skipping nosing/riser type params",
                    stairName,
                    stairsType.Name);
                tx.RollBack();
                return;
            }
            // When the stairs type could not be duplicated it is the stair's current type, so the
            // stair is only re-typed onto an owned one.
            if (built.GetTypeId() != stairsType.Id)
            {
                built.ChangeTypeId(stairsType.Id);
            }
            // Conflicts between flights are only logged; the plan's single values are written
            // regardless.
            foreach (var conflict in intent.ConflictWarnings)
            {
                _log.Warning(
                    "forward apply: stair {Stair} multi-flight conflict: {Warning}",
                    stairName,
                    conflict);
            }
            // Writes go only to an owned run type. Without one, each intent that has a value is
            // logged and reported as inapplicable, and the shared run type stays as it is.
            if (runTypeOwned)
            {
                ApplyNosingProjection(runType, intent.NosingProjectionMeters, stairName);
                ApplyRiserKind(runType, intent.RiserKind, stairName);
            }
            else
            {
                if (intent.NosingProjectionMeters.HasValue)
                {
                    _log.Warning(
                        "forward apply: stair {Stair} duplication failed; nosing_projection intent cannot be applied without mutating shared type",
                        stairName);
                    _inapplicableIntents?.Report(StairTypeParamPlan
                        .UnsupportedFieldInapplicableIntent(
                            stairName,
                            "nosing_projection",
                            $"{intent.NosingProjectionMeters} m"));
                }
                if (intent.RiserKind is not null)
                {
                    _log.Warning(
                        "forward apply: stair {Stair} duplication failed; riser_kind intent cannot be applied without mutating shared type",
                        stairName);
                    _inapplicableIntents?.Report(StairTypeParamPlan
                        .UnsupportedFieldInapplicableIntent(
                            stairName,
                            "riser_kind",
                            intent.RiserKind));
                }
            }

            // A status other than Committed undoes any duplicated type and any written parameter.
            // It is logged but not reported to the sink.
            var status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning(
                    "forward apply: stair {Stair} type params not committed (status={Status})",
                    stairName,
                    status);
            }
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            // Any failure other than a regeneration failure ends the type intent for this stair
            // without failing the build.
            _log.Error(ex,
                "forward apply: stair {Stair} nosing/riser type-param apply failed",
                stairName);
        }
    }

    /// <summary>
    /// Sets the nosing length on the stair&apos;s own run type, or reports that it
    /// cannot be applied.
    /// </summary>
    private void ApplyNosingProjection(
        StairsRunType runType,
        double? nosingProjectionMeters,
        string stairName)
    {
        // A null projection carries no nosing intent, so nothing is written or reported.
        if (nosingProjectionMeters is not { } projectionMeters)
        {
            return;
        }
        var parameter = runType.get_Parameter(
            BuiltInParameter.STAIRS_TRISERTYPE_NOSING_LENGTH);
        // A missing or read-only parameter turns the intent into a cannot-apply finding, and the
        // run type stays unchanged.
        if (parameter is null || parameter.IsReadOnly)
        {
            _log.Warning(
                "forward apply: stair {Stair} run type {Type} has no writable nosing-length param; reporting cannot-apply",
                stairName,
                runType.Name);
            _inapplicableIntents?.Report(StairTypeParamPlan
                .UnsupportedFieldInapplicableIntent(
                    stairName,
                    "nosing_projection",
                    $"{projectionMeters} m"));
            return;
        }
        // The value is converted from meters to Revit's internal feet. ReportClean then clears any
        // earlier cannot-apply finding for nosing_projection on this stair.
        parameter.Set(Feet(projectionMeters));
        _inapplicableIntents?.ReportClean(
            stairName,
            "nosing_projection");
        _log.Debug(
            "forward apply: set nosing_projection={Meters}m on stair {Stair} run type {Type}",
            projectionMeters,
            stairName,
            runType.Name);
    }

    /// <summary>
    /// Sets whether the stair&apos;s own run type has risers and whether they slant,
    /// or reports that it cannot be applied.
    /// </summary>
    private void ApplyRiserKind(
        StairsRunType runType,
        string? riserKind,
        string stairName)
    {
        // A null kind carries no riser intent, so nothing is written or reported.
        if (riserKind is null)
        {
            return;
        }
        var risers = runType.get_Parameter(BuiltInParameter.STAIRS_TRISERTYPE_RISER);
        if (risers is null || risers.IsReadOnly)
        {
            _log.Warning(
                "forward apply: stair {Stair} run type {Type} has no writable risers-present param; reporting cannot-apply",
                stairName,
                runType.Name);
            _inapplicableIntents?.Report(StairTypeParamPlan
                .UnsupportedFieldInapplicableIntent(stairName, "riser_kind", riserKind));
            return;
        }
        // The presence flag is written for every kind. The slant parameter is set to 1 only when
        // the kind asks for slanted risers; for other kinds it is left as it stands and is never
        // cleared.
        risers.Set(RevitBooleanEncoding.ToParameterInteger(StairTypeParamPlan.RisersPresent(riserKind)));
        if (StairTypeParamPlan.RisersSlanted(riserKind))
        {
            var slanted = runType.get_Parameter(BuiltInParameter.STAIRS_TRISERTYPE_RISER_STYLE);
            if (slanted is null || slanted.IsReadOnly)
            {
                _log.Warning(
                    "forward apply: stair {Stair} run type {Type} has no writable slanted-riser param; risers on, slant not applied",
                    stairName,
                    runType.Name);
                // Risers stay written. The return skips ReportClean, so the undercut finding
                // stands for this pass.
                _inapplicableIntents?.Report(StairTypeParamPlan.UndercutSlantInapplicableIntent(stairName));
                return;
            }
            slanted.Set(1);
        }
        _inapplicableIntents?.ReportClean(stairName, "riser_kind");
        _log.Debug(
            "forward apply: set riser_kind={RiserKind} on stair {Stair} run type {Type}",
            riserKind,
            stairName,
            runType.Name);
    }

    /// <summary>
    /// Adds a guard along every bare stringer side of each straight flight, copied
    /// from the stair&apos;s first railing and draped on the flight it guards.
    /// </summary>
    private void AddInnerEdgeGuards(
        Document doc,
        Stairs stair,
        CreateStairCommand command,
        IReadOnlyList<ElementId> doomedFenceRails)
    {
        // Spiral flights and one-riser flights get no guard here.
        var flights = command.Flights.Where(f => f.IsStraight && f.RiserCount > 1).ToList();
        if (flights.Count == 0)
        {
            return;
        }
        // The first associated railing is the copy donor. With none, no guard can be copied and
        // the method adds nothing.
        var donorId = stair.GetAssociatedRailings().FirstOrDefault();
        if (donorId is null || donorId == ElementId.InvalidElementId)
        {
            return;
        }
        // Paths of the rails about to be deleted are left out of the coverage set, so a side that
        // only they cover still counts as bare.
        var doomed = doomedFenceRails.Select(i => i.Value).ToHashSet();
        var railPaths = new List<IReadOnlyList<PointXY>>();
        foreach (var railId in stair.GetAssociatedRailings())
        {
            if (!doomed.Contains(railId.Value) && doc.GetElement(railId) is Railing railing)
            {
                railPaths.Add(SampleRailPath(railing));
            }
        }
        // TryAdd keeps the first span when Spans yields the same flight more than once.
        var spans = new Dictionary<StairFlightData, FlightSpan>();
        foreach (var span in StairChains.Spans(command))
        {
            spans.TryAdd(span.Flight, span);
        }
        var failures = new List<string>();
        foreach (var flight in flights)
        {
            // Each boundary side carries a start, an end and an inward nudge in meters.
            foreach (var side in RailSidePlan.StairRunBoundaries(flight, 0.05))
            {
                try
                {
                    // A side already followed by a sampled rail path needs no guard.
                    if (RailSidePlan.EdgeIsAlreadyRailed(side.Start, side.End, railPaths))
                    {
                        _log.Verbose(
                            "forward apply: stair {Stair} side ({X0:F3},{Y0:F3})->({X1:F3},{Y1:F3}) is already railed; no flight-side guard added",
                            command.SourceName,
                            side.Start.X,
                            side.Start.Y,
                            side.End.X,
                            side.End.Y);
                        continue;
                    }
                    // The nudge shifts both ends inward before the conversion to feet. The plan
                    // path lies at Z 0; its height is judged after the drape against the flight's
                    // walking line.
                    var start = new XYZ(
                        Feet(side.Start.X + side.NudgeInward.X),
                        Feet(side.Start.Y + side.NudgeInward.Y),
                        0);
                    var end = new XYZ(
                        Feet(side.End.X + side.NudgeInward.X),
                        Feet(side.End.Y + side.NudgeInward.Y),
                        0);
                    var planPath = new CurveLoop();
                    planPath.Append(Line.CreateBound(start, end));
                    var label = FormattableString.Invariant(
                        $"flight-side guard ({side.Start.X:F3},{side.Start.Y:F3})->({side.End.X:F3},{side.End.Y:F3})");
                    // MintHostedRail copies the donor onto this path, regenerates, and deletes the
                    // copy when its drape misses the flight's span. It writes into the caller's
                    // open transaction, since this method opens none of its own.
                    var mint = MintHostedRail(
                        doc,
                        donorId,
                        planPath,
                        null,
                        HostedRailDrape.Of(spans[flight]),
                        command.SourceName,
                        label);
                    if (mint.Standing is not { } guard)
                    {
                        failures.Add(label + ": " + mint.Failure);
                        continue;
                    }
                    // A guard that stands joins the coverage set, so a later side it already
                    // follows is skipped.
                    railPaths.Add(SampleRailPath(guard));
                }
                catch (Exception ex) when (ex is not RegenerationFailedException)
                {
                    // An exception on one side is recorded with that side's coordinates, and the
                    // loop goes on with the next side.
                    failures.Add(FormattableString.Invariant(
                        $"({side.Start.X:F3},{side.Start.Y:F3})->({side.End.X:F3},{side.End.Y:F3}): {ex.Message}"));
                }
            }
        }
        // All failures become one warning that lists at most UncoveredRailNamesLogged reasons,
        // plus one high-severity finding for the stair.
        if (failures.Count > 0)
        {
            _log.Warning(
                "forward apply: stair {Stair} left {Count} flight side(s) without the guard they need: {Reasons}",
                command.SourceName,
                failures.Count,
                string.Join("; ", failures.Take(UncoveredRailNamesLogged)));
            _inapplicableIntents?.Report(new InapplicableIntent(
                command.SourceName,
                "flight-side guards",
                "a guard along every bare stringer side of every straight flight",
                $"{failures.Count} side(s) carry no guard",
                "Revit refused the copied railing, or its drape landed off the flight it guards and it was removed (see the log for each side)",
                "high"));
        }
    }

    /// <summary>
    /// Reports the authored rails that Revit&apos;s auto-rails on the stair do not cover.
    /// </summary>
    private void ReportUncoveredHostedRails(
        Document doc,
        ElementId stairsId,
        CreateStairCommand command,
        IReadOnlyList<ElementId> doomedFenceRails)
    {
        // Without authored rails there is nothing to cover. A stair id that no longer resolves
        // also ends the check.
        if (command.HostedRails.Count == 0 || doc.GetElement(stairsId) is not Stairs stair)
        {
            return;
        }
        try
        {
            // Rails deferred for deletion are excluded, so coverage is judged as the stair will
            // stand once they are gone.
            var doomed = doomedFenceRails.Select(i => i.Value).ToHashSet();
            var boxes = new List<StairRailCoverage.RailBox>();
            foreach (var railId in stair.GetAssociatedRailings())
            {
                if (doomed.Contains(railId.Value) || doc.GetElement(railId) is not Railing railing)
                {
                    continue;
                }
                // A railing Revit gives no bounding box for simply adds no coverage.
                var box = railing.get_BoundingBox(null);
                if (box is not null)
                {
                    boxes.Add(new StairRailCoverage.RailBox(
                        Meters(box.Min.X),
                        Meters(box.Min.Y),
                        Meters(box.Min.Z),
                        Meters(box.Max.X),
                        Meters(box.Max.Y),
                        Meters(box.Max.Z)));
                }
            }
            // Coverage is tested against axis-aligned boxes in meters, not against the rails'
            // actual paths.
            var uncovered = StairRailCoverage.Uncovered(command.HostedRails, boxes);
            if (uncovered.Count == 0)
            {
                _log.Debug(
                    "forward apply: stair {Stair} — Revit's auto-rails cover all {Count} authored rail(s)",
                    command.SourceName,
                    command.HostedRails.Count);
                return;
            }
            _log.Warning(
                "forward apply: stair {Stair} — {Count} of {Total} authored rail(s) are NOT covered by Revit's auto-rails ({Names}); the stair keeps Revit's rails only",
                command.SourceName,
                uncovered.Count,
                command.HostedRails.Count,
                string.Join(", ", uncovered.Take(UncoveredRailNamesLogged).Select(r => r.SourceName)));
            _inapplicableIntents?.Report(new InapplicableIntent(
                command.SourceName,
                "railings",
                $"a guard along {command.HostedRails.Count} authored edge(s)",
                $"{uncovered.Count} edge(s) carry no rail",
                "a stair's rails are Revit's own auto-rails, which follow the run chain and do not reach every authored edge",
                "high"));
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: rail-coverage report failed for {Stair} (non-fatal)", command.SourceName);
        }
    }

    /// <summary>
    /// Re-types the stair&apos;s rails that run along a wall to the document&apos;s
    /// handrail-height railing type.
    /// </summary>
    private void RetypeWallFlushRailsToHandrail(
        Document doc,
        ElementId stairsId,
        Level baseLevel,
        Level topLevel,
        string stairName)
    {
        if (doc.GetElement(stairsId) is not Stairs stair)
        {
            return;
        }
        try
        {
            // The memo serves only the bound document; any other document gets a fresh read. Index
            // Z ranges come from wall boxes in Revit feet, which is why the level elevations are
            // passed in feet.
            var walls = (ReferenceEquals(doc, _activeDocument) ? _wallPlanLines.Value : ReadWallPlanLineIndex(doc))
                .Overlapping(RevitLevelElevation.ProjectFeet(baseLevel), RevitLevelElevation.ProjectFeet(topLevel));
            if (walls.Count == 0)
            {
                return;
            }
            var wallFlush = new List<Railing>();
            foreach (var railId in stair.GetAssociatedRailings())
            {
                // Each rail's sampled plan path is classified against the walls overlapping the
                // stair's height range.
                if (doc.GetElement(railId) is Railing railing
                    && RailSidePlan.Classify(SampleRailPath(railing), walls) == RailSideKind.WallFlush)
                {
                    wallFlush.Add(railing);
                }
            }
            if (wallFlush.Count == 0)
            {
                return;
            }
            // Railing types are read fresh from this document here rather than from the per-pass
            // memo.
            var handrailType = RevitRailingTypes.Read(doc).WallFlushHandrail();
            if (handrailType is null)
            {
                _log.Debug(
                    "forward apply: {Count} wall-flush railing(s) on {Stair}; no handrail-height railing type in document; keeping guard type",
                    wallFlush.Count,
                    stairName);
                return;
            }
            var handrailTypeId = handrailType.Id;
            var handrailTypeName = handrailType.Name;
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, stairName + " handrails"));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            foreach (var railing in wallFlush)
            {
                // A rail already on the handrail type is skipped, so a repeated pass changes
                // nothing.
                if (railing.GetTypeId() == handrailTypeId)
                {
                    continue;
                }
                railing.ChangeTypeId(handrailTypeId);
                _log.Debug(
                    "forward apply: railing {Id} on {Stair} is wall-flush; re-typed to handrail type {Type}",
                    railing.Id.Value,
                    stairName,
                    handrailTypeName);
            }
            // The commit status is not checked. A failure surfaces only through the exception
            // handler below.
            tx.Commit();
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: wall-flush handrail re-type failed for {Stair} (non-fatal)", stairName);
        }
    }

    /// <summary>
    /// Plan points along a railing&apos;s path, one per sample step of each curve.
    /// </summary>
    private static IReadOnlyList<PointXY> SampleRailPath(Railing railing)
    {
        var points = new List<PointXY>();
        foreach (var curve in railing.GetPath())
        {
            // Samples sit in the middle of equal parameter slices and never on the ends. Four
            // samples fall at normalized parameters 0.125, 0.375, 0.625 and 0.875.
            var samples = Math.Max(1, (int)Math.Ceiling(Meters(curve.Length) / RailSampleStepMeters));
            for (var i = 0; i < samples; i++)
            {
                var point = curve.Evaluate((i + 0.5) / samples, true);
                points.Add(new PointXY(Meters(point.X), Meters(point.Y)));
            }
        }
        return points;
    }

    /// <summary>
    /// Indexes every wall that has both a location curve and a bounding box; other walls are left
    /// out. Each curve is tessellated and consecutive points become plan segments in meters. The
    /// wall box supplies the height range, kept in Revit feet. A curve tessellated into n points
    /// yields n − 1 segments.
    /// </summary>
    private static WallPlanLineIndex ReadWallPlanLineIndex(Document doc)
    {
        var entries = new List<WallPlanLineIndex.Entry>();
        foreach (var wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
        {
            if (wall.Location is not LocationCurve location || location.Curve is null)
            {
                continue;
            }
            var box = wall.get_BoundingBox(null);
            if (box is null)
            {
                continue;
            }
            var points = location.Curve.Tessellate();
            var lines = new List<WallLineXY>();
            for (var i = 1; i < points.Count; i++)
            {
                lines.Add(new WallLineXY(
                    new PointXY(Meters(points[i - 1].X), Meters(points[i - 1].Y)),
                    new PointXY(Meters(points[i].X), Meters(points[i].Y))));
            }
            entries.Add(new WallPlanLineIndex.Entry(box.Min.Z, box.Max.Z, lines));
        }
        return new WallPlanLineIndex(entries);
    }

    /// <summary>
    /// Gives a stair that has no railing yet Revit&apos;s default stair railing.
    /// </summary>
    private void AutoCreateHostedRailings(Document doc, ElementId stairsId, string stairName)
    {
        // Any associated railing, of whatever type, counts as already railed, and nothing is
        // created.
        if (doc.GetElement(stairsId) is Stairs stair && stair.GetAssociatedRailings().Count > 0)
        {
            _log.Debug(
                "forward apply: stair {Stair} already has {Count} Revit auto-railing(s); no explicit host-rail needed",
                stairName,
                stair.GetAssociatedRailings().Count);
            return;
        }
        // The document's default stair railing type. When none is set, the stair is left without
        // rails and only a warning is logged.
        var railingTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.StairsRailingType);
        if (railingTypeId == ElementId.InvalidElementId)
        {
            _log.Warning("forward apply: no default stair railing type in document; stair {Stair} left without auto-rails", stairName);
            return;
        }
        try
        {
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, stairName + " rails"));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            // Hosts new railings on the stair at the stringer position. This runs after the edit
            // scope has committed.
            Railing.Create(doc, stairsId, railingTypeId, RailingPlacementPosition.Stringer);
            var status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning(
                    "forward apply: stair {Stair} auto-rails not committed (status={Status})",
                    stairName,
                    status);
            }
            else
            {
                _log.Debug("forward apply: created host-based auto-rails on stair {Stair}", stairName);
            }
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: stair {Stair} auto-rail creation failed (non-fatal)", stairName);
        }
    }

    /// <summary>
    /// Duplicates a stairs type for this stair and sets its riser, tread and landing
    /// layout before the stair is laid out. Returns the invalid id where no type of
    /// its own could be prepared.
    /// </summary>
    private ElementId PrepareOwnedStairType(
        Document doc,
        IReadOnlyList<StairFlightData> flights,
        IReadOnlyList<StairLandingData> landings,
        double stairRiseFeet,
        string stairName)
    {
        // Falls back to the lowest-id stairs type when the document has no default. With no stairs
        // type at all, the stair keeps the edit scope's type.
        var baseType = ResolveBaseStairsType(doc);
        if (baseType is null)
        {
            _log.Warning("forward apply: no StairsType in document; stair {Stair} keeps default layout params", stairName);
            return ElementId.InvalidElementId;
        }
        try
        {
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, stairName + " type"));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            // Reuses a type minted earlier under this stair's name when one exists. A shared type
            // is never modified: the rollback leaves the document as it was, and the invalid id
            // tells BuildStair to keep the current type.
            var (stairsType, owned) = ResolveStairsType(doc, baseType, stairName);
            if (!owned)
            {
                tx.RollBack();
                return ElementId.InvalidElementId;
            }
            var totalRisers = flights.Sum(f => f.RiserCount);
            if (totalRisers > 0)
            {
                // Uniform riser split of the whole rise. A 10 ft rise over 16 risers needs 0.625
                // ft. A type capped at 0.6 ft is raised to 0.625 ft plus 0.001 m, so the cap ends
                // slightly above the required riser.
                var riserFeet = stairRiseFeet / totalRisers;
                if (stairsType.MaxRiserHeight < riserFeet)
                {
                    stairsType.MaxRiserHeight = riserFeet + Feet(0.001);
                }
            }
            // Straight flights count only when they author a positive tread depth. Spiral flights
            // always go through RequiredTreadDepthMeters, and any non-positive result is dropped.
            var treadDepths = flights
                .Where(f => f.TreadDepthMeters > 0 || !f.IsStraight)
                .Select(StairTypeParamPlan.RequiredTreadDepthMeters)
                .Where(t => t > 0)
                .ToArray();
            if (treadDepths.Length != 0)
            {
                var min = treadDepths.Min();
                var max = treadDepths.Max();
                // Depths of 0.28 m and 0.30 m differ by more than 0.001 m and draw a warning. The
                // type then takes 0.28 m as its minimum tread depth.
                if (max - min > 0.001)
                {
                    _log.Warning(
                        "forward apply: stair {Stair} flights need differing layout tread depths ({Min:F3}m..{Max:F3}m); using the min — treads may outnumber some flights' intent",
                        stairName,
                        min,
                        max);
                }
                stairsType.MinTreadDepth = Feet(min);
            }
            // Opens a sub-transaction inside this transaction. A landing type it cannot take rolls
            // back alone, without undoing the riser and tread settings.
            ApplyLandingThickness(doc, stairsType, landings, stairName);
            tx.Commit();
            _log.Debug(
                "forward apply: prepared owned stair type {Type} for {Stair} (maxRiserMeters={MaxRiser:F4}, minTreadMeters={MinTread:F4})",
                stairsType.Name,
                stairName,
                Meters(stairsType.MaxRiserHeight),
                Meters(stairsType.MinTreadDepth));
            // The id of an owned type, which BuildStair re-types the stair onto inside the edit
            // scope.
            return stairsType.Id;
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            // An exception here also yields the invalid id, so the stair proceeds on the type the
            // scope gives it.
            _log.Warning(ex, "forward apply: could not prepare owned stair type for {Stair} (non-fatal)", stairName);
            return ElementId.InvalidElementId;
        }
    }

    /// <summary>
    /// This stair&apos;s own stairs type: the one already minted under its name, or a
    /// fresh duplicate of <paramref name="baseType"/>. The flag is false where
    /// duplication failed and the shared type comes back.
    /// </summary>
    private (StairsType Type, bool Owned) ResolveStairsType(
        Document doc,
        StairsType baseType,
        string stairName)
    {
        // The name is derived from the base type's name and the stair name. A later pass for the
        // same stair finds this type and reuses it instead of duplicating again.
        var minted = StairTypeParamPlan.DuplicateTypeName(baseType.Name, stairName);
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(StairsType))
            .Cast<StairsType>()
            .FirstOrDefault(t => t.Name == minted);
        // A type found under the minted name counts as owned, whoever last changed it.
        if (existing is not null)
        {
            return (existing, true);
        }
        try
        {
            // Duplicate writes to the document, so every caller must already hold an open
            // transaction. The stamp marks the copy as a minted type.
            var duplicate = (StairsType)baseType.Duplicate(minted);
            RevitMintedTypeStamp.Mark(duplicate);
            return (duplicate, true);
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex,
                "forward apply: could not duplicate stairs type {Base} as {Name} ({Stair}); keeping type as-is",
                baseType.Name,
                minted,
                stairName);
            // The base type comes back with the flag false. Callers then must not change it,
            // because other stairs may share it.
            return (baseType, false);
        }
    }

    /// <summary>
    /// This stair&apos;s own run type, bound to <paramref name="stairsType"/>. The flag
    /// is false where duplication failed and the shared run type comes back.
    /// </summary>
    private (StairsRunType? Type, bool Owned) ResolveRunType(
        Document doc,
        StairsType stairsType,
        string stairName)
    {
        // A stairs type that points at no run type yields null, and ApplyTypeIntent then rolls its
        // transaction back.
        if (doc.GetElement(stairsType.RunType) is not StairsRunType baseRunType)
        {
            return (null, false);
        }
        var minted = StairTypeParamPlan.DuplicateTypeName(baseRunType.Name, stairName);
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(StairsRunType))
            .Cast<StairsRunType>()
            .FirstOrDefault(t => t.Name == minted);
        if (existing is not null)
        {
            // A run type found under the minted name is reused, and the stairs type is repointed
            // at it only when it is not already pointing there.
            if (stairsType.RunType != existing.Id)
            {
                stairsType.RunType = existing.Id;
            }
            return (existing, true);
        }
        try
        {
            // The fresh copy is stamped as minted and bound to the stairs type. Only that owned
            // stairs type is ever repointed this way.
            var duplicate = (StairsRunType)baseRunType.Duplicate(minted);
            RevitMintedTypeStamp.Mark(duplicate);
            stairsType.RunType = duplicate.Id;
            return (duplicate, true);
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex,
                "forward apply: could not duplicate stairs run type {Base} as {Name} ({Stair}); keeping run type as-is",
                baseRunType.Name,
                minted,
                stairName);
            return (baseRunType, false);
        }
    }

    /// <summary>
    /// Lays out the whole stair and then runs every post-commit step in order: riser pins, type
    /// intent, rails, step-off trims and ownership marks. Returns the stair id, or null when there
    /// is no document, a level is missing, the levels are inverted, no flight is viable, the inner
    /// commit fails, Revit discarded the stair, or an exception occurred. Regeneration failures
    /// propagate instead.
    /// </summary>
    private long? BuildStair(
        CreateStairCommand command,
        Action<long, long, StairFlightIdentity>? stampRun)
    {
        var doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring stair {Stair}", command.SourceName);
            return null;
        }
        // Both levels are matched by elevation and name. Either one missing ends the build before
        // anything is written.
        var baseLevel = RevitCreatorSupport.ResolveNearestLevel(doc, command.BaseLevelElevationMeters, command.BaseLevelName);
        var topLevel = RevitCreatorSupport.ResolveNearestLevel(doc, command.TopLevelElevationMeters, command.TopLevelName);
        if (baseLevel is null || topLevel is null)
        {
            _log.Warning("forward apply: no base/top Level for stair {Stair}", command.SourceName);
            return null;
        }
        // Elevations are compared as projected by RevitLevelElevation. Equal levels are rejected
        // as well as inverted ones.
        if (RevitLevelElevation.ProjectFeet(topLevel) <= RevitLevelElevation.ProjectFeet(baseLevel))
        {
            _log.Warning(
                "forward apply: stair {Stair} top level ({TopName} @ {TopElev}ft) is not above base level ({BaseName} @ {BaseElev}ft) — missing intermediate level?",
                command.SourceName,
                topLevel.Name,
                RevitLevelElevation.ProjectFeet(topLevel),
                baseLevel.Name,
                RevitLevelElevation.ProjectFeet(baseLevel));
            return null;
        }
        // Zero-riser flights are dropped before layout. The layout receives both the authored base
        // elevation and the Revit base level's elevation in meters.
        var flights = StairRunLayout.OnRevitBase(
            command.Flights.Where(f => f.RiserCount > 0).ToList(),
            command.BaseLevelElevationMeters,
            RevitLevelElevation.ProjectMeters(baseLevel));
        if (flights.Count == 0)
        {
            _log.Warning("forward apply: no viable flights for stair {Stair}; skipping", command.SourceName);
            return null;
        }
        var droppedFlights = new List<StairFlightData>();
        var landingIds = new List<(ElementId Id, int Index)>();
        var runIdentities = new List<(ElementId Id, StairFlightIdentity Identity)>();
        try
        {
            // The rise is taken from the Revit levels, not from the command.
            var riseFeet = RevitLevelElevation.ProjectFeet(topLevel) - RevitLevelElevation.ProjectFeet(baseLevel);
            var totalRisers = flights.Sum(f => f.RiserCount);
            // The owned type is prepared in its own transaction before the edit scope opens. An
            // invalid id means the stair keeps whatever type the scope gives it.
            var ownedTypeId = PrepareOwnedStairType(doc, flights, command.Landings, riseFeet, command.SourceName);
            Lap("type");
            using var scope = RevitDocumentWriteGuard.NewStairsEditScope(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName));
            // Starting the scope creates the stair element, so its id is known from here on. Rail
            // names recorded from an earlier build of this id are cleared.
            var stairsId = scope.Start(baseLevel.Id, topLevel.Id);
            _committedDerivedRailNames.Remove(stairsId.Value);
            using (var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName)))
            {
                tx.Start();
                var options = tx.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new StairsFailureHandler());
                options.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(options);
                // The re-type and the riser count are tried before any run is created. If either
                // throws, the warning is logged and the build goes on; EnsureTypeAllowsRiserHeight
                // and PinDesiredRiserCount apply them again after commit.
                if (doc.GetElement(stairsId) is Stairs editing)
                {
                    if (ownedTypeId != ElementId.InvalidElementId && editing.GetTypeId() != ownedTypeId)
                    {
                        try
                        {
                            editing.ChangeTypeId(ownedTypeId);
                        }
                        catch (Exception ex) when (ex is not RegenerationFailedException)
                        {
                            _log.Warning(ex,
                                "forward apply: could not re-type {Stair} to its owned stair type in edit mode (will converge post-commit)",
                                command.SourceName);
                        }
                    }
                    if (totalRisers > 0)
                    {
                        try
                        {
                            editing.DesiredRisersNumber = totalRisers;
                        }
                        catch (Exception ex) when (ex is not RegenerationFailedException)
                        {
                            _log.Warning(ex,
                                "forward apply: could not pre-set DesiredRisersNumber={Desired} for {Stair} (will pin post-commit)",
                                totalRisers,
                                command.SourceName);
                        }
                    }
                }
                // A straight flight with no plan extent yields null and is kept for
                // ReportDroppedFlights. Only runs whose flight carries an identity are stamped
                // later.
                foreach (var flight in flights)
                {
                    var run = flight.IsStraight
                        ? CreateStraightRun(doc, stairsId, flight, command.SourceName)
                        : CreateSpiralRun(doc, stairsId, flight, riseFeet, command.SourceName);
                    if (run is null)
                    {
                        droppedFlights.Add(flight);
                    }
                    else if (flight.Identity is { } identity)
                    {
                        runIdentities.Add((run.Id, identity));
                    }
                }
                Lap("runs");
                // Each landing keeps its command index, so later thickness findings name
                // landings[index]. A skipped landing simply leaves a gap in the list.
                for (var index = 0; index < command.Landings.Count; index++)
                {
                    var landing = CreateLanding(doc, stairsId, command.Landings[index], command.BaseLevelElevationMeters, command.SourceName);
                    if (landing is not null)
                    {
                        landingIds.Add((landing.Id, index));
                    }
                }
                Lap("landings");
                var status = tx.Commit();
                Lap("inner_commit");
                // When the inner transaction does not commit, the method returns null without
                // committing the edit scope.
                if (status != TransactionStatus.Committed)
                {
                    _log.Warning(
                        "forward apply: stair {Stair} runs not committed (status={Status}); canceling",
                        command.SourceName,
                        status);
                    return null;
                }
            }
            // Commits the edit scope under a fresh stairs failure handler. Only after this do the
            // stair's runs and landings exist outside edit mode.
            RevitDocumentWriteGuard.CommitOwnEditScope(scope, new StairsFailureHandler());
            Lap("scope_commit");
            _log.Debug(
                "forward apply: created stair ElementId={ElementId} for entity={Name}",
                stairsId.Value,
                command.SourceName);
            // Total risers is always positive here, because zero-riser flights were filtered and
            // at least one flight remained. The check still guards the division.
            if (totalRisers > 0)
            {
                EnsureTypeAllowsRiserHeight(doc, stairsId, riseFeet / totalRisers, command.SourceName);
            }
            PinDesiredRiserCount(doc, stairsId, totalRisers, command.SourceName);
            LogStairPlacementDiagnostic(doc, stairsId, topLevel, command.SourceName);
            ApplyTypeIntent(doc, stairsId, flights, command.SourceName);
            Lap("post_commit_pins");
            // Derived rails replace Revit's auto-rails, and their travel check runs without
            // sibling clearing. Otherwise Revit's own rails are built, trimmed and checked with
            // sibling clearing.
            IReadOnlyList<string> derivedRailNames = command.RailsDerived
                ? MaterializeDerivedRails(doc, stairsId, command)
                : Array.Empty<string>();
            if (command.RailsDerived)
            {
                CheckTravelNotObstructed(doc, stairsId, command, StairTravelScope.WalkThroughs(command), false);
                Lap("travel_check");
            }
            else
            {
                BuildRevitsOwnRails(doc, stairsId, command, baseLevel, topLevel);
            }
            TrimSpiralRailsAtStepOff(doc, stairsId, command);
            MarkTheStairsRails(doc, stairsId, command.SourceName);
            // Revit can discard a stair with no run or landing on commit. The id is then checked
            // only after every post-commit step has run.
            if (doc.GetElement(stairsId) is not Stairs)
            {
                _log.Warning(
                    "forward apply: stair {Stair} was DISCARDED by Revit on commit (no run or landing was laid out); reporting a failed apply rather than binding to ElementId={ElementId}",
                    command.SourceName,
                    stairsId.Value);
                return null;
            }
            ReportDroppedFlights(droppedFlights, command.SourceName);
            // The construction method of the stair's current type decides whether a landing
            // thickness mismatch is judged as assembled.
            var assembled = doc.GetElement(doc.GetElement(stairsId).GetTypeId()) is StairsType builtType
                && IsAssembled(builtType);
            foreach (var (landingId, index) in landingIds)
            {
                if (doc.GetElement(landingId) is not StairsLanding landing)
                {
                    continue;
                }
                // Compares each created landing's authored thickness with the thickness Revit gave
                // it. A mismatch is reported; a match clears the earlier finding for that index.
                var finding = StairTypeParamPlan.LandingThicknessMismatch(
                    command.SourceName,
                    index,
                    command.Landings[index].ThicknessMeters,
                    Meters(landing.Thickness),
                    assembled);
                if (finding is not null)
                {
                    _inapplicableIntents?.Report(finding);
                }
                else
                {
                    _inapplicableIntents?.ReportClean(command.SourceName, $"landings[{index}].thickness");
                }
            }
            // A run is stamped only when it still exists after every post-commit step and the
            // caller supplied a stamp callback.
            foreach (var (runId, identity) in runIdentities)
            {
                if (doc.GetElement(runId) is StairsRun && stampRun is not null)
                {
                    stampRun(stairsId.Value, runId.Value, identity);
                }
            }
            // The stair is recorded as created here only at the very end, so a failed build never
            // makes its rails eligible for sibling clearing.
            var created = doc.GetElement(stairsId);
            if (created is not null)
            {
                _createdStairs.Add((created.Id.Value, created.UniqueId));
            }
            // An empty list leaves no entry, so CommittedDerivedRailNames then returns an empty
            // list for this stair.
            if (derivedRailNames.Count > 0)
            {
                _committedDerivedRailNames[stairsId.Value] = derivedRailNames;
            }
            return stairsId.Value;
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            // A partially built stair may remain. The null result leaves reconciling it to the
            // next pass.
            _log.Error(ex, "forward apply: stair creation failed for {Stair}", command.SourceName);
            return null;
        }
    }

    /// <summary>
    /// Revit&apos;s own auto-rails: created, trimmed off the walk-through landings,
    /// re-typed along walls, then checked for a clear way through.
    /// </summary>
    private void BuildRevitsOwnRails(
        Document doc,
        ElementId stairsId,
        CreateStairCommand command,
        Level baseLevel,
        Level topLevel)
    {
        // The order matters. Fencing rails are deferred and not deleted at once, so
        // AddInnerEdgeGuards, inside the trim, can still copy from them. Coverage is then judged
        // without them, and they are deleted only when another rail still reaches the top level.
        // Re-typing and the travel check see the rails that remain.
        AutoCreateHostedRailings(doc, stairsId, command.SourceName);
        var (deferredFenceRails, walkThroughs) = TrimAutoRailsOverTerminalLandings(doc, stairsId, command);
        ReportUncoveredHostedRails(doc, stairsId, command, deferredFenceRails);
        DeleteDeferredFenceRails(doc, stairsId, deferredFenceRails, command.TopLevelElevationMeters, command.SourceName);
        RetypeWallFlushRailsToHandrail(doc, stairsId, baseLevel, topLevel, command.SourceName);
        Lap("rails");
        CheckTravelNotObstructed(doc, stairsId, command, walkThroughs, true);
        Lap("travel_check");
    }

    /// <summary>
    /// Builds the authored rails as copies of a Revit auto-rail, then removes the
    /// auto-rails. Returns the names of the rails that stand.
    /// </summary>
    private IReadOnlyList<string> MaterializeDerivedRails(
        Document doc,
        ElementId stairsId,
        CreateStairCommand command)
    {
        // An auto-rail is created first only when there are authored rails, so there is a donor to
        // copy from.
        if (command.HostedRails.Count > 0)
        {
            AutoCreateHostedRailings(doc, stairsId, command.SourceName);
        }
        if (doc.GetElement(stairsId) is not Stairs stair)
        {
            return Array.Empty<string>();
        }
        // The auto-rails are captured before any copy exists, so the copies are never among the
        // rails deleted below.
        var autoRails = stair.GetAssociatedRailings().ToList();
        var built = new List<(string RailName, InapplicableIntent? TypeFinding)>();
        var regenerationFailed = false;
        try
        {
            // Railing types are read fresh from this document; the finally block invalidates the
            // shared railing-type cache afterwards.
            var railingTypes = RevitRailingTypes.Read(doc);
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName + " DSL rails"));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            var spans = StairChains.Spans(command);
            var prepared = new List<PreparedDerivedRail>();
            foreach (var rail in command.HostedRails)
            {
                // HostedPath either yields a path for the rail along its span, or yields null
                // along with a failure reason.
                var (path, failure) = StairDerivedRails.HostedPath(command, rail, spans, doc.Application.ShortCurveTolerance);
                // A rail is reported unbuilt when it has no path, or when Revit gave the stair no
                // auto-rail to copy.
                if (path is null || autoRails.Count == 0)
                {
                    ReportUnbuiltDerivedRail(command, rail, failure ?? "Revit provides no hosted railing to copy");
                    continue;
                }
                // Consecutive path points become straight segments. Their coordinates go into XYZ
                // without any unit conversion.
                var loop = new CurveLoop();
                for (var i = 1; i < path.Count; i++)
                {
                    loop.Append(Line.CreateBound(
                        new XYZ(path[i - 1].X, path[i - 1].Y, path[i - 1].Z),
                        new XYZ(path[i].X, path[i].Y, path[i].Z)));
                }
                // Resolves the railing type for the copy. A type finding is kept and reported only
                // once the rail stands and the transaction has committed.
                var (type, typeFinding, _) = railingTypes.ResolveMintingCopy(rail, _log);
                prepared.Add(new PreparedDerivedRail(rail, loop, type, typeFinding));
            }
            // Every prepared rail is staged as a copy of the first auto-rail. Document.Regenerate
            // is passed as the regeneration step, and each staged copy is then judged against its
            // own rail's walking line.
            foreach (var (derived, mint) in RegenerateOnce.Run<PreparedDerivedRail, StagedRail, (PreparedDerivedRail, HostedRailMint)>(
                prepared,
                p => StageHostedRailCopy(doc, autoRails[0], p.Path, p.Type),
                doc.Regenerate,
                (p, staged) => (p, JudgeStagedRail(doc, staged, HostedRailDrape.Of(p.Rail), command.SourceName, p.Rail.SourceName))))
            {
                if (mint.Standing is null)
                {
                    ReportUnbuiltDerivedRail(command, derived.Rail, mint.Failure ?? "Revit could not host the derived rail");
                }
                else
                {
                    built.Add((derived.Rail.SourceName, derived.TypeFinding));
                }
            }
            Lap("rails");
            // Auto-rails are deleted in the same transaction that holds the copies, after staging
            // has finished copying from them.
            if (autoRails.Count > 0)
            {
                doc.Delete(autoRails);
            }
            var committed = tx.Commit() == TransactionStatus.Committed;
            Lap("rails_commit");
            // A rollback undoes every copy, so every authored rail is reported unbuilt, not only
            // those that failed.
            if (!committed)
            {
                ReportUnbuiltDerivedRails(command, "Revit rolled back the DSL rail transaction");
                return Array.Empty<string>();
            }
            // Type findings and clean hosting reports are sent only after a successful commit.
            foreach (var (railName, typeFinding) in built)
            {
                RevitRailingTypes.Report(_inapplicableIntents, railName, typeFinding);
                _inapplicableIntents?.ReportClean(railName, "stair_hosting");
            }
            _log.Debug(
                "forward apply: stair {Stair} built {Built} of {Total} DSL rails; no auto-rail substitution",
                command.SourceName,
                built.Count,
                command.HostedRails.Count);
            return built.Select(r => r.RailName).ToArray();
        }
        catch (RegenerationFailedException)
        {
            // Marks the failure so the finally block leaves the auto-rails alone while the
            // exception propagates.
            regenerationFailed = true;
            throw;
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            // Any other exception reports every authored rail as unbuilt, and the result is empty.
            ReportUnbuiltDerivedRails(command, "Revit could not commit its DSL rails (" + ex.Message + ")");
            return Array.Empty<string>();
        }
        finally
        {
            // Unless a regeneration failure is propagating, any auto-rail still standing, as after
            // a rollback or an exception, is removed again in its own transaction.
            if (!regenerationFailed)
            {
                RemoveDerivedStairAutoRails(doc, autoRails, command.SourceName);
            }
            Lap("auto_rail_delete");
            RevitCreatorSupport.InvalidateRailingTypes();
        }
    }

    /// <summary>
    /// Logs and reports one authored rail that could not be hosted, with its reason.
    /// ReportUnbuiltDerivedRails repeats this for every authored rail of a stair.
    /// </summary>
    private void ReportUnbuiltDerivedRail(CreateStairCommand stair, CreateRailingCommand rail, string reason)
    {
        _log.Warning(
            "forward apply: stair {Stair} could not host DSL rail {Rail}: {Reason}",
            stair.SourceName,
            rail.SourceName,
            reason);
        _inapplicableIntents?.Report(StairDerivedRails.UnbuiltFinding(stair.SourceName, rail, reason));
    }

    /// <summary>
    /// Removes the rails of sibling stairs this creator built that fence this
    /// stair&apos;s walk-through, as long as something else still guards their own
    /// climb. Returns the obstructions that remain.
    /// </summary>
    private IReadOnlyList<StairTravelCheck.Obstruction> ClearSiblingFences(
        Document doc,
        ElementId stairsId,
        IReadOnlyList<StairTravelCheck.Obstruction> blocked,
        IReadOnlyDictionary<string, ElementId> liveById,
        string stairName)
    {
        // Rails of the stair being checked are never treated as siblings.
        var ownRails = doc.GetElement(stairsId) is Stairs stair
            ? stair.GetAssociatedRailings().Select(i => i.Value).ToHashSet()
            : new HashSet<long>();
        var siblings = new Dictionary<long, (ElementId RailId, ElementId OwnerId, double OwnerTopMeters)>();
        // Sibling rails a person placed or edited. They are kept standing, reported once, and
        // removed from the returned obstructions.
        var keptByPerson = new HashSet<long>();
        // Built lazily, and only when some obstructing rail has no stair host.
        RailOwnerIndex? associatedOwners = null;
        foreach (var obstruction in blocked)
        {
            // Skips labels that do not map to a live railing, the stair's own rails, and rails
            // already sorted into one of the two sets. One rail can block with several segments,
            // so duplicates are common.
            if (!liveById.TryGetValue(obstruction.RailName, out var railId)
                || railId is null
                || ownRails.Contains(railId.Value)
                || siblings.ContainsKey(railId.Value)
                || keptByPerson.Contains(railId.Value)
                || doc.GetElement(railId) is not Railing rail)
            {
                continue;
            }
            // The owner is the rail's host stair when it has one; otherwise the owner index
            // supplies it.
            var ownerId = OwningStairOf(doc, railId, () => associatedOwners ??= RailOwnersOf(doc));
            var owner = doc.GetElement(ownerId);
            // Only rails of stairs this instance created can be cleared. Rails of any other owner
            // are skipped and stay in the result.
            if (owner is null || !CreatedHere(owner))
            {
                continue;
            }
            // A rail that is not its host's own railing, or that carries data a person gave it,
            // counts as kept by a person.
            if (!RevitDependentElements.IsHostsOwnRailing(rail, owner)
                || RevitReplacementProtection.HasInternalHumanData(rail))
            {
                keptByPerson.Add(railId.Value);
            }
            else
            {
                // The owner's top level is read now; SomethingGuardsTheClimb needs it below.
                siblings[railId.Value] = (railId, ownerId, TopLevelElevationMetersOf(doc, ownerId));
            }
        }
        var deleted = new HashSet<long>();
        foreach (var (siblingRailId, ownerStairId, ownerTopMeters) in siblings.Values)
        {
            var doomed = new HashSet<long> { siblingRailId.Value };
            // A sibling rail is deleted only when another rail of its stair still reaches that
            // stair's top level. When none does, guards are first minted from the sibling's Revit
            // geometry, and the check runs again.
            if (!SomethingGuardsTheClimb(doc, ownerStairId, doomed, ownerTopMeters))
            {
                GuardTheClimbFromRevitGeometry(doc, ownerStairId, doomed, stairName);
                if (!SomethingGuardsTheClimb(doc, ownerStairId, doomed, ownerTopMeters))
                {
                    _log.Warning(
                        "forward apply: stair {Stair} KEEPS sibling fence rail {Id} — nothing else reaches its own stair's top level ({Top:F3}m) even after minting a stringer guard, so removing it would leave that climb with NO railing; the walk-through stays fenced",
                        stairName,
                        siblingRailId.Value,
                        ownerTopMeters);
                    continue;
                }
            }
            try
            {
                // Each sibling rail is deleted in its own transaction, so a refused delete leaves
                // the other deletions in place.
                using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                    FennoRaTransactionName.For(TransactionOp.Delete, Noun, stairName + " sibling fence"));
                tx.Start();
                var options = tx.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new StairsFailureHandler());
                options.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(options);
                doc.Delete(siblingRailId);
                tx.Commit();
                // The rail counts as deleted only if it is gone after commit, since a rolled-back
                // delete leaves it standing.
                if (doc.GetElement(siblingRailId) is not Railing)
                {
                    deleted.Add(siblingRailId.Value);
                }
            }
            catch (Exception ex) when (ex is not RegenerationFailedException)
            {
                _log.Warning(ex,
                    "forward apply: could not delete sibling fence rail {Id} for stair {Stair} (non-fatal)",
                    siblingRailId.Value,
                    stairName);
            }
        }
        if (deleted.Count > 0)
        {
            _log.Debug(
                "forward apply: stair {Stair} cleared {Count} sibling fence rail(s) from its walk-through landings",
                stairName,
                deleted.Count);
        }
        // Rails kept by a person are listed in ascending id order in one low-severity finding.
        if (keptByPerson.Count > 0)
        {
            var kept = string.Join(", ", keptByPerson.Order());
            _inapplicableIntents?.Report(new InapplicableIntent(
                stairName,
                "path of travel.sibling rails",
                "an unobstructed way through the stair's landings",
                $"{keptByPerson.Count} sibling stair rail(s) a person placed or edited stand across a walk-through",
                "rail(s) " + kept + " stand on another Lanlafen AI stair, but a person placed them, pinned them or gave them data, so they are kept; remove or move them in Revit to clear the way through",
                "low"));
        }
        // Obstructions whose label maps to no rail stay in the result. So do rails skipped as own
        // or unowned, and sibling rails kept for lack of another guard.
        return blocked
            .Where(o => !liveById.TryGetValue(o.RailName, out var id)
                || id is null
                || (!deleted.Contains(id.Value) && !keptByPerson.Contains(id.Value)))
            .ToList();
    }

    /// <summary>
    /// The rail's vertical extent in meters, taken from its bounding box. It is null when Revit
    /// gives no box, and callers then skip the rail.
    /// </summary>
    private static StairTravelCheck.HeightRange? HeightOf(Railing rail)
    {
        var box = rail.get_BoundingBox(null);
        if (box is null)
        {
            return null;
        }
        return new StairTravelCheck.HeightRange(Meters(box.Min.Z), Meters(box.Max.Z));
    }

    /// <summary>
    /// The stair a railing belongs to: its host, or else the stair that lists it
    /// among its associated railings.
    /// </summary>
    private static ElementId OwningStairOf(
        Document doc,
        ElementId railId,
        Func<RailOwnerIndex> associatedOwners)
    {
        // The host wins only when it resolves to a stair. A rail hosted on anything else falls
        // through to the owner index.
        if (doc.GetElement(railId) is Railing rail
            && rail.HasHost
            && rail.HostId is not null
            && doc.GetElement(rail.HostId) is Stairs)
        {
            return rail.HostId;
        }
        // A rail that no stair lists yields the invalid id, and GetElement then returns null for
        // it.
        if (associatedOwners().OwnerOf(railId.Value) is not { } ownerId)
        {
            return ElementId.InvalidElementId;
        }
        return new ElementId(ownerId);
    }

    /// <summary>
    /// Uses the per-pass memo for the bound document; any other document gets a fresh full read.
    /// </summary>
    private RailOwnerIndex RailOwnersOf(Document doc) =>
        ReferenceEquals(doc, _activeDocument) ? _railOwners.Value : ReadRailOwnerIndex(doc);

    /// <summary>
    /// One entry per stair in the document, with the ids of its associated railings.
    /// </summary>
    private static RailOwnerIndex ReadRailOwnerIndex(Document doc) =>
        new(new FilteredElementCollector(doc)
            .OfClass(typeof(Stairs))
            .Cast<Stairs>()
            .Select(stair => (stair.Id.Value, stair.GetAssociatedRailings().Select(r => r.Value))));

    /// <summary>
    /// Falls back to 0 when the stair or its top level does not resolve. SomethingGuardsTheClimb
    /// then accepts any rail reaching −0.35 m.
    /// </summary>
    private static double TopLevelElevationMetersOf(Document doc, ElementId stairsId)
    {
        if (doc.GetElement(stairsId) is not Stairs stair)
        {
            return 0;
        }
        var levelId = stair.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM)?.AsElementId()
            ?? ElementId.InvalidElementId;
        if (doc.GetElement(levelId) is not Level level)
        {
            return 0;
        }
        return Meters(RevitLevelElevation.ProjectFeet(level));
    }

    /// <summary>
    /// Checks that no rail standing at a walk-through landing&apos;s height fences it
    /// without an authored rail asking for it, and reports the ones that do.
    /// </summary>
    private void CheckTravelNotObstructed(
        Document doc,
        ElementId stairsId,
        CreateStairCommand command,
        IReadOnlyList<StairTravelCheck.TravelLanding> travelLandings,
        bool clearSiblingFences)
    {
        // Without walk-through landings there is nothing to check, and nothing is logged.
        if (travelLandings.Count == 0)
        {
            return;
        }
        try
        {
            // Rail segments the command itself asked for; obstructions along them are not
            // reported.
            var authored = StairTravelScope.AuthoredRailSegments(command);
            // Plan bounds in meters of all walk-through boundaries together, used to pick
            // candidate rails.
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            foreach (var landing in travelLandings)
            {
                foreach (var point in landing.Boundary)
                {
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                }
            }
            // Candidates are the stair's own associated railings plus every railing instance whose
            // box comes near the walk-throughs, so rails of other stairs are checked too.
            var candidates = new List<ElementId>();
            if (doc.GetElement(stairsId) is Stairs stair)
            {
                candidates.AddRange(stair.GetAssociatedRailings());
            }
            using (var collector = new FilteredElementCollector(doc))
            {
                foreach (var element in collector.OfClass(typeof(Railing)).WhereElementIsNotElementType())
                {
                    var box = element.get_BoundingBox(null);
                    if (box is null)
                    {
                        continue;
                    }
                    const double margin = 0.15;
                    // Box overlap test with a 0.15 m margin. For landings spanning x 0..2 m, a
                    // rail box starting at x 2.1 m still passes, since 2.1 ≤ 2.15.
                    if (Meters(box.Min.X) <= maxX + margin
                        && minX - margin <= Meters(box.Max.X)
                        && Meters(box.Min.Y) <= maxY + margin
                        && minY - margin <= Meters(box.Max.Y))
                    {
                        candidates.Add(element.Id);
                    }
                }
            }
            var segments = new List<(string, StairTravelCheck.Seg, StairTravelCheck.HeightRange)>();
            var liveById = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            // A rail that is both associated and near the landings appears twice in the list and
            // is checked once.
            foreach (var railId in candidates.Distinct())
            {
                if (doc.GetElement(railId) is not Railing railing)
                {
                    continue;
                }
                // Labels include the element id, so two rails sharing a name stay apart. liveById
                // maps each label back for ClearSiblingFences.
                var label = string.IsNullOrEmpty(railing.Name)
                    ? $"railing {railId.Value}"
                    : $"{railing.Name} [{railId.Value}]";
                liveById[label] = railId;
                // A rail without a bounding box stays mapped by its label but contributes no
                // segment.
                if (HeightOf(railing) is not { } height)
                {
                    continue;
                }
                // One segment per path curve, taken from end point to end point; an arc is checked
                // as its chord.
                foreach (var curve in railing.GetPath())
                {
                    segments.Add((
                        label,
                        new StairTravelCheck.Seg(PlanPoint(curve.GetEndPoint(0)), PlanPoint(curve.GetEndPoint(1))),
                        height));
                }
            }
            // No segment near the landings means nothing was checked. This is logged as
            // inconclusive, not as passed.
            if (segments.Count == 0)
            {
                _log.Warning(
                    "forward apply: stair {Stair} travel check INCONCLUSIVE — {Landings} walk-through landing(s) but NO rail segments found near them; the sweep found nothing to check",
                    command.SourceName,
                    travelLandings.Count);
                return;
            }
            // When no rail spans a walk-through's height, the landing elevations and the model
            // disagree, and the check stops as inconclusive.
            if (!StairTravelCheck.AnyRailAtLandingHeight(segments, travelLandings))
            {
                _log.Warning(
                    "forward apply: stair {Stair} travel check INCONCLUSIVE — {Segments} rail segment(s) near {Landings} walk-through(s), but none at a walk-through's height; the landing elevations and the model disagree, so the sweep checked nothing",
                    command.SourceName,
                    segments.Count,
                    travelLandings.Count);
                return;
            }
            var obstructions = StairTravelCheck.Obstructions(segments, authored, travelLandings);
            if (obstructions.Count == 0)
            {
                _log.Debug(
                    "forward apply: stair {Stair} travel check PASSED — {Landings} walk-through landing(s) clear across {Segments} rail segment(s)",
                    command.SourceName,
                    travelLandings.Count,
                    segments.Count);
                return;
            }
            // Only the Revit auto-rail path clears sibling fences. Derived rails pass false and
            // report every obstruction.
            var remaining = clearSiblingFences
                ? ClearSiblingFences(doc, stairsId, obstructions, liveById, command.SourceName)
                : obstructions;
            if (remaining.Count == 0)
            {
                return;
            }
            foreach (var obstruction in remaining)
            {
                _log.Warning(
                    "forward apply: stair {Stair} travel check FAILED — rail {Rail} (Z {Bottom:F2}..{Top:F2}) stands over a walk-through landing at ({X:F2},{Y:F2}) and no authored rail asked for it; the way through is fenced",
                    command.SourceName,
                    obstruction.RailName,
                    obstruction.Height.BottomMeters,
                    obstruction.Height.TopMeters,
                    obstruction.Mid.X,
                    obstruction.Mid.Y);
            }
            var railNames = remaining.Select(o => o.RailName).Distinct(StringComparer.Ordinal).ToList();
            // With 10 distinct names and a cap of 8, the first 8 are listed and " (+2 more)" is
            // appended.
            var listed = string.Join(", ", railNames.Take(UncoveredRailNamesLogged))
                + (railNames.Count > UncoveredRailNamesLogged ? $" (+{railNames.Count - UncoveredRailNamesLogged} more)" : "");
            _inapplicableIntents?.Report(new InapplicableIntent(
                command.SourceName,
                "path of travel",
                "an unobstructed way through the stair's landings",
                $"{remaining.Count} rail segment(s) fence a walk-through landing",
                "rail(s) " + listed + " stand across a landing's walk-through at that landing's height, and no DSL rail asks for them",
                "high"));
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: travel check failed for {Stair} (non-fatal)", command.SourceName);
        }
    }

    /// <summary>
    /// Logs every associated rail's path curve by curve in meters, at verbose level. A rail whose
    /// path cannot be read gets a warning, and the others still log.
    /// </summary>
    private void LogAssociatedRailPaths(Document doc, Stairs stair, string stairName)
    {
        foreach (var railId in stair.GetAssociatedRailings())
        {
            if (doc.GetElement(railId) is not Railing railing)
            {
                continue;
            }
            try
            {
                var segments = string.Join(" ", railing.GetPath().Select(c =>
                {
                    var start = c.GetEndPoint(0);
                    var end = c.GetEndPoint(1);
                    return FormattableString.Invariant(
                        $"({Meters(start.X):F2},{Meters(start.Y):F2},{Meters(start.Z):F2})->({Meters(end.X):F2},{Meters(end.Y):F2},{Meters(end.Z):F2})");
                }));
                _log.Verbose(
                    "forward apply: stair {Stair} rail {Id} final path = {Segments}",
                    stairName,
                    railId.Value,
                    segments);
            }
            catch (Exception ex) when (ex is not RegenerationFailedException)
            {
                _log.Warning(ex, "forward apply: could not read path of rail {Id} on {Stair}", railId.Value, stairName);
            }
        }
    }

    /// <summary>
    /// Creates one straight run, or returns null when the flight's layout has no plan extent, so
    /// BuildStair drops that flight.
    /// </summary>
    private StairsRun? CreateStraightRun(
        Document doc,
        ElementId stairsId,
        StairFlightData flight,
        string stairName)
    {
        // A zero going means no location line. It is logged at debug level, and
        // ReportDroppedFlights reports it later when the flight has more than one riser.
        var layout = PlanStraightRun(flight);
        if (!layout.HasPlanRun)
        {
            _log.Debug(
                "forward apply: flight of {Risers} riser(s) on {Stair} has zero going — no Revit run (a run's plan extent IS its going); the step is the riser face of the landing above",
                flight.RiserCount,
                stairName);
            return null;
        }
        var locationLine = Line.CreateBound(
            new XYZ(layout.OriginFeet.X, layout.OriginFeet.Y, layout.OriginFeet.Z),
            new XYZ(layout.EndFeet.X, layout.EndFeet.Y, layout.EndFeet.Z));
        // The location line is the run's centre line, matching the center justification.
        var run = StairsRun.CreateStraightRun(doc, stairsId, locationLine, StairsRunJustification.Center);
        // Only the width is set here. Riser count and height follow from the stair type and the
        // stair's desired riser count.
        run.ActualRunWidth = layout.WidthFeet;
        _log.Debug(
            "forward apply: created straight stair run ({Risers} risers, width={Width}m) for {Stair}",
            flight.RiserCount,
            flight.WidthMeters,
            stairName);
        return run;
    }

    /// <summary>
    /// Passes the flight's direction, origin, width, elevations, tread depth and riser count to
    /// StairRunLayout. The layout's Feet members are used directly as Revit coordinates.
    /// </summary>
    private static StraightRunLayout PlanStraightRun(StairFlightData flight) =>
        StairRunLayout.StraightRun(
            flight.DirectionX,
            flight.DirectionY,
            flight.OriginXMeters,
            flight.OriginYMeters,
            flight.WidthMeters,
            flight.BaseLevelElevationMeters,
            flight.OriginZMeters,
            flight.TreadDepthMeters,
            flight.RiserCount);

    /// <summary>
    /// Flights of one riser are dropped silently; only those with more than one riser get a warning
    /// and a high-severity finding.
    /// </summary>
    private void ReportDroppedFlights(IReadOnlyList<StairFlightData> droppedFlights, string stairName)
    {
        foreach (var flight in droppedFlights.Where(f => f.RiserCount > 1))
        {
            _log.Warning(
                "forward apply: stair {Stair} is missing a {Risers}-riser flight — it authored no going in plan, so no Revit run could be laid out; reporting the divergence",
                stairName,
                flight.RiserCount);
            _inapplicableIntents?.Report(new InapplicableIntent(
                stairName,
                "geometry",
                $"a flight of {flight.RiserCount} risers",
                "no run (the flight has no going in plan)",
                "a Revit stair run's plan extent IS its going, so a flight whose location line collapses to a point cannot be built",
                "high"));
        }
    }

    private StairsRun CreateSpiralRun(
        Document doc,
        ElementId stairsId,
        StairFlightData flight,
        double stairRiseFeet,
        string stairName)
    {
        // The authored origin Z is added to the flight's base level elevation, and the result is
        // made relative to the stair's base, as the run's top is.
        var stairBaseFeet = doc.GetElement(stairsId) is Stairs owner ? owner.BaseElevation : 0;
        // With a base level at 3.0 m, an origin Z of 0.2 m and a stair base at 3.0 m expressed in
        // feet, the run's base comes out at 0.2 m in feet. A stair that does not resolve counts as
        // based at 0.
        var baseFeet = Feet(flight.BaseLevelElevationMeters + flight.OriginZMeters) - stairBaseFeet;
        var center = new XYZ(Feet(flight.CenterXMeters), Feet(flight.CenterYMeters), baseFeet);
        // The radius is the centre of the run's width, matching center justification. An inner
        // radius of 0.5 m and a width of 1.0 m give a 1.0 m radius, converted to feet.
        var radius = Feet(flight.InnerRadiusMeters) + Feet(flight.WidthMeters) / 2;
        // The sign of the sweep selects the direction: −1.5 rad becomes an included angle of 1.5
        // rad, clockwise.
        var includedAngle = Math.Abs(flight.SweepAngleRadians);
        var clockwise = flight.SweepAngleRadians < 0;
        var run = StairsRun.CreateSpiralRun(
            doc,
            stairsId,
            center,
            radius,
            flight.StartAngleRadians,
            includedAngle,
            clockwise,
            StairsRunJustification.Center);
        run.ActualRunWidth = Feet(flight.WidthMeters);
        try
        {
            // The run's top is pinned to the whole stair's rise above its base. When Revit refuses
            // this, a warning is logged and the run keeps the top Revit gave it.
            run.TopElevation = stairRiseFeet;
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: could not pin spiral run TopElevation for {Stair} (non-fatal)", stairName);
        }
        _log.Debug(
            "forward apply: created spiral/winder stair run (authoredRisers={Risers}, sweep={Sweep:F2}rad, cw={Cw}, pinnedTopElevMeters={TopElev:F3}) for {Stair}",
            flight.RiserCount,
            flight.SweepAngleRadians,
            clockwise,
            Meters(stairRiseFeet),
            stairName);
        try
        {
            // Reads the walkline only to log its plan end points beside the authored centre and
            // start angle.
            var walkline = run.GetStairsPath();
            var first = walkline.FirstOrDefault();
            var last = walkline.LastOrDefault();
            if (first is not null && last is not null)
            {
                var start = first.GetEndPoint(0);
                var end = last.GetEndPoint(1);
                _log.Verbose(
                    "forward apply: spiral {Stair} walkline startXY=({SX:F3},{SY:F3})m endXY=({EX:F3},{EY:F3})m (authored center=({CX:F3},{CY:F3})m startAngle={SA:F3}rad)",
                    stairName,
                    Meters(start.X),
                    Meters(start.Y),
                    Meters(end.X),
                    Meters(end.Y),
                    flight.CenterXMeters,
                    flight.CenterYMeters,
                    flight.StartAngleRadians);
            }
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: could not log spiral walkline for {Stair} (non-fatal)", stairName);
        }
        return run;
    }

    /// <summary>
    /// Returns the type's maximum riser height in meters, not the stair's actual riser. It is 0
    /// when the stair or its type does not resolve. CreateLanding halves this value for its lowest
    /// allowed landing.
    /// </summary>
    private static double RiserHeightMeters(Document doc, ElementId stairsId)
    {
        if (doc.GetElement(stairsId) is not Stairs stair)
        {
            return 0;
        }
        if (doc.GetElement(stair.GetTypeId()) is not StairsType type)
        {
            return 0;
        }
        return Meters(type.MaxRiserHeight);
    }

    private StairsLanding? CreateLanding(
        Document doc,
        ElementId stairsId,
        StairLandingData landing,
        double baseLevelElevationMeters,
        string stairName)
    {
        // A boundary that encloses nothing is skipped with a warning.
        if (!landing.HasBuildableBoundary)
        {
            _log.Warning(
                "forward apply: stair {Stair} landing boundary encloses nothing ({Verts} vertices); skipping landing",
                stairName,
                landing.BoundaryMeters?.Count ?? 0);
            return null;
        }
        // Landing heights are taken relative to the authored base elevation.
        var relativeMeters = landing.LevelElevationMeters - baseLevelElevationMeters;
        var halfRiser = RiserHeightMeters(doc, stairsId) / 2;
        // With a 0.18 m maximum riser, half a riser is 0.09 m, so a landing 0.05 m above the base
        // is skipped and reported at low severity. With a riser of 0, only landings below the base
        // are skipped.
        if (relativeMeters < halfRiser)
        {
            _log.Verbose(
                "forward apply: stair {Stair} landing at base elevation (baseRelativeElevMeters={RelElev:F3} < half riser {HalfRiser:F3}) is the arrival surface, not a landing of this stair; skipping",
                stairName,
                relativeMeters,
                halfRiser);
            _inapplicableIntents?.Report(new InapplicableIntent(
                stairName,
                "landing",
                $"a landing at the stair's base elevation ({landing.LevelElevationMeters:F3} m)",
                "not created; the arrival surface stands in for it",
                "Revit places a stair's base walking surface as the arrival floor, not as a StairsLanding -- CreateSketchedLanding rejects any landing below half a riser above the stair's base.",
                "low"));
            return null;
        }
        // Builds the boundary loop at the landing's relative height in feet. Edges shorter than
        // Revit's short-curve tolerance are cleaned out; a null loop means too little was left.
        var boundary = RevitCreatorSupport.BuildCleanedLoop(
            landing.BoundaryMeters,
            Feet(relativeMeters),
            doc.Application.ShortCurveTolerance,
            out var cleaned);
        if (boundary is null)
        {
            _log.Warning("forward apply: stair {Stair} landing boundary is degenerate; skipping landing", stairName);
            return null;
        }
        if (cleaned)
        {
            // A cleaned ring is reported, so the change to the authored boundary is visible.
            RevitCreatorSupport.ReportRingCleanup(_inapplicableIntents, stairName, "stair landing");
        }
        // Creates the landing inside the edit scope's transaction, at the same relative height as
        // its boundary.
        var created = StairsLanding.CreateSketchedLanding(doc, stairsId, boundary, Feet(relativeMeters));
        _log.Debug(
            "forward apply: created stair landing ({Verts} vertices, worldElevMeters={Elev:F3}, baseRelativeElevMeters={RelElev:F3}) for {Stair}",
            landing.BoundaryMeters.Count,
            landing.LevelElevationMeters,
            relativeMeters,
            stairName);
        return created;
    }

    /// <summary>
    /// Verbose diagnostic only: it logs the stair's box and riser figures, then each run, landing
    /// and associated rail. It changes nothing, and a failure while listing sub-elements is logged
    /// as non-fatal.
    /// </summary>
    private void LogStairPlacementDiagnostic(
        Document doc,
        ElementId stairsId,
        Level topLevel,
        string stairName)
    {
        if (doc.GetElement(stairsId) is not Stairs stair)
        {
            return;
        }
        var box = stair.get_BoundingBox(null);
        if (box is null)
        {
            _log.Warning("forward apply: stair {Stair} has no bounding box to diagnose placement", stairName);
            return;
        }
        var typeMaxRiser = doc.GetElement(stair.GetTypeId()) is StairsType type
            ? Meters(type.MaxRiserHeight).ToString("F4", CultureInfo.InvariantCulture)
            : "<no-type>";
        _log.Verbose(
            "forward apply: stair {Stair} placement topLevelElevMeters={TopElev} bboxMinZMeters={MinZ} bboxMaxZMeters={MaxZ} actualRisers={Risers} actualRiserMeters={RiserH} typeMaxRiserMeters={TypeMax}",
            stairName,
            Meters(RevitLevelElevation.ProjectFeet(topLevel)).ToString("F3", CultureInfo.InvariantCulture),
            Meters(box.Min.Z).ToString("F3", CultureInfo.InvariantCulture),
            Meters(box.Max.Z).ToString("F3", CultureInfo.InvariantCulture),
            stair.ActualRisersNumber,
            Meters(stair.ActualRiserHeight).ToString("F4", CultureInfo.InvariantCulture),
            typeMaxRiser);
        try
        {
            foreach (var runId in stair.GetStairsRuns())
            {
                if (doc.GetElement(runId) is not StairsRun run)
                {
                    continue;
                }
                // The centroid, when found, is logged in meters as the run's top-surface location.
                var centroid = TopSurfaceCentroid(run);
                var topAt = centroid is not null
                    ? $"({Meters(centroid.X):F3},{Meters(centroid.Y):F3})"
                    : "<none>";
                _log.Verbose(
                    "forward apply: stair {Stair} run id={Id} baseElevMeters={Base:F3} topElevMeters={Top:F3} risers={Risers} treads={Treads} topSurfaceCentroidXYMeters={TopAt}",
                    stairName,
                    runId.Value,
                    Meters(run.BaseElevation),
                    Meters(run.TopElevation),
                    run.ActualRisersNumber,
                    run.ActualTreadsNumber,
                    topAt);
            }
            foreach (var landingId in stair.GetStairsLandings())
            {
                if (doc.GetElement(landingId) is StairsLanding landing)
                {
                    _log.Verbose(
                        "forward apply: stair {Stair} landing id={Id} baseElevMeters={Base:F3} thickMeters={Thick:F3}",
                        stairName,
                        landingId.Value,
                        Meters(landing.BaseElevation),
                        Meters(landing.Thickness));
                }
            }
            foreach (var railId in stair.GetAssociatedRailings())
            {
                var railBox = doc.GetElement(railId)?.get_BoundingBox(null);
                if (railBox is not null)
                {
                    _log.Verbose(
                        "forward apply: stair {Stair} auto-railing id={Id} bboxZMeters=[{MinZ:F3},{MaxZ:F3}] bboxXMeters=[{MinX:F3},{MaxX:F3}] bboxYMeters=[{MinY:F3},{MaxY:F3}]",
                        stairName,
                        railId.Value,
                        Meters(railBox.Min.Z),
                        Meters(railBox.Max.Z),
                        Meters(railBox.Min.X),
                        Meters(railBox.Max.X),
                        Meters(railBox.Min.Y),
                        Meters(railBox.Max.Y));
                }
            }
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: sub-element census failed for {Stair} (non-fatal)", stairName);
        }
    }

    /// <summary>
    /// Meters to Revit internal feet, so 0.3048 m becomes 1.0.
    /// </summary>
    private static double Feet(double meters) =>
        UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

    /// <summary>
    /// Revit internal feet to meters, the inverse of Feet.
    /// </summary>
    private static double Meters(double feet) =>
        UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);

    /// <summary>
    /// Drops Z and converts the plan coordinates from feet to meters.
    /// </summary>
    private static PointXY PlanPoint(XYZ point) =>
        new(Meters(point.X), Meters(point.Y));

    /// <summary>
    /// Puts the stair type on a landing type of the authored thickness: the current
    /// one, an existing match, or a minted copy of a monolithic one.
    /// </summary>
    private void ApplyLandingThickness(
        Document doc,
        StairsType stairsType,
        IReadOnlyList<StairLandingData> landings,
        string stairName)
    {
        // Nothing to do when the landings author no thickness, or when the stairs type's landing
        // type does not resolve to a StairsLandingType.
        if (StairTypeParamPlan.LandingThicknessMeters(landings) is not { } thicknessMeters
            || doc.GetElement(stairsType.LandingType) is not StairsLandingType landingType)
        {
            return;
        }
        // Every landing type in the document, recorded with its id, name, monolithic flag and
        // thickness in meters, for Choose to match against.
        var landingTypes = new FilteredElementCollector(doc)
            .OfClass(typeof(StairsLandingType))
            .Cast<StairsLandingType>()
            .Select(Record)
            .ToArray();
        // Choose weighs the authored thickness, the construction method, the current landing type,
        // all candidates and the project's inch setting. Its action decides whether the type is
        // kept, reused, duplicated or left alone.
        var choice = StairLandingTypeMint.Choose(
            thicknessMeters,
            IsAssembled(stairsType),
            Record(landingType),
            landingTypes,
            RevitProjectUnitsReader.MintsInInches(doc));
        if (choice.Action == LandingTypeAction.Assembled)
        {
            _log.Warning(
                "forward apply: stair {Stair} landing thickness {Thickness:F3} m not honored: it is an assembled stair, whose landing depth Revit sets from the stair's construction, not the landing type",
                stairName,
                thicknessMeters);
            return;
        }
        if (choice.Action == LandingTypeAction.NoMonolithicSource)
        {
            _log.Warning(
                "forward apply: stair {Stair} landing thickness {Thickness:F3} m not honored: the document has no monolithic landing type to copy",
                stairName,
                thicknessMeters);
            return;
        }
        // Keep needs no write.
        if (choice.Action == LandingTypeAction.Keep)
        {
            return;
        }
        // The sub-transaction requires the caller's open transaction, which PrepareOwnedStairType
        // holds.
        using var sub = RevitDocumentWriteGuard.NewSubTransaction(doc);
        sub.Start();
        try
        {
            var typeId = new ElementId(choice.TypeId);
            // A duplicate starts from the chosen monolithic type, is stamped as minted and gets
            // the chosen thickness. Any other action reuses the chosen type id as it is.
            if (choice.Action == LandingTypeAction.Duplicate)
            {
                var source = (StairsLandingType)doc.GetElement(typeId);
                var minted = (StairsLandingType)source.Duplicate(choice.Name);
                RevitMintedTypeStamp.Mark(minted);
                minted.Thickness = Feet(choice.ThicknessMeters);
                typeId = minted.Id;
            }
            // Only the owned stairs type is repointed. ApplyLandingThickness is called only after
            // ResolveStairsType confirmed ownership.
            stairsType.LandingType = typeId;
            sub.Commit();
            _log.Debug(
                "forward apply: stair {Stair} stands on landing type {LandingType}",
                stairName,
                choice.Name);
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            // Rolls back only the landing-type change; the riser and tread settings already made
            // on the type survive.
            sub.RollBack();
            _log.Warning(ex,
                "forward apply: stair {Stair} could not take landing type {LandingType}; its landing thickness is not honored",
                stairName,
                choice.Name);
        }
    }

    /// <summary>
    /// Assembled stairs take their landing depth from their construction, so thickness findings and
    /// landing-type choices treat them separately.
    /// </summary>
    private static bool IsAssembled(StairsType type) =>
        type.ConstructionMethod == StairsConstructionMethod.Assembled;

    /// <summary>
    /// Converts a landing type into the plain record the landing-type chooser works on, with its
    /// thickness in meters.
    /// </summary>
    private static LandingTypeRecord Record(StairsLandingType type) =>
        new(type.Id.Value, type.Name, type.IsMonolithic, Meters(type.Thickness));

    /// <summary>
    /// Finds the auto-rails that fence a walk-through landing. A rail partly over
    /// one is deferred for deletion once the guards it donates exist; a rail wholly
    /// over one is kept, as it is the landing&apos;s only guard.
    /// </summary>
    private (IReadOnlyList<ElementId> DeferredFenceRails, IReadOnlyList<StairTravelCheck.TravelLanding> WalkThroughs)
        TrimAutoRailsOverTerminalLandings(Document doc, ElementId stairsId, CreateStairCommand command)
    {
        // Both lists start empty, so a stair that no longer resolves yields no deferred rails and
        // no walk-throughs.
        var deferred = new List<ElementId>();
        var walkThroughs = new List<StairTravelCheck.TravelLanding>();
        if (doc.GetElement(stairsId) is not Stairs stair)
        {
            return (deferred, walkThroughs);
        }
        try
        {
            // One transaction covers both classifying rails and minting the inner edge guards.
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName + " rail trim"));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            walkThroughs.AddRange(StairTravelScope.WalkThroughs(command));
            // Counts only landings with a buildable boundary, and is used only in the warning
            // about whole-path fences.
            var landingCount = command.WholeStairLandings.Count(l => l.HasBuildableBoundary);
            var trimmed = new List<(ElementId Id, int Total, int Kept)>();
            var wholeFences = new List<ElementId>();
            // Without walk-throughs no rail is examined, but AddInnerEdgeGuards still runs below.
            var railIds = walkThroughs.Count > 0
                ? stair.GetAssociatedRailings().ToList()
                : new List<ElementId>();
            foreach (var railId in railIds)
            {
                // A rail without a bounding box has no height to compare and is never classified
                // as fencing.
                if (doc.GetElement(railId) is not Railing railing
                    || HeightOf(railing) is not { } height)
                {
                    continue;
                }
                // A walk-through takes part only when it carries the rail's height range.
                var fenced = walkThroughs
                    .Where(w => w.Carries(height))
                    .Select(w => w.Boundary)
                    .ToList();
                if (fenced.Count == 0)
                {
                    continue;
                }
                var path = railing.GetPath();
                // Each path curve is classified by its midpoint. With 5 curves, 2 of them inside a
                // walk-through, the kept runs sum to 3, and the log later says 2 of 5.
                var keptRuns = RailPathPlan.ContiguousRunsOutsidePolygons(
                    path.Select(c => c.Evaluate(0.5, true)).Select(PlanPoint).ToList(),
                    fenced);
                // One kept run holding every curve means nothing fences, and the rail is left as
                // it is.
                if (keptRuns.Count == 1 && keptRuns[0].Item2 == path.Count)
                {
                    continue;
                }
                try
                {
                    // A rail with no curve outside the walk-throughs is the landing's only guard,
                    // so it is kept and reported instead of deferred.
                    if (keptRuns.Count == 0)
                    {
                        wholeFences.Add(railId);
                        continue;
                    }
                    // A partly fencing rail is deferred and not deleted here, so it can still
                    // donate guards and be excluded from coverage.
                    deferred.Add(railId);
                    trimmed.Add((railId, path.Count, keptRuns.Sum(r => r.Item2)));
                }
                catch (Exception ex) when (ex is not RegenerationFailedException)
                {
                    _log.Warning(ex,
                        "forward apply: could not trim railing {Id} on stair {Stair} (non-fatal)",
                        railId.Value,
                        command.SourceName);
                }
            }
            // Guards are minted with the deferred rails excluded from coverage, and they use the
            // still-standing first associated railing as donor.
            AddInnerEdgeGuards(doc, stair, command, deferred);
            // The commit status is not checked here. Rails missing afterwards show up in the
            // DELETED log branch below.
            tx.Commit();
            if (wholeFences.Count > 0)
            {
                _log.Warning(
                    "forward apply: stair {Stair} KEEPS {Count} wrap(s) that fence a walk-through along their WHOLE path (over {WalkThroughs} walk-through(s) on {Landings} landing(s)) — each is the only guard on that landing's fall edge, and a stair carries no second rail system to stand in for it",
                    command.SourceName,
                    wholeFences.Count,
                    walkThroughs.Count,
                    landingCount);
                _inapplicableIntents?.Report(new InapplicableIntent(
                    command.SourceName,
                    "path of travel",
                    "an unobstructed way through the stair's landings",
                    $"{wholeFences.Count} landing wrap(s) kept, so the walk-through stays fenced",
                    "removing the wrap would leave that landing's fall edge unguarded, and an unguarded drop outranks a fenced walkway",
                    "high"));
            }
            // A deferred rail that is gone after commit is logged as deleted; one still standing
            // waits for DeleteDeferredFenceRails.
            foreach (var (railId, total, kept) in trimmed)
            {
                if (doc.GetElement(railId) is not Railing)
                {
                    _log.Debug(
                        "forward apply: stair {Stair} rail {Id} DELETED — {Fence} of {Total} segment(s) lay over a walk-through",
                        command.SourceName,
                        railId.Value,
                        total - kept,
                        total);
                }
                else
                {
                    _log.Debug(
                        "forward apply: stair {Stair} rail {Id} DEFERRED — {Fence} of {Total} segment(s) fence a walk-through landing; kept as a copy donor until the authored rails exist, then deleted",
                        command.SourceName,
                        railId.Value,
                        total - kept,
                        total);
                }
            }
            LogAssociatedRailPaths(doc, stair, command.SourceName);
            return (deferred, walkThroughs);
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: rail trim failed for {Stair} (non-fatal)", command.SourceName);
        }
        // After an exception no rail is deferred, but the walk-throughs gathered so far are still
        // returned for the travel check.
        return (Array.Empty<ElementId>(), walkThroughs);
    }

    /// <summary>
    /// Deletes the deferred fence rails, unless nothing else would then guard the
    /// climb to the top level.
    /// </summary>
    private void DeleteDeferredFenceRails(
        Document doc,
        ElementId stairsId,
        IReadOnlyList<ElementId> pendingFenceRails,
        double topLevelElevationMeters,
        string stairName)
    {
        // Only deferred rails that still exist are considered.
        var standing = pendingFenceRails.Where(id => doc.GetElement(id) is Railing).ToList();
        if (standing.Count == 0)
        {
            return;
        }
        var doomed = standing.Select(i => i.Value).ToHashSet();
        // All standing deferred rails are weighed as one group. Either all are deleted or, when no
        // other rail reaches the top level, all are kept.
        if (!SomethingGuardsTheClimb(doc, stairsId, doomed, topLevelElevationMeters))
        {
            _log.Warning(
                "forward apply: stair {Stair} KEEPS its fencing auto-rail(s) — nothing else reaches the top level ({Top:F3}m), so deleting them would leave the climb with NO railing. Travel over a walk-through landing may still be blocked",
                stairName,
                topLevelElevationMeters);
            return;
        }
        try
        {
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Delete, Noun, stairName + " fence rails"));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            // Deletes all standing deferred rails in a single transaction; the status is logged
            // but does not change what happens next.
            doc.Delete(standing);
            var status = tx.Commit();
            _log.Debug(
                "forward apply: stair {Stair} deleted {Count} deferred fence rail(s) (status={Status})",
                stairName,
                standing.Count,
                status);
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex,
                "forward apply: could not delete the deferred fence rail(s) on stair {Stair} — travel may still be blocked (non-fatal)",
                stairName);
        }
    }

    /// <summary>
    /// Adds stringer guards to another stair from the runs Revit laid out for it.
    /// </summary>
    private void GuardTheClimbFromRevitGeometry(
        Document doc,
        ElementId ownerId,
        HashSet<long> doomed,
        string stairName)
    {
        // Works on the sibling stair from its laid-out runs, since its original command is not at
        // hand.
        if (doc.GetElement(ownerId) is not Stairs stair)
        {
            return;
        }
        var flights = new List<StairFlightData>();
        // Stair base in meters; each run's base and top are added to it to give absolute
        // elevations.
        var baseMeters = Meters(stair.BaseElevation);
        foreach (var runId in stair.GetStairsRuns())
        {
            if (doc.GetElement(runId) is not StairsRun run)
            {
                continue;
            }
            IList<XYZ> path;
            try
            {
                // Any run whose walkline Revit will not give is skipped.
                path = run.GetStairsPath().SelectMany(c => c.Tessellate()).ToList();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                continue;
            }
            // Runs with fewer than two risers are skipped, matching the filter in
            // AddInnerEdgeGuards.
            if (path.Count < 2 || run.ActualRisersNumber < 2)
            {
                continue;
            }
            // The run is read as a straight flight along the chord from its first walkline point
            // to its last, so a curved run becomes one straight flight.
            var dx = Meters(path[path.Count - 1].X - path[0].X);
            var dy = Meters(path[path.Count - 1].Y - path[0].Y);
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 1e-06)
            {
                continue;
            }
            var width = Meters(run.ActualRunWidth);
            var risers = run.ActualRisersNumber;
            // The origin is moved half a width to the left of the walkline. A walkline from (0,0)
            // to (3,0) m with width 1 m and 11 risers gives direction (1,0), origin (0,0.5) and a
            // tread of 3 / 10 = 0.3 m. The constructor's remaining values are zero or null.
            flights.Add(new StairFlightData(
                Meters(path[0].X) - dy / length * width / 2,
                Meters(path[0].Y) + dx / length * width / 2,
                0,
                dx / length,
                dy / length,
                width,
                length / Math.Max(risers - 1, 1),
                risers,
                true,
                0,
                0,
                0,
                0,
                0,
                null,
                null,
                0,
                null)
            {
                BaseLevelElevationMeters = baseMeters + Meters(run.BaseElevation),
                TopLevelElevationMeters = baseMeters + Meters(run.TopElevation),
            });
        }
        if (flights.Count == 0)
        {
            return;
        }
        using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
            FennoRaTransactionName.For(TransactionOp.Create, Noun, stairName + " sibling climb guard"));
        tx.Start();
        var options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new StairsFailureHandler());
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);
        AddInnerEdgeGuards(
            doc,
            stair,
            new CreateStairCommand(stairName, baseMeters, baseMeters, flights, null, default, default),
            doomed.Select(id => new ElementId(id)).ToList());
        tx.Commit();
    }

    /// <summary>
    /// Whether a railing of the stair, other than the doomed ones, reaches near its
    /// top level.
    /// </summary>
    private static bool SomethingGuardsTheClimb(
        Document doc,
        ElementId stairsId,
        HashSet<long> doomed,
        double topLevelElevationMeters)
    {
        // A top level at 3.0 m sets the reach at 2.65 m. Any remaining rail whose box top is at
        // 2.65 m or higher counts as guarding the climb.
        var reachMeters = topLevelElevationMeters - 0.35;
        var railIds = new List<ElementId>();
        // Rails are gathered both from the stair's associated railings and from every railing
        // hosted on it; an id found in both is simply checked twice.
        if (doc.GetElement(stairsId) is Stairs stair)
        {
            railIds.AddRange(stair.GetAssociatedRailings());
        }
        using (var collector = new FilteredElementCollector(doc))
        {
            railIds.AddRange(collector
                .OfClass(typeof(Railing))
                .WhereElementIsNotElementType()
                .Cast<Railing>()
                .Where(rail => rail.HasHost && rail.HostId == stairsId)
                .Select(rail => rail.Id));
        }
        foreach (var railId in railIds)
        {
            if (doomed.Contains(railId.Value) || doc.GetElement(railId) is not Railing railing)
            {
                continue;
            }
            var box = railing.get_BoundingBox(null);
            // Only the box top is compared, so one rail reaching high enough is sufficient
            // wherever it stands in plan.
            if (box is not null && Meters(box.Max.Z) >= reachMeters)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ends each spiral rail where its flight&apos;s outer guard ends, so the rail
    /// leaves the step-off open.
    /// </summary>
    private void TrimSpiralRailsAtStepOff(Document doc, ElementId stairsId, CreateStairCommand command)
    {
        // Only spiral flights define a step-off, and without one the method opens no transaction.
        var spirals = command.Flights.Where(f => !f.IsStraight).ToArray();
        if (spirals.Length == 0 || doc.GetElement(stairsId) is not Stairs stair)
        {
            return;
        }
        try
        {
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName + " step-off"));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            // The rails are listed before any change, because each replacement both adds and
            // deletes railings.
            foreach (var railing in stair.GetAssociatedRailings().Select(doc.GetElement).OfType<Railing>().ToList())
            {
                // Each rail is cut by the first spiral flight that yields a cut. A rail that no
                // flight cuts stays as it is.
                var kept = spirals
                    .Select(flight => CutAtStepOff(railing.GetPath(), flight))
                    .FirstOrDefault(cut => cut is not null);
                if (kept is null)
                {
                    continue;
                }
                // Copies the rail with the shortened path and its current type. A copy Revit
                // refuses is skipped, and the original stays.
                var staged = StageHostedRailCopy(doc, railing.Id, CurveLoop.Create(kept), null);
                if (staged.Copy is not { } copy)
                {
                    continue;
                }
                // Regenerates so the copy's path reflects what Revit actually hosted before it is
                // compared.
                doc.Regenerate();
                var path = copy.GetPath();
                // The copy replaces the original only when its path still ends where the cut path
                // ends. The copy is then marked as an owned railing and the original is deleted.
                if (path is not null
                    && path.Count > 0
                    && path[path.Count - 1].GetEndPoint(1).IsAlmostEqualTo(kept[kept.Count - 1].GetEndPoint(1)))
                {
                    var originalId = railing.Id.Value;
                    var copyId = copy.Id.Value;
                    FennoRaOwnedRailing.Mark(copy);
                    doc.Delete(railing.Id);
                    _log.Debug(
                        "forward apply: railing {Id} on {Stair} replaced by {Copy} (kept: {Kept}), ending at the spiral's step-off",
                        originalId,
                        command.SourceName,
                        copyId,
                        copy.IsValidObject);
                }
                else
                {
                    // Revit moved the end, so the copy is deleted and the original stays open at
                    // the step-off.
                    var originalId = railing.Id.Value;
                    doc.Delete(copy.Id);
                    _log.Warning(
                        "forward apply: Revit would not end railing {Id} on {Stair} at the spiral's step-off",
                        originalId,
                        command.SourceName);
                }
            }
            // A rollback undoes every replacement. Its reasons come from
            // RevitCreatorSupport.LastFailure when it holds any.
            if (tx.Commit() != TransactionStatus.Committed)
            {
                _log.Warning(
                    "forward apply: Revit rolled back the step-off rail cut for {Stair}: {Reasons}",
                    command.SourceName,
                    string.Join("; ", RevitCreatorSupport.LastFailure?.Reasons ?? Array.Empty<string>()));
            }
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: opening the spiral step-off failed for {Stair} (non-fatal)", command.SourceName);
        }
    }

    /// <summary>
    /// The rail path cut back to the flight&apos;s outer guard end, or null where the
    /// rail does not run past it on the outer half.
    /// </summary>
    private static List<Curve>? CutAtStepOff(IList<Curve> path, StairFlightData flight)
    {
        // Plan position in meters, converted by RevitLengthUnits rather than by Meters.
        static PointXY Plan(XYZ point) =>
            new(RevitLengthUnits.ToMeters(point.X), RevitLengthUnits.ToMeters(point.Y));

        // The cut applies only when the path's final end lies on the flight's outer half and past
        // its outer guard end; otherwise null leaves the rail uncut.
        if (path.Count == 0
            || !SpiralStepOff.OnOuterHalf(flight, Plan(path[path.Count - 1].GetEndPoint(1)))
            || !SpiralStepOff.PastGuardEnd(flight, Plan(path[path.Count - 1].GetEndPoint(1))))
        {
            return null;
        }
        var kept = path.ToList();
        // Trailing curves that start past the guard end are dropped whole. If every curve goes,
        // the rail has nothing left to keep and null comes back.
        while (kept.Count > 0 && SpiralStepOff.PastGuardEnd(flight, Plan(kept[kept.Count - 1].GetEndPoint(0))))
        {
            kept.RemoveAt(kept.Count - 1);
        }
        if (kept.Count == 0)
        {
            return null;
        }
        var last = kept[kept.Count - 1];
        // The last kept curve straddles the guard end and gets trimmed at the end angle.
        if (SpiralStepOff.PastGuardEnd(flight, Plan(last.GetEndPoint(1))))
        {
            var guardEndAngle = SpiralStepOff.OuterGuardEndAngle(flight).Value;
            var end = Plan(last.GetEndPoint(1));
            // The cut point keeps the end point's distance from the flight centre and its Z, and
            // is set at the guard end angle.
            var radius = Math.Sqrt(
                Math.Pow(end.X - flight.CenterXMeters, 2)
                + Math.Pow(end.Y - flight.CenterYMeters, 2));
            var cutPoint = new XYZ(
                RevitLengthUnits.ToFeet(flight.CenterXMeters + radius * Math.Cos(guardEndAngle)),
                RevitLengthUnits.ToFeet(flight.CenterYMeters + radius * Math.Sin(guardEndAngle)),
                last.GetEndPoint(1).Z);
            var cut = last.Clone();
            // The clone keeps its start parameter and ends at the cut point's projection onto the
            // curve.
            cut.MakeBound(last.GetEndParameter(0), last.Project(cutPoint).Parameter);
            kept[kept.Count - 1] = cut;
        }
        return kept;
    }

    /// <summary>
    /// Reads a stair as it stands in the model.
    /// </summary>
    public StairLive ReadLive(Document doc, Stairs stair, CreateStairCommand? lastWritten)
    {
        // Reads the pin flag and both level ids as the stair stands, without writing anything.
        var pinned = stair.Pinned;
        var baseLevelId = LevelIdOf(stair, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM);
        var topLevelId = LevelIdOf(stair, BuiltInParameter.STAIRS_TOP_LEVEL_PARAM);
        var levels = RevitCreatorSupport.LevelCandidatesOf(doc);
        // The rise is the product of riser count and riser height. Twelve risers of 0.25 ft give 3
        // ft, about 0.914 m. No risers give null.
        double? riseMeters = stair.ActualRisersNumber <= 0
            ? null
            : Meters(stair.ActualRisersNumber * stair.ActualRiserHeight);
        // Runs and landings come back null when any one of them cannot be read as the simple shape
        // expected.
        return new StairLive(pinned, baseLevelId, topLevelId, levels, riseMeters)
        {
            Runs = RunsOf(doc, stair),
            Landings = LandingsOf(doc, stair),
            LandingTypeThicknessMeters = LandingTypeThicknessOf(doc, stair),
            RailsStandAsBuilt = RailsStandAsBuilt(doc, stair, lastWritten),
            ShortCurveToleranceFeet = doc.Application.ShortCurveTolerance,
        };
    }

    /// <summary>
    /// Only a monolithic landing type reports a thickness; other types and unresolved types give
    /// null.
    /// </summary>
    private static double? LandingTypeThicknessOf(Document doc, Stairs stair)
    {
        if (doc.GetElement(stair.GetTypeId()) is not StairsType type
            || doc.GetElement(type.LandingType) is not StairsLandingType landingType
            || !landingType.IsMonolithic)
        {
            return null;
        }
        return Meters(landingType.Thickness);
    }

    /// <summary>
    /// Whether the stair&apos;s own rails still stand as the last derived-rail write
    /// built them; null where that cannot be told.
    /// </summary>
    private bool? RailsStandAsBuilt(Document doc, Stairs stair, CreateStairCommand? lastWritten)
    {
        // Can be told only when the last write built derived rails; otherwise the answer is null.
        if (lastWritten is not { RailsDerived: true } written)
        {
            return null;
        }
        // Uses the per-pass railing-type memo for the bound document, and a fresh read for any
        // other.
        var railingTypes = ReferenceEquals(doc, _activeDocument) ? _railingTypes.Value : RevitRailingTypes.Read(doc);
        var spans = StairChains.Spans(written);
        var asBuilt = new List<OwnRailState>();
        foreach (var rail in written.HostedRails)
        {
            // Rails that had no hosted path were never built, so they are left out of the expected
            // set.
            if (StairDerivedRails.HostedPath(written, rail, spans, doc.Application.ShortCurveTolerance).Item1 is null)
            {
                continue;
            }
            var type = railingTypes.Resolve(rail).Item1;
            // One authored rail whose type cannot be resolved makes the whole answer unknown.
            if (type is null)
            {
                return null;
            }
            asBuilt.Add(StairOwnRails.Built(type.Id.Value));
        }
        // Compares the expected type ids with the live state of the hosted rails that are the
        // stair's own.
        return StairOwnRails.StandAsBuilt(
            asBuilt,
            [.. HostedRailingsOf(stair)
                .Where(rail => RevitDependentElements.IsHostsOwnRailing(rail, stair))
                .Select(OwnRailStateOf)]);
    }

    /// <summary>
    /// Railings among the stair's dependents that are hosted on this stair itself.
    /// </summary>
    private static Railing[] HostedRailingsOf(Stairs stair) =>
        stair.GetDependentElements(new ElementClassFilter(typeof(Railing)))
            .Select(stair.Document.GetElement)
            .OfType<Railing>()
            .Where(rail => rail.HasHost && rail.HostId == stair.Id)
            .ToArray();

    private static OwnRailState OwnRailStateOf(Railing railing)
    {
        var typeId = railing.GetTypeId().Value;
        var offset = railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_PLACEMENT_OFFSET);
        // The offset is taken only when the parameter exists and stores a double; otherwise it is
        // null.
        double? offsetFeet = offset is null || offset.StorageType != StorageType.Double
            ? null
            : offset.AsDouble();
        return new OwnRailState(typeId, offsetFeet);
    }

    /// <summary>
    /// Returns null for the whole stair when any run is not a straight, center-justified run with a
    /// single bound straight walkline. That stops a partial reading from being compared.
    /// </summary>
    private static IReadOnlyList<StairRunReading>? RunsOf(Document doc, Stairs stair)
    {
        var runs = new List<StairRunReading>();
        foreach (var runId in stair.GetStairsRuns())
        {
            if (doc.GetElement(runId) is not StairsRun run
                || run.StairsRunStyle != StairsRunStyle.Straight
                || run.LocationLineJustification != StairsRunJustification.Center
                || PathLineOf(run) is not { } line)
            {
                return null;
            }
            var start = line.GetEndPoint(0);
            var end = line.GetEndPoint(1);
            // The layout holds the walkline ends and the width in Revit feet, with the run's base
            // elevation as Z.
            runs.Add(new StairRunReading(
                RevitElementIdentityStamp.ReadSourceName(run),
                new StraightRunLayout(
                    new PointXYZ(start.X, start.Y, run.BaseElevation),
                    new PointXYZ(end.X, end.Y, run.BaseElevation),
                    run.ActualRunWidth),
                run.ActualRisersNumber));
        }
        return runs;
    }

    /// <summary>
    /// Accepts exactly one bound line as the walkline. Arcs, several curves, or a failed read give
    /// null.
    /// </summary>
    private static Line? PathLineOf(StairsRun run)
    {
        try
        {
            var path = run.GetStairsPath().ToList();
            if (path is { Count: 1 } && path[0] is Line line && path[0].IsBound)
            {
                return line;
            }
            return null;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for the whole stair when any landing is not a StairsLanding or has a non-line
    /// edge.
    /// </summary>
    private static IReadOnlyList<StairLandingReading>? LandingsOf(Document doc, Stairs stair)
    {
        var landings = new List<StairLandingReading>();
        foreach (var landingId in stair.GetStairsLandings())
        {
            if (doc.GetElement(landingId) is not StairsLanding landing)
            {
                return null;
            }
            var boundary = new List<PointXYZ>();
            // Each bound straight edge contributes its start point, in feet with Z set to 0, so a
            // closed footprint yields one point per corner.
            foreach (var curve in landing.GetFootprintBoundary())
            {
                if (curve is not Line || !curve.IsBound)
                {
                    return null;
                }
                var start = curve.GetEndPoint(0);
                boundary.Add(new PointXYZ(start.X, start.Y, 0));
            }
            // The boundary stays in feet, while the base elevation is converted to meters.
            landings.Add(new StairLandingReading(boundary, Meters(landing.BaseElevation)));
        }
        return landings;
    }

    /// <summary>
    /// Reports every authored rail of the stair as unbuilt for the same reason; it is used when the
    /// whole transaction was lost.
    /// </summary>
    private void ReportUnbuiltDerivedRails(CreateStairCommand stair, string reason)
    {
        foreach (var rail in stair.HostedRails)
        {
            ReportUnbuiltDerivedRail(stair, rail, reason);
        }
    }

    /// <summary>
    /// Deletes Revit's auto-rails after a derived-rail build. No stairs failure handler is set on
    /// this transaction.
    /// </summary>
    private void RemoveDerivedStairAutoRails(Document doc, IList<ElementId> autoRails, string stairName)
    {
        // Rails already gone are skipped, and with none standing no transaction is opened.
        var standing = autoRails.Where(id => doc.GetElement(id) is not null).ToList();
        if (standing.Count == 0)
        {
            return;
        }
        try
        {
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Delete, Noun, stairName + " auto rails"));
            tx.Start();
            doc.Delete(standing);
            // A rollback is raised as an exception, so the catch below reports it like any other
            // failure.
            if (tx.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException("Revit rolled back automatic rail removal");
            }
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Error(ex, "forward apply: stair {Stair} could not remove automatic rails", stairName);
            _inapplicableIntents?.Report(new InapplicableIntent(
                stairName,
                "railings",
                "only DSL-derived rails",
                "Revit did not remove its automatic rails",
                ex.Message,
                "high"));
        }
    }

    /// <summary>
    /// Marks every railing hosted on the stair as owned, so a later rebuild treats them as its own.
    /// </summary>
    private void MarkTheStairsRails(Document doc, ElementId stairsId, string stairName)
    {
        if (doc.GetElement(stairsId) is not Stairs stair)
        {
            return;
        }
        // Only rails hosted on the stair are marked; associated rails hosted elsewhere are not.
        var railings = HostedRailingsOf(stair);
        if (railings.Length == 0)
        {
            return;
        }
        try
        {
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, stairName + " rail ownership"));
            tx.Start();
            foreach (var railing in railings)
            {
                FennoRaOwnedRailing.Mark(railing);
            }
            // A rollback is raised as an exception and ends in a low-severity finding: the
            // unmarked rails then read as a person's, and a rebuild is refused.
            if (tx.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException("Revit rolled back the rail ownership mark");
            }
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex,
                "forward apply: stair {Stair} rails were not marked Lanlafen AI's; a rebuild will keep them as a person's",
                stairName);
            _inapplicableIntents?.Report(new InapplicableIntent(
                stairName,
                "railings",
                "rails Lanlafen AI rebuilds with the stair",
                "the stair's rails read as a person's, so a rebuild is refused",
                ex.Message,
                "low"));
        }
    }

    /// <summary>
    /// Stages one copy, regenerates so its drape is computed, and judges it. It needs the caller's
    /// open transaction.
    /// </summary>
    private HostedRailMint MintHostedRail(
        Document doc,
        ElementId sourceRailId,
        CurveLoop planPath,
        RailingType? type,
        HostedRailDrape.WalkingLine line,
        string stairName,
        string railLabel)
    {
        var staged = StageHostedRailCopy(doc, sourceRailId, planPath, type);
        // Regeneration is skipped when staging failed, since there is nothing to compute.
        if (staged.Copy is not null)
        {
            doc.Regenerate();
        }
        return JudgeStagedRail(doc, staged, line, stairName, railLabel);
    }

    /// <summary>
    /// Copies a hosted railing in place and gives the copy a new path and type.
    /// </summary>
    private static StagedRail StageHostedRailCopy(
        Document doc,
        ElementId sourceRailId,
        CurveLoop planPath,
        RailingType? type)
    {
        // Copies the source rail in place with a zero offset, so the copy keeps its host. Only the
        // first id returned is used.
        var copyId = ElementTransformUtils.CopyElement(doc, sourceRailId, XYZ.Zero)
            .FirstOrDefault(ElementId.InvalidElementId);
        if (copyId == ElementId.InvalidElementId || doc.GetElement(copyId) is not Railing copy)
        {
            return new StagedRail(null, "Revit would not copy a hosted railing");
        }
        try
        {
            // The path is set before the type. A failure in either deletes the copy, so no
            // half-made rail remains.
            copy.SetPath(planPath);
            if (type is not null && copy.GetTypeId() != type.Id)
            {
                copy.ChangeTypeId(type.Id);
            }
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            doc.Delete(copyId);
            return new StagedRail(null, "Revit refused its path or type (" + ex.Message + ")");
        }
        return new StagedRail(copy, null);
    }

    /// <summary>
    /// Keeps a staged rail copy only where its drape stands on the walking line it
    /// guards; otherwise deletes it and says why.
    /// </summary>
    private HostedRailMint JudgeStagedRail(
        Document doc,
        StagedRail staged,
        HostedRailDrape.WalkingLine line,
        string stairName,
        string railLabel)
    {
        // A failed staging passes its reason straight through.
        if (staged.Copy is not { } copy)
        {
            return new HostedRailMint(null, staged.Failure);
        }
        var copyId = copy.Id;
        BoundingBoxXYZ? box;
        try
        {
            // Reading the box can throw after a bad drape; the copy is deleted, and the reason
            // carries Revit's message.
            box = copy.get_BoundingBox(null);
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            doc.Delete(copyId);
            return new HostedRailMint(null, "Revit refused its path or type (" + ex.Message + ")");
        }
        // Top rail height of the copy's type in meters. When unknown, the drape is judged from the
        // walking line alone and the reason reads "unknown".
        double? typeHeightMeters = doc.GetElement(copy.GetTypeId()) is RailingType type
            && RevitFamilyParams.TopRailHeightFeet(type) is { } heightFeet
                ? Meters(heightFeet)
                : null;
        var typeHeight = typeHeightMeters?.ToString("F3", CultureInfo.InvariantCulture) ?? "unknown";
        var asked = FormattableString.Invariant(
            $"walking line {line.BaseMeters:F3}..{line.TopMeters:F3} m + type height {typeHeight} m");
        if (box is null)
        {
            doc.Delete(copyId);
            return new HostedRailMint(null, "its drape left no geometry (" + asked + ")");
        }
        var bottomMeters = Meters(box.Min.Z);
        var topMeters = Meters(box.Max.Z);
        // Deletes a copy whose box misses the walking line plus type height, so only rails
        // standing on the flight they guard survive.
        if (!HostedRailDrape.StandsOn(line, typeHeightMeters, bottomMeters, topMeters))
        {
            doc.Delete(copyId);
            return new HostedRailMint(null, FormattableString.Invariant(
                $"its drape landed at {bottomMeters:F3}..{topMeters:F3} m, off its {asked}"));
        }
        // A copy that stands is marked as an owned railing before it is returned.
        FennoRaOwnedRailing.Mark(copy);
        _log.Debug(
            "forward apply: stair {Stair} {Rail} stands hosted (railing {Id}, type {Type}) at {MinZ}..{MaxZ} m on its {Asked}",
            stairName,
            railLabel,
            copyId.Value,
            doc.GetElement(copy.GetTypeId())?.Name,
            bottomMeters.ToString("F3", CultureInfo.InvariantCulture),
            topMeters.ToString("F3", CultureInfo.InvariantCulture),
            asked);
        return new HostedRailMint(copy, null);
    }

    /// <summary>
    /// With no risers or no stair, nothing is pinned.
    /// </summary>
    private void PinDesiredRiserCount(Document doc, ElementId stairsId, int totalRisers, string stairName)
    {
        if (totalRisers <= 0 || doc.GetElement(stairsId) is not Stairs stair)
        {
            return;
        }
        // A stair that already shows the authored riser count is left alone, and no transaction is
        // opened.
        if (stair.ActualRisersNumber == totalRisers)
        {
            return;
        }
        try
        {
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, stairName + " risers"));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            // The log reads the actual count and riser height right after commit, so it shows what
            // Revit settled on.
            stair.DesiredRisersNumber = totalRisers;
            var status = tx.Commit();
            _log.Debug(
                "forward apply: pinned stair {Stair} DesiredRisersNumber={Desired} (actual={Actual}, actualRiserMeters={RiserH:F4}, status={Status})",
                stairName,
                totalRisers,
                stair.ActualRisersNumber,
                Meters(stair.ActualRiserHeight),
                status);
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: could not pin DesiredRisersNumber for {Stair} (non-fatal)", stairName);
        }
    }

    /// <summary>
    /// Raises the stair&apos;s own type&apos;s maximum riser height where the laid-out
    /// riser exceeds it; a shared type that cannot be duplicated is left untouched.
    /// </summary>
    private void EnsureTypeAllowsRiserHeight(
        Document doc,
        ElementId stairsId,
        double requiredRiserFeet,
        string stairName)
    {
        // Leaves the type alone when it already allows the riser. A required 0.625 ft against a
        // 0.65 ft cap writes nothing.
        if (doc.GetElement(stairsId) is not Stairs stair
            || doc.GetElement(stair.GetTypeId()) is not StairsType currentType
            || currentType.MaxRiserHeight >= requiredRiserFeet)
        {
            return;
        }
        try
        {
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, stairName + " type riser"));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new StairsFailureHandler());
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            // Resolves the owned type from the stair's current type, reusing one minted earlier
            // under the stair's name.
            var (ownedType, owned) = ResolveStairsType(doc, currentType, stairName);
            if (!owned)
            {
                _log.Warning(
                    "forward apply: stair {Stair} needs a {MaxRiser:F3}m riser but type {Type} caps at {TypeMax:F3}m and could not be duplicated; leaving the shared type untouched",
                    stairName,
                    Meters(requiredRiserFeet),
                    currentType.Name,
                    Meters(currentType.MaxRiserHeight));
                // Rolls back so a shared type is never raised for one stair.
                tx.RollBack();
                return;
            }
            // The new cap is the required riser plus 0.001 m, so it ends just above the riser the
            // stair needs.
            ownedType.MaxRiserHeight = requiredRiserFeet + Feet(0.001);
            if (stair.GetTypeId() != ownedType.Id)
            {
                stair.ChangeTypeId(ownedType.Id);
            }
            tx.Commit();
            _log.Debug(
                "forward apply: raised owned stair type {Type} MaxRiserHeight to {MaxRiser:F3}m for {Stair}",
                ownedType.Name,
                Meters(requiredRiserFeet),
                stairName);
        }
        catch (Exception ex) when (ex is not RegenerationFailedException)
        {
            _log.Warning(ex, "forward apply: could not raise type MaxRiserHeight for {Stair} (non-fatal)", stairName);
        }
    }

    /// <summary>
    /// The plan centroid of the run&apos;s solid edges near its top elevation, or
    /// null where there are none.
    /// </summary>
    private static XYZ? TopSurfaceCentroid(StairsRun run)
    {
        try
        {
            // Takes the plan average of all tessellated solid-edge points within the band of the
            // run's top elevation. A point shared by several edges is counted once per edge, so
            // this is a point average, not an area centroid.
            var topZ = run.TopElevation;
            // 5 cm, in feet.
            var band = 0.16404199475065617;
            var sx = 0d;
            var sy = 0d;
            var n = 0;

            void Visit(GeometryElement geometry)
            {
                foreach (var geometryObject in geometry)
                {
                    if (geometryObject is Solid solid)
                    {
                        foreach (Edge edge in solid.Edges)
                        {
                            foreach (var point in edge.Tessellate())
                            {
                                if (Math.Abs(point.Z - topZ) <= band)
                                {
                                    sx += point.X;
                                    sy += point.Y;
                                    n++;
                                }
                            }
                        }
                    }
                    else if (geometryObject is GeometryInstance instance)
                    {
                        // Symbol geometry is visited through its instance geometry, so nested
                        // solids are placed where they stand.
                        Visit(instance.GetInstanceGeometry());
                    }
                }
            }

            var geometry = run.get_Geometry(new Options());
            if (geometry is null)
            {
                return null;
            }
            Visit(geometry);
            // Null when no point falls in the band. The Z returned is the run's top elevation, not
            // an average.
            return n > 0 ? new XYZ(sx / n, sy / n, topZ) : null;
        }
        catch
        {
            // Any exception, of whatever type, yields null, since the result only feeds a
            // diagnostic log.
            return null;
        }
    }

    /// <summary>
    /// One authored rail ready to stage: its command, the loop built from its hosted path, its
    /// resolved type and any finding about that type.
    /// </summary>
    private sealed record PreparedDerivedRail(
        CreateRailingCommand Rail,
        CurveLoop Path,
        RailingType? Type,
        InapplicableIntent? TypeFinding);

    /// <summary>
    /// Adapts the shared failure suppressor to the preprocessor interface. Each transaction creates
    /// its own instance.
    /// </summary>
    private sealed class StairsFailureHandler : IFailuresPreprocessor
    {
        /// <summary>
        /// Created with a null argument; each call passes straight through to it.
        /// </summary>
        private readonly RevitCreatorSupport.SuppressApplyFailures _handler = new(null);

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor) =>
            _handler.PreprocessFailures(failuresAccessor);
    }

    /// <summary>
    /// Result of judging a staged copy: the standing rail, or the reason it was removed.
    /// </summary>
    private readonly record struct HostedRailMint(Railing? Standing, string? Failure);

    /// <summary>
    /// Result of staging a copy: the copy before regeneration, or the reason Revit refused it.
    /// </summary>
    private readonly record struct StagedRail(Railing? Copy, string? Failure);
}
