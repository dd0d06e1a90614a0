/*
 * Creates native Revit walls from typed wall commands, updates already bound walls in place, and
 * reports each design value to the optional inapplicable-intent sink as either refused (a finding)
 * or landed (clean). CreateWall checks the command, resolves the host level, baseline and a seed
 * wall type, and then works inside one transaction. That transaction is its own or one the caller
 * started. In it the code picks or mints the type, creates the wall and writes flip, location
 * line, top level, offsets, joins and IFC carrier parameters. Its reports run after commit or are
 * queued for the caller. UpdateWall reads the live wall, decides value by value whether to write,
 * keep or report, and returns Unchanged when nothing differs; otherwise it writes every change in
 * one transaction and then reports, re-sketches the elevation profile and stamps join types in
 * later transactions. Both paths read the document set by SetActiveDocument, which must be called
 * first, and share the sink and the logger.
 */
namespace RevitAddin;

using System.Globalization;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

/// <summary>
/// Forward-apply creator for walls. Given a typed <see cref="CreateWallCommand"/> and the ACTIVE
/// <see cref="Document"/>, it creates a native <see cref="Wall"/> and returns its ElementId wire value, and it
/// updates an already bound wall in place, keeping its ElementId.
/// </summary>
/// <remarks>
/// The wall type is resolved by name, by a minted name derived from the designed layers, or duplicated from the
/// document's default wall type. The wall is hosted on the nearest resolved <see cref="Level"/>. Every design value
/// Revit refuses is reported through the inapplicable-intent sink; a value that lands is reported clean.
/// </remarks>
public sealed partial class RevitWallCreator
{
    /// <summary>
    /// Upper bound on settle rounds in SettleJoins. If wall ends are still moving after this many
    /// rounds, the settle is refused with KeptMoving true. Because a clean stop needs round 2 or
    /// later, at least two rounds always run unless a round is refused.
    /// </summary>
    private const int MaxSettleRounds = 4;

    /// <summary>
    /// Length tolerance in feet used by every no-op comparison here: unconnected height, top
    /// offset, the lies-on-circle, ellipse and run checks, and the profile decision. A live value
    /// within it of the design is treated as already matching and is not written.
    /// </summary>
    private const double NoOpToleranceFeet = RevitLengthUnits.NoOpToleranceFeet;

    private readonly ILogger _log;

    /// <summary>
    /// Optional; every report goes through a null-conditional call, so with no sink all findings
    /// and clean reports are dropped while the writes to Revit still happen.
    /// </summary>
    private readonly IInapplicableIntentSink? _inapplicableIntents;

    /// <summary>
    /// The document every create and update acts on. Each call reads it once into a local at its
    /// start, so calling SetActiveDocument during a call does not change the document that call
    /// works on.
    /// </summary>
    private Document? _activeDocument;

    /// <summary>
    /// Creates the wall creator.
    /// </summary>
    /// <param name="log">The add-in's shared Serilog logger.</param>
    /// <param name="inapplicableIntents">Receives the design values Revit could not take; null reports nothing.</param>
    public RevitWallCreator(ILogger log, IInapplicableIntentSink? inapplicableIntents = null)
    {
        // A null logger is rejected at construction; the sink may stay null.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    // Set the active document BEFORE each apply pass; null means every wall is deferred with a logged warning.
    public void SetActiveDocument(Document? document) => _activeDocument = document;

    /// <summary>
    /// Called when a write did not land in Revit.
    /// </summary>
    public Action<UnlandedWrite>? WriteDidNotLand { get; set; }

    /// <summary>
    /// Creates one wall from the design's run, on the resolved level of the active document.
    /// </summary>
    /// <param name="command">The typed wire command.</param>
    /// <param name="ownsLiveElement">True for every live element this batch has already created or adopted;
    /// null answers false.</param>
    /// <returns>The new Wall's ElementId wire value (long), or null when no wall could be created.</returns>
    public long? CreateWall(CreateWallCommand command, Func<long, bool>? ownsLiveElement = null) =>
        CreateWall(command, ownsLiveElement, null, null, null);

    /// <summary>
    /// Creates a wall, optionally inside a borrowed transaction whose committed reports are deferred.
    /// </summary>
    /// <param name="command">The typed wire command.</param>
    /// <param name="ownsLiveElement">A test that reports whether this batch owns a live element.</param>
    /// <param name="beforeCommit">A callback that binds the new wall before Revit finishes the transaction.</param>
    /// <param name="borrowedTransaction">A started transaction owned by the caller, or null.</param>
    /// <param name="committedReports">Receives the reports to run once the borrowed transaction commits.</param>
    /// <returns>The ElementId value for the new wall.</returns>
    internal long? CreateWall(
        CreateWallCommand command,
        Func<long, bool>? ownsLiveElement,
        Action<Wall>? beforeCommit,
        Transaction? borrowedTransaction = null,
        List<Action>? committedReports = null)
    {
        // The check after this throws when exactly one of the borrowed transaction and the
        // deferred report list is given. Both null means a self-owned transaction with immediate
        // reports; both set means the caller commits and later runs the queued reports.
        ArgumentNullException.ThrowIfNull(command);
        if (borrowedTransaction is null != (committedReports is null))
        {
            throw new ArgumentException("A borrowed wall transaction requires deferred committed reports.");
        }

        // An assembly source whose IFC class cannot sit on a native wall is refused before the
        // document is touched. It is reported as a high-severity assembly_source finding with
        // empty requested and live text, and no wall is created.
        if (!SourceWallAssemblySpec.HasCompatibleNativeClass(command))
        {
            _inapplicableIntents?.Report(new InapplicableIntent(
                command.SourceName, "assembly_source", string.Empty, string.Empty,
                "The measured native wall cannot validly retain the source IFC class; preserve it for reconciliation.",
                "high"));
            return null;
        }

        // The document field is read once here; with none set, the wall is deferred with a warning
        // instead of reported, and null is returned.
        Document? doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring wall {Wall}", command.SourceName);
            return null;
        }

        // The level nearest the design's base elevation, using the named base level as an extra
        // input, becomes the wall's host. A document with no level at all stops creation here,
        // because Wall.Create needs a level id.
        Level? level = RevitCreatorSupport.ResolveNearestLevel(doc, command.BaseElevationMeters, command.BaseLevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping wall {Wall}", command.SourceName);
            return null;
        }

        WallBaseline? baseline = BuildBaseline(command);
        // The requested axis kind is computed even when the baseline is null, so the curve report
        // can still name what the design asked for (straight, arc or ellipse) from the arc point
        // or ellipse alone.
        AxisKind axisKind = ElementAxis.RequestedKind(baseline?.Axis, command.PointOnArcMeters, command.EllipseMeters);
        if (baseline is null)
        {
            ReportWallCurveInapplicable(command, axisKind, "the axis was refused before it reached Revit");
            _log.Warning("forward apply: zero-length wall {Wall}; skipping", command.SourceName);
            return null;
        }

        // The baseline is held in feet; these Revit points are used for the profile loop and its
        // normal, while the curve passed to Wall.Create comes from the axis itself.
        XYZ start = new(baseline.Value.StartFeet.X, baseline.Value.StartFeet.Y, baseline.Value.StartFeet.Z);
        XYZ end = new(baseline.Value.EndFeet.X, baseline.Value.EndFeet.Y, baseline.Value.EndFeet.Z);

        double heightFeet = baseline.Value.HeightFeet;

        // This is only a seed: the default wall type, or the first WallType found. The real type
        // is chosen later inside the transaction. An invalid id here means the document holds no
        // wall type at all, so nothing can be created.
        ElementId wallTypeId = ResolveWallType(doc);
        if (wallTypeId == ElementId.InvalidElementId)
        {
            _log.Warning("forward apply: no WallType in document; skipping wall {Wall}", command.SourceName);
            return null;
        }
        // Set just before the caller's beforeCommit callback runs. After that, a failed commit or
        // an exception no longer produces the wall-curve finding from this method, since the wall
        // had already been created and handed to the caller.
        bool beforeCommitRan = false;

        try
        {
            // Built before the transaction; used only by the plain Wall.Create branch, while a
            // profiled straight wall is created from its loop instead.
            Curve locationLine = baseline.Value.Axis.ToRevitCurve();
            bool structureRebuilt = false;
            InapplicableIntent? topFinding = null;
            bool baseStandsIn = WallVerticalPlan.BaseStatement(command)
                .NamesALevelMissingFrom(RevitCreatorSupport.LevelCandidatesOf(doc));
            // Starts null and is set right after the wall exists. The join policy reads it through
            // a closure, so join failures raised after creation count the new wall as owned even
            // though its id was unknown when the policy was built.
            long? createdWallId = null;

            // Unjoin only elements THIS batch owns or is creating: a user-drawn join keeps refusing.
            RevitCreatorSupport.SuppressApplyFailures failureSuppressor = RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(
                JoinFailurePolicy.OwnedOrBeingCreated(ownsLiveElement ?? (_ => false), () => createdWallId),
                null,
                false);

            Wall wall;
            WallIfcCarrierDecision carriers;
            IReadOnlyList<string> refusedCarriers;
            // An own transaction is created only when nothing was borrowed. The using block
            // disposes only that one, and a borrowed transaction is left open for its owner.
            using (Transaction? ownTransaction = borrowedTransaction is null
                ? RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(
                    TransactionOp.Create, "Wall", command.SourceName))
                : null)
            {
                // One name for whichever transaction is in use. Only an own transaction is started
                // and given the failure preprocessor here; a borrowed one keeps whatever failure
                // handling its owner installed.
                Transaction transaction = borrowedTransaction ?? ownTransaction!;
                if (ownTransaction is not null)
                {
                    transaction.Start();
                    // Install BEFORE Wall.Create, not after.
                    var transactionFailureOptions = transaction.GetFailureHandlingOptions();
                    transactionFailureOptions.SetFailuresPreprocessor(failureSuppressor);
                    // Clearing failures after rollback, together with the preprocessor, lets a
                    // refused commit come back as a non-committed status that the code below
                    // reports, without leaving those failures posted.
                    transactionFailureOptions.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(transactionFailureOptions);
                }

                // The stacked branch bypasses ResolveWallTypeFull entirely, so no minting,
                // duplication or structure rebuild happens for a stacked design, and
                // structureRebuilt stays false.
                if (StackedWallTypeResolution.IsStacked(command.WallKindName))
                {
                    // A stacked design names a stacked wall type; honour it before the basic resolver can
                    // replace it with an attribute-matching basic type.
                    IReadOnlyList<WallTypeInfo> typeInfos = QueryWallTypeInfos(doc);
                    StackedWallDecision stackedDecision = StackedWallTypeResolution.Decide(
                        command.WallKindName, command.TypeName.Value, typeInfos);
                    // Refused means no stacked WallType with the design's name is loaded. Only an
                    // own transaction is rolled back; a borrowed one is left for its owner.
                    // Returning from inside the using block disposes the own transaction.
                    if (stackedDecision == StackedWallDecision.Refused)
                    {
                        _inapplicableIntents?.Report(new InapplicableIntent(
                            command.SourceName, "family_type", command.TypeName.Value,
                            "(no matching stacked WallType in the project)",
                            StackedWallTypeResolution.MissingTypeReason(command.TypeName.Value), "high"));
                        _log.Warning("forward apply: no stacked WallType named '{Name}' in document; parking wall {Wall}",
                            command.TypeName.Value, command.SourceName);
                        if (ownTransaction is not null)
                        {
                            transaction.RollBack();
                        }
                        return null;
                    }

                    // Decide did not refuse, so the named stacked type's id replaces the default
                    // seed id for Wall.Create.
                    wallTypeId = FindStackedWallTypeId(doc, command.TypeName.Value);
                }
                else
                {
                    // Runs inside the started transaction because it may duplicate and edit a wall
                    // type. structureRebuilt comes back true only when a duplicated type had its
                    // compound structure rebuilt from the designed layers, and it is used later
                    // for the post-commit structure report.
                    wallTypeId = ResolveWallTypeFull(doc, wallTypeId, command, null, out structureRebuilt);
                }

                // A caller sharing its transaction is only given basic wall types. A stacked or
                // curtain type, or an id that resolves to no WallType, throws here; the catch
                // below turns that into a logged error and a null result.
                if (borrowedTransaction is not null)
                {
                    WallType? sharedType = doc.GetElement(wallTypeId) as WallType;
                    if (sharedType is null || sharedType.Kind != WallKind.Basic)
                    {
                        throw new InvalidOperationException("A shared wall transaction requires a basic wall type.");
                    }
                }

                // A straight run with an elevation profile is created with its native profile sketch.
                IList<Curve>? creationLoop = baseline.Value.Axis.Kind != AxisKind.Straight ? null
                    : RevitCreatorSupport.BuildElevationProfileLoop(command.ElevationProfile, start, end, command.BaseOffsetMeters);
                // A loop exists only for a straight axis with a buildable elevation profile. The
                // normal is the horizontal perpendicular to the run: Z crossed with the run
                // direction, so a run along +X gives a +Y normal.
                if (creationLoop is not null)
                {
                    XYZ normal = XYZ.BasisZ.CrossProduct(end - start).Normalize();
                    wall = RevitCreatorSupport.CreateProfiledWall(
                        doc,
                        creationLoop,
                        command.ElevationProfile,
                        wallTypeId,
                        level.Id,
                        command.BaseOffsetMeters,
                        normal);
                    // The wall's new profile sketch is compared with an empty set of earlier
                    // locks, so every lock it carries is treated as new.
                    RevitReplacementProtection.MarkNewSketchLocks(wall, new HashSet<long>());
                }
                else
                {
                    // Height is the unconnected height in feet and the base offset is converted
                    // from meters; the two false arguments create the wall unflipped and
                    // non-structural, and flip is set afterwards.
                    wall = Wall.Create(doc, locationLine, wallTypeId, level.Id, heightFeet, FeetFromMeters(command.BaseOffsetMeters), false, false);
                }

                FennoRaWrittenLevel.WallBase.Settle(wall, level.Id, baseStandsIn);
                // From here on the join policy sees the new wall as owned, so join failures
                // against it can be unjoined during this commit.
                createdWallId = wall.Id.Value;
                // A straight design whose native line is not parallel to the run cannot take the
                // authored flip. The throw lands in the catch, which reports the curve and returns
                // null; an own transaction is disposed without a commit.
                if (!TryApplyFlipped(wall, command.Flipped, baseline.Value.Axis))
                    throw new InvalidOperationException(
                        "The native wall axis cannot represent the authored material orientation.");
                // The location line is written only when the parameter exists and is writable;
                // otherwise the wall keeps Revit's default, and ReportLiveValues reports any
                // divergence after commit.
                Parameter? locationLineParameter = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                if (locationLineParameter is not null && !locationLineParameter.IsReadOnly)
                    locationLineParameter.Set(WallLocationLineMapping.ToRevitIndex(command.LocationLineRef));
                // The top is bound before the top offset is applied because SettableTopOffset
                // returns a parameter only while the top constraint is bound to a level; with an
                // unconnected top, the offset write is skipped.
                topFinding = BindTopLevel(doc, wall, command, level);
                ApplyTopOffset(SettableTopOffset(wall), command.TopOffsetMeters);
                ApplyWallJoins(wall, command);
                // Carriers are decided after the base, top and location-line writes so the facts
                // read from the wall reflect the values just written. On create there is no update
                // context, so the last-written structural usage is an empty string.
                carriers = DecideIfcCarriers(wall, command, null, false);
                refusedCarriers = ApplyIfcCarriers(wall, carriers);

                RevitHostTypeProvenance.StampAssignment(wall, command);
                if (command.AssemblySource is not null)
                    RevitSourceWallAssembly.Stamp(wall, command.AssemblySource, "WallInstance", "IfcWall");
                // The callback runs inside the still-open transaction, so whatever it writes is
                // committed or rolled back with the wall. The flag is set before the call, so an
                // exception thrown by the callback also skips the curve finding.
                if (beforeCommit is not null)
                {
                    beforeCommitRan = true;
                    beforeCommit(wall);
                }

                // A borrowed transaction counts as committed here; its real commit belongs to the
                // caller, which is why the reports below are queued instead of run.
                var commitStatus = ownTransaction is null
                    ? TransactionStatus.Committed
                    : transaction.Commit();
                // On a refused commit, if the callback has not run, an unowned join is reported
                // first. ReportUnownedJoin returns false when it reported nothing, and only then
                // is the curve finding reported with the described rollback. The warning lists any
                // unowned element ids found at the join.
                if (commitStatus is not TransactionStatus.Committed)
                {
                    if (!beforeCommitRan
                        && !failureSuppressor.ReportUnownedJoin(
                            _inapplicableIntents,
                            command.SourceName,
                            "wall",
                            JoinBlockedOperation.Create))
                        ReportWallCurveInapplicable(command, axisKind, RevitCreatorSupport.DescribeRollback(transaction, commitStatus));
                    _log.Warning(
                        "forward apply: wall {Wall} not committed (status={Status}; unowned elements at the join: {Unowned})",
                        command.SourceName,
                        commitStatus,
                        string.Join(",", failureSuppressor.LastUnownedJoinElementIds));
                    return null;
                }
            }

            // A plain local copy of the nullable baseline's value, so the closure below can pass
            // it by in reference.
            WallBaseline committedBaseline = baseline.Value;
            // These reports describe committed state, so they run only after a commit.
            // StampWallJoinTypes opens its own transaction, so it must not run while the main
            // transaction is still open. The join, base_level and location_line fields are
            // reported clean or as findings in the same order every time.
            Action reportCommitted = () =>
            {
                _inapplicableIntents?.ReportClean(command.SourceName, "join");
                if (topFinding is not null)
                    _inapplicableIntents?.Report(topFinding);
                if (baseStandsIn)
                    _inapplicableIntents?.Report(LevelConstraintRebind.StandInFinding(
                        command.SourceName, "wall", "base_level", "Base Constraint",
                        command.BaseLevelName.Name.Value, level.Name));
                else
                    _inapplicableIntents?.ReportClean(command.SourceName, "base_level");
                StampWallJoinTypes(doc, wall, command, TransactionOp.Create);
                ReportTypeOutcome(doc, wall, command, structureRebuilt, null);
                ReportIfcCarriers(command, carriers, refusedCarriers);
                ReportLiveValues(wall, command, false);
                ReportCurvedProfileConflict(command, in committedBaseline);
                _inapplicableIntents?.ReportClean(command.SourceName, "location_line");
            };
            // With no borrowed transaction the wall has already committed, so the reports run now.
            // Otherwise they are appended for the caller to run after its own commit.
            if (committedReports is null)
                reportCommitted();
            else
                committedReports.Add(reportCommitted);

            return wall.Id.Value;
        }
        catch (Exception ex)
        {
            // Any exception, from type resolution, creation, the flip mapping or the shared-type
            // check, ends with a null result. The curve finding is skipped once the callback has
            // run, and the log records the ids and height in use at the time of the throw.
            if (!beforeCommitRan)
                ReportWallCurveInapplicable(command, axisKind, "the host threw: " + ex.Message);
            _log.Error(
                ex,
                "forward apply: Wall.Create failed for {Wall} (wallTypeId={WallType}, levelId={Level}, heightFt={Height})",
                command.SourceName,
                wallTypeId.Value,
                level.Id.Value,
                heightFeet);
            return null;
        }
    }

    /// <summary>
    /// Duplicates the source type under the given name and registers it, sets its function when the
    /// design's function maps to a code, then either rebuilds the compound structure from the
    /// designed layers or scales the existing layers to the designed width. Any exception is
    /// reported as a family_type finding and returns null, and callers then keep the base type id.
    /// structureRebuilt becomes true only when the rebuild succeeds.
    /// </summary>
    private WallType? DuplicateWithAttributes(
        Document doc, WallType source, string name, CreateWallCommand command, out bool structureRebuilt)
    {
        structureRebuilt = false;
        try
        {
            WallType duplicate = (WallType)source.Duplicate(name);
            RevitCreatorSupport.RegisterWallType(doc, duplicate);
            // An unmapped or empty function leaves the duplicate with the source type's function.
            int? functionCode = WallFunctionResolution.TryMapFunction(command.Function);
            if (functionCode.HasValue)
                duplicate.Function = (WallFunction)functionCode.Value;
            // A compound structure is rebuilt from the designed layers before any width scaling.
            if (command.Layers.Count > 0
                && duplicate.Kind == WallKind.Basic
                && RevitCompoundStructureRebuilder.TryRebuild(
                    duplicate, command.Layers, _log, command.SourceName, _inapplicableIntents, command.StatedCore))
            {
                structureRebuilt = true;
                _log.Debug("forward apply: rebuilt {Count}-layer compound structure on wall type {Type} for {Wall}",
                    command.Layers.Count, name, command.SourceName);
                RevitHostTypeProvenance.StampDuplicate(duplicate, command);
                return duplicate;
            }

            // Reached when there are no layers, the type is not basic, or the rebuild failed. A
            // thickness of zero or less leaves the duplicated width untouched.
            if (command.ThicknessMeters > 0)
            {
                // Width is derived and read-only: scale every layer PROPORTIONALLY to reach the target width.
                // A curtain/stacked wall type carries no measurable layer structure; its designed width is reported.
                CompoundStructure? compound = duplicate.GetCompoundStructure();
                // The target is the buildable width in feet. The current width is the compound
                // structure's width, or 0 when the type has none. The last argument is the
                // comparison tolerance.
                WallWidthScale widthScale = WallWidthScale.Evaluate(
                    FeetFromMeters(CompoundStructurePlan.BuildableWidthMeters(command.Layers, command.ThicknessMeters)),
                    compound?.GetWidth() ?? 0,
                    1e-09);
                // Every case other than a Scale action on a real compound structure falls to the
                // warning branch below and is reported as a high-severity width finding.
                if (widthScale.Action is WallWidthAction.Scale && compound is not null)
                {
                    for (int i = 0; i < compound.LayerCount; i++)
                    {
                        double layerWidth = compound.GetLayerWidth(i);
                        // Each layer with a positive width is multiplied by the same factor, and
                        // zero-width layers stay zero. For example, a factor of 1.2 turns 0.5 ft
                        // and 0.25 ft layers into 0.6 ft and 0.3 ft.
                        if (layerWidth > 0) compound.SetLayerWidth(i, layerWidth * widthScale.Factor);
                    }
                    // The scaled structure is written back to the duplicated type; only this
                    // duplicate changes, not the source type.
                    duplicate.SetCompoundStructure(compound);
                }
                else
                {
                    _log.Warning(
                        "forward apply: wall type {Type} has no measurable layer structure (curtain/stacked); width {Width}m NOT applied ({Wall})",
                        name,
                        command.ThicknessMeters,
                        command.SourceName);
                    _inapplicableIntents?.Report(new InapplicableIntent(
                        command.SourceName, "width", $"{command.ThicknessMeters} m", "(type has no measurable width)",
                        "curtain/stacked wall type — width not supported", "high"));
                }
            }

            // Logged and stamped for every successful duplicate that took the scaling path,
            // whether or not the width was applied.
            _log.Debug("forward apply: duplicated wall type {Base} -> {Duplicate} (width={Width}m, function={Function}) for {Wall}",
                source.Name, name, command.ThicknessMeters, command.Function, command.SourceName);
            RevitHostTypeProvenance.StampDuplicate(duplicate, command);
            return duplicate;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "forward apply: could not duplicate wall type {Base} as {Name} ({Wall}); keeping type as-is",
                source.Name, name, command.SourceName);
            _inapplicableIntents?.Report(new InapplicableIntent(command.SourceName, "family_type", name, source.Name,
                "could not duplicate wall type: " + ex.Message, "high"));
            return null; // caller falls back to the plain base wall type
        }
    }

    /// <summary>
    /// The host-type index narrows candidates by the converted name; the exact ordinal comparison
    /// that follows keeps only a type whose Name equals the given string, and the first such type
    /// wins.
    /// </summary>
    private static WallType? FindWallTypeByName(Document doc, string name) =>
        RevitCreatorSupport.HostTypesOf(doc).Named(typeof(WallType), RevitName.FromDsl(name))
            .OfType<WallType>()
            .FirstOrDefault(type => type.Name == name);

    /// <summary>
    /// Names are tried in list order and the first one found wins, so callers put the canonical
    /// minted name first and its alternates after it.
    /// </summary>
    private static WallType? FindWallTypeByAnyName(Document doc, IReadOnlyList<string> names) =>
        names.Select(name => FindWallTypeByName(doc, name))
            .FirstOrDefault(type => type is not null);

    /// <summary>The document's <see cref="WallType"/>s as kind-aware projections, for
    /// <see cref="StackedWallTypeResolution"/>.</summary>
    private static IReadOnlyList<WallTypeInfo> QueryWallTypeInfos(Document doc) =>
        RevitCreatorSupport.WallTypesOf(doc)
            .Select(t => new WallTypeInfo(t.Name, t.Kind is WallKind.Stacked))
            .ToList();

    /// <summary>The loaded STACKED wall type named <paramref name="typeName"/>, or
    /// <see cref="ElementId.InvalidElementId"/>.</summary>
    private static ElementId FindStackedWallTypeId(Document doc, string typeName) =>
        RevitCreatorSupport.WallTypesOf(doc).FirstOrDefault(t => t.Kind is WallKind.Stacked && t.Name == typeName)?.Id
        ?? ElementId.InvalidElementId;

    // A wall's width is the SUM of its compound-structure layer widths; a wall type without a compound
    // structure (curtain walls, stacked walls) has no measurable width.
    private static bool HasMeasurableWidth(WallType type) =>
        type.Kind == WallKind.Basic && type.GetCompoundStructure() is not null;

    /// <summary>
    /// Used to compare a type's width in feet against the design's meters in WallTypeSatisfies and
    /// TryRepairWallBoundary.
    /// </summary>
    private static double MetersFromFeet(double feet) => feet * RevitLengthUnits.MetersPerFoot;

    /// <summary>
    /// False both when the flip cannot be mapped onto the native axis and when it maps but the
    /// wall's Flipped differs.
    /// </summary>
    private static bool FlippedMatches(Wall wall, bool sourceFlipped, ElementAxis sourceAxis) =>
        TryMapFlipped(wall, sourceFlipped, sourceAxis, out bool expected) && wall.Flipped == expected;

    /// <summary>
    /// Which of the wall instance's IFC carrier fields are written or withheld, given the live values.
    /// </summary>
    private static WallIfcCarrierDecision DecideIfcCarriers(Wall wall, CreateWallCommand command, UpdateContext? update, bool personOwnsTheTop = false)
    {
        // Facts come from the live wall. On create the last-written structural usage is an empty
        // string. On update it comes from the last written command, falling back to the live
        // structural-usage text and then to null.
        WallIfcCarrierFacts facts = ReadIfcCarrierFacts(wall);
        string? lastWrittenStructuralUsage = update is { } context
            ? context.LastWrittenValue<CreateWallCommand, string?>(
                written => written.StructuralUsage, facts.StructuralUsage?.Text, null)
            : string.Empty;
        return WallIfcCarrierPlan.Decide(command, facts with
        {
            LastWrittenStructuralUsage = lastWrittenStructuralUsage,
        }, personOwnsTheTop);
    }

    /// <summary>
    /// Gathers the live facts the carrier plan needs: stacked-member status, IFC export class,
    /// group membership, top binding, the top-offset marker, native offsets and location line, and
    /// the shared-parameter stamps. A missing top-offset parameter reads as 0 m.
    /// </summary>
    internal static WallIfcCarrierFacts ReadIfcCarrierFacts(Wall wall) =>
        new(
            wall.IsStackedWallMember,
            WallIfcCarrierPlan.ExportsAsIfcWallFor(
                wall.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)?.AsString()),
            wall.GroupId != ElementId.InvalidElementId,
            HasTopLevelConstraint(wall),
            FennoRaStamp.WallTopOffsetWrittenWhileLevelBound.IsMarked(wall),
            RevitLengthUnits.ToMeters(
                wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0),
            NativeBaseOffsetMeters(wall),
            NativeLocationLineIndex(wall),
            null,
            SharedParameterStamping.Read(wall, "FennoRa_WallBaseOffset", StorageType.Double),
            SharedParameterStamping.Read(wall, "FennoRa_WallLocationLine", StorageType.String),
            SharedParameterStamping.Read(wall, "FennoRa_WallTopOffset", StorageType.Double),
            SharedParameterStamping.Read(wall, "FennoRa_WallStructuralUsage", StorageType.String),
            SharedParameterStamping.Read(wall, "FennoRa_WallKind", StorageType.String));

    /// <summary>
    /// Null when the wall has no base-offset parameter, so callers can tell a missing parameter
    /// apart from a 0 m offset.
    /// </summary>
    private static double? NativeBaseOffsetMeters(Wall wall)
    {
        Parameter? parameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
        return parameter is null ? null : RevitLengthUnits.ToMeters(parameter.AsDouble());
    }

    /// <summary>
    /// Null when the parameter is missing; the integer is Revit's location-line index and is mapped
    /// to design names elsewhere.
    /// </summary>
    private static int? NativeLocationLineIndex(Wall wall) =>
        wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger();

    /// <summary>
    /// Writes every planned stamp and returns the names of those that failed. The top-offset marker
    /// is updated only when the top-offset stamp itself was not refused, so the marker never
    /// describes a value that failed to land.
    /// </summary>
    internal static List<string> ApplyIfcCarriers(Wall wall, WallIfcCarrierDecision decision)
    {
        var refused = new List<string>();
        foreach (StampWrite write in decision.Writes)
        {
            if (!SharedParameterStamping.Write(wall, write))
                refused.Add(write.ParameterName);
        }

        if (!refused.Contains("FennoRa_WallTopOffset", StringComparer.Ordinal))
            ApplyTopOffsetFact(wall, decision);

        // The structural-significance flag is written only when the decision carries a value and
        // the parameter exists, is writable and stores an integer; a missing or read-only
        // parameter is skipped without a report.
        if (decision.StructuralSignificant is { } significant
            && wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT) is { IsReadOnly: false } analytical
            && analytical.StorageType == StorageType.Integer)
        {
            analytical.Set(RevitBooleanEncoding.ToParameterInteger(significant));
        }
        return refused;
    }

    /// <summary>
    /// Tri-state: true stamps the marker, false clears it, and null leaves whatever the wall
    /// already carries.
    /// </summary>
    private static void ApplyTopOffsetFact(Wall wall, WallIfcCarrierDecision decision)
    {
        if (decision.TopOffsetWrittenWhileLevelBound is true)
            FennoRaStamp.WallTopOffsetWrittenWhileLevelBound.Stamp(wall);
        else if (decision.TopOffsetWrittenWhileLevelBound is false)
            FennoRaStamp.WallTopOffsetWrittenWhileLevelBound.Clear(wall);
    }

    /// <summary>
    /// Logs the withheld carriers grouped by reason, and reports the carriers that failed to land
    /// (or reports the export trait clean).
    /// </summary>
    private void ReportIfcCarriers(CreateWallCommand command, WallIfcCarrierDecision decision, IReadOnlyList<string> refused)
    {
        // Skips with reason None are ignored. The rest are grouped so each distinct reason logs
        // one warning that lists all of its parameter names.
        foreach (IGrouping<WallStampSkip, WallIfcCarrierSkip> reason in decision.Skips
            .Where(skip => skip.Reason is not WallStampSkip.None)
            .GroupBy(skip => skip.Reason))
        {
            _log.Warning(
                "forward apply: wall {Wall} left {Parameters} unwritten ({Reason}) until they can be written. An IFC export carries the value such a parameter held before, and no FennoRa value for one never written.",
                command.SourceName, reason.Select(skip => skip.ParameterName).ToArray(), reason.Key);
        }
        // One finding covers both withheld and refused carriers; when there is none, ifc_export is
        // reported clean.
        InapplicableIntent? finding = WallIfcCarrierPlan.UnwrittenCarriers(command.SourceName, decision.Skips, refused);
        if (finding is not null)
            _log.Warning("forward apply: wall {Wall}: {Reason}", command.SourceName, finding.Reason);
        ReportOrClean(command.SourceName, "ifc_export", finding);
    }

    /// <summary>
    /// The last-written base offset comes from the previous command and falls back to the live
    /// value. The helper weighs the design, live and last-written values, whether a person owns the
    /// base, and the write intent.
    /// </summary>
    private static WallLiveValueWrite DecideBaseOffsetWrite(
        Wall wall,
        CreateWallCommand target,
        bool personOwnsTheBase,
        UpdateContext context)
    {
        double? live = NativeBaseOffsetMeters(wall);
        double? lastWritten = context.LastWrittenValue<CreateWallCommand, double?>(
            written => written.BaseOffsetMeters, live, default);
        return WallLiveValues.DecideBaseOffset(
            target.BaseOffsetMeters, live, lastWritten, personOwnsTheBase, context.Intent);
    }

    /// <summary>
    /// The live index is mapped to a design reference name, and is null when the parameter is
    /// missing. The decision receives the raw index, while the last-written value is compared as a
    /// name.
    /// </summary>
    private static WallLiveValueWrite DecideLocationLineWrite(
        Wall wall,
        CreateWallCommand target,
        UpdateContext context)
    {
        int? liveIndex = NativeLocationLineIndex(wall);
        string? live = liveIndex is { } index ? WallLocationLineMapping.FromRevitIndex(index) : null;
        string? lastWritten = context.LastWrittenValue<CreateWallCommand, string?>(
            written => written.LocationLineRef, live, null);
        return WallLiveValues.DecideLocationLineReference(target.LocationLineRef, liveIndex, lastWritten, context.Intent);
    }

    /// <summary>
    /// Sets the parameter when the wall has it and it is writable.
    /// </summary>
    private static void SetIfWritable(Wall wall, BuiltInParameter parameter, double value)
    {
        // Does nothing, and reports nothing, when the wall lacks the parameter or it is read-only;
        // the post-commit live-value report is where such a skipped write becomes visible.
        Parameter? p = wall.get_Parameter(parameter);
        if (p is not null && !p.IsReadOnly)
            p.Set(value);
    }

    private static void SetIfWritable(Wall wall, BuiltInParameter parameter, int value)
    {
        Parameter? p = wall.get_Parameter(parameter);
        if (p is not null && !p.IsReadOnly)
            p.Set(value);
    }

    /// <summary>
    /// Reports the base offset and location-line reference the live wall holds against the design.
    /// </summary>
    private void ReportLiveValues(Wall wall, CreateWallCommand command, bool personOwnsTheBase)
    {
        // Compares the committed live values with the design. When a person owns the base, that
        // flag goes to the base-offset comparison so a person's offset can be judged on that
        // footing.
        InapplicableIntent? baseFinding = WallLiveValues.BaseOffsetDivergence(
            command.SourceName, command.BaseOffsetMeters, NativeBaseOffsetMeters(wall), personOwnsTheBase);
        ReportOrClean(command.SourceName, "base_offset", baseFinding);
        InapplicableIntent? locationLineFinding = WallLiveValues.LocationLineReferenceDivergence(
            command.SourceName, command.LocationLineRef, NativeLocationLineIndex(wall));
        ReportOrClean(command.SourceName, "location_line_reference", locationLineFinding);
    }

    /// <summary>
    /// Reports the finding, or reports the field clean when there is none.
    /// </summary>
    private void ReportOrClean(string element, string field, InapplicableIntent? finding)
    {
        // Every field goes out exactly once: as the finding when there is one, otherwise as clean.
        if (finding is not null)
            _inapplicableIntents?.Report(finding);
        else
            _inapplicableIntents?.ReportClean(element, field);
    }

    // Writes the design curve; a profiled straight wall keeps its current run direction.
    private static void WriteDesignCurve(LocationCurve location, ElementAxis axis, bool profiled)
    {
        Curve design = axis.ToRevitCurve();
        // Reversal applies only to a profiled wall whose live and design curves are both lines
        // pointing opposite ways (negative dot product). For example, a live run along +X and a
        // design run along −X gets the design line written reversed, so the run keeps its current
        // direction.
        bool reverse = profiled && location.Curve is Line currentLine && design is Line designLine && currentLine.Direction.DotProduct(designLine.Direction) < 0;
        location.Curve = reverse ? design.CreateReversed() : design;
    }

    /// <summary>
    /// A wall on a non-default location line can be moved by a regeneration after its curve was written;
    /// regenerate and write the design curve back when it strayed.
    /// </summary>
    private static void PutBackALineLaterWritesMoved(Document doc, Wall wall, ElementAxis axis, bool profiled)
    {
        // A missing parameter or the default reference returns at once; only a wall on another
        // location line is regenerated and checked.
        if (NativeLocationLineIndex(wall) is not { } index ||
            index == WallLocationLineMapping.ToRevitIndex(WallLocationLineMapping.DefaultReference))
        {
            return;
        }

        // Regeneration applies the pending writes first, so a curve moved by them is visible
        // before it is compared with the design axis.
        doc.Regenerate();
        if (wall.Location is LocationCurve location &&
            !LocationLineRule.Exact.Matches(location.Curve.ToElementAxis(), axis))
        {
            WriteDesignCurve(location, axis, profiled);
        }
    }

    /// <summary>
    /// Flips only when the mapped native state differs from the wall's, so calling this again on a
    /// matching wall changes nothing; false leaves the wall unflipped.
    /// </summary>
    private static bool TryApplyFlipped(Wall wall, bool sourceFlipped, ElementAxis sourceAxis)
    {
        if (!TryMapFlipped(wall, sourceFlipped, sourceAxis, out bool nativeFlipped))
        {
            return false;
        }

        if (wall.Flipped != nativeFlipped)
        {
            wall.Flip();
        }

        return true;
    }

    /// <summary>
    /// A straight native wall whose two endpoints exactly reverse the design axis is an alternate run
    /// encoding. Map those two geometries to Revit's side-alignment state. A non-straight design axis keeps
    /// the source flip; a straight design on a non-line location, or a run not parallel to it, cannot be mapped.
    /// </summary>
    private static bool TryMapFlipped(Wall wall, bool sourceFlipped, ElementAxis sourceAxis, out bool nativeFlipped)
    {
        // Defaults to the source flip, which is the answer kept for every non-straight axis.
        nativeFlipped = sourceFlipped;
        if (sourceAxis.Kind != AxisKind.Straight)
        {
            return true;
        }

        if (wall.Location is not LocationCurve { Curve: Line nativeLine })
        {
            return false;
        }

        // Only the horizontal run is compared; Z differences between the design ends are ignored.
        XYZ sourceRun = new(
            sourceAxis.EndFeet.X - sourceAxis.StartFeet.X,
            sourceAxis.EndFeet.Y - sourceAxis.StartFeet.Y,
            0);
        // A zero-length horizontal run, such as a purely vertical one, has no direction to compare
        // with, so the flip cannot be mapped.
        if (sourceRun.GetLength() <= 1e-09)
        {
            return false;
        }

        // The alignment must be within about 1e-9 of ±1, so the native line and the design run
        // must be parallel. For example, a design run of (3,4,0) normalizes to (0.6,0.8,0); a
        // native direction of (−0.6,−0.8,0) gives −1, and the native flip becomes the opposite of
        // the source flip.
        double alignment = nativeLine.Direction.DotProduct(sourceRun.Normalize());
        if (Math.Abs(alignment) < 0.999999999)
        {
            return false;
        }

        // Relational < binds tighter than !=, so this is sourceFlipped != (alignment < 0): same
        // direction keeps the source flip and reversed direction inverts it.
        nativeFlipped = sourceFlipped != alignment < 0;
        return true;
    }

    /// <summary>Whether the wall's top is bound to a level rather than left unconnected.</summary>
    private static bool HasTopLevelConstraint(Wall wall) =>
        wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() is { } top
        && top != ElementId.InvalidElementId;

    /// <summary>
    /// Reports a location curve the update left to the host: still on the design's run it is
    /// clean, otherwise the divergence is reported with why the host kept its curve.
    /// </summary>
    private void ReportHostOwnedLocationCurve(
        long elementId,
        CreateWallCommand target,
        in WallBaseline baseline,
        XYZ start,
        XYZ end,
        Curve live,
        WallLocationWriteDecision decision)
    {
        // The test follows the design's kind: an arc design needs a live Arc on the design circle,
        // an ellipse design needs a bound live Ellipse matching it, and any other design needs a
        // live Line on the design run.
        bool onDesign = baseline.Axis.Kind switch
        {
            AxisKind.Arc => live is Arc liveArc && LiesOnCircle(liveArc, baseline),
            AxisKind.Elliptical => live is Autodesk.Revit.DB.Ellipse liveEllipse && LiesOnEllipse(liveEllipse, baseline),
            _ => live is Line liveLine && LiesOnRun(liveLine, start, end),
        };
        if (onDesign)
        {
            _inapplicableIntents?.ReportClean(target.SourceName, "location_line");
            return;
        }
        // The decision picks the explanation; any decision other than the two named cases is
        // explained as a person's move in Revit.
        string why = decision switch
        {
            WallLocationWriteDecision.HostOwnsProfile => "the wall's edited elevation profile is kept, so its run is not moved",
            WallLocationWriteDecision.NotComparable => "the live curve cannot be compared with the design's run",
            _ => "a person moved the wall in Revit since FennoRa last wrote it",
        };
        _log.Information(
            "forward apply: wall {Id} ({Wall}) keeps its own location curve: {Why}",
            elementId, target.SourceName, why);
        _inapplicableIntents?.Report(new InapplicableIntent(
            target.SourceName,
            "location_line",
            RequestedCurvePhrase(baseline.Axis.Kind, start, end, baseline),
            $"a {CurveWord(LiveKindOf(live))} location curve in Revit",
            $"The wall keeps its own location curve: {why}.",
            "medium"));
    }

    /// <summary>
    /// Reports the final native location curve after the update committed.
    /// </summary>
    private void ReportLocationLineOutcome(
        Wall wall,
        long elementId,
        CreateWallCommand target,
        in WallBaseline baseline,
        XYZ start,
        XYZ end,
        WallLocationWriteDecision decision)
    {
        // A wall without a curve location gets no location_line report at all.
        if (wall.Location is not LocationCurve location)
        {
            return;
        }

        // When the update chose not to write the curve, the outcome is judged by
        // ReportHostOwnedLocationCurve, which uses medium severity instead of the high severity
        // below.
        if (decision is not WallLocationWriteDecision.Write)
        {
            ReportHostOwnedLocationCurve(elementId, target, in baseline, start, end, location.Curve, decision);
            return;
        }

        bool locatedAsDesigned;
        switch (baseline.Axis.Kind)
        {
            case AxisKind.Arc:
                locatedAsDesigned = location.Curve is Arc liveArc && LiesOnCircle(liveArc, baseline);
                break;
            case AxisKind.Elliptical:
                locatedAsDesigned = location.Curve is Autodesk.Revit.DB.Ellipse liveEllipse && LiesOnEllipse(liveEllipse, baseline);
                break;
            default:
                locatedAsDesigned = location.Curve is Line liveLine && LiesOnRun(liveLine, start, end);
                break;
        }

        if (locatedAsDesigned)
        {
            _inapplicableIntents?.ReportClean(target.SourceName, "location_line");
            return;
        }

        // A live curve of the same kind as the design means Revit declined a reshape; a different
        // kind means the curve type could not be changed in place. A null kind (a spline or other
        // curve) never equals the design kind and is treated as a type change.
        AxisKind? liveKind = LiveKindOf(location.Curve);
        bool sameKindRefused = liveKind == baseline.Axis.Kind;
        string requested = RequestedCurvePhrase(baseline.Axis.Kind, start, end, baseline);
        string refusal = sameKindRefused
            ? "Revit declined to reshape the wall's location curve — the assignment neither threw nor "
              + "rolled back, and the wall still holds its own curve — and FennoRa never delete-recreates a "
              + "wall (that would destroy its hosted openings); redraw the wall to match in Revit, or state "
              + "its current curve in the design, to converge"
            : "Revit cannot change a wall's location-curve TYPE in place — it ignores the assignment "
              + "without raising an error, which is why FennoRa reports it here — and FennoRa never "
              + "delete-recreates a wall (that would destroy its hosted openings); redraw the wall to match "
              + "in Revit, or state the other curve in the design, to converge";
        _log.Warning(
            "forward apply: wall {Id} ({Wall}) kept its own location curve — Revit refused the design's {Kind} run ({Cause}); reporting the divergence",
            elementId,
            target.SourceName,
            CurveWord(baseline.Axis.Kind),
            sameKindRefused ? "a same-kind reshape it declined" : "its location-curve type cannot be changed in place");
        _inapplicableIntents?.Report(new InapplicableIntent(
            target.SourceName,
            "location_line",
            requested,
            $"a {CurveWord(liveKind)} location curve in Revit",
            refusal,
            "high"));
    }

    /// <summary>
    /// Null for any curve that is not a line, arc or ellipse, such as a spline, and CurveWord
    /// renders that as "spline or other unreadable".
    /// </summary>
    private static AxisKind? LiveKindOf(Curve live) => live switch
    {
        Line => AxisKind.Straight,
        Arc => AxisKind.Arc,
        Autodesk.Revit.DB.Ellipse => AxisKind.Elliptical,
        _ => null,
    };

    private static string CurveWord(AxisKind? kind) => kind switch
    {
        AxisKind.Straight => "straight",
        AxisKind.Arc => "curved",
        AxisKind.Elliptical => "elliptical",
        _ => "spline or other unreadable",
    };

    /// <summary>Names the run the design actually drew, for the report's requested text.</summary>
    private static string RequestedCurvePhrase(AxisKind wanted, XYZ start, XYZ end, in WallBaseline baseline)
    {
        // An ellipse design is described by its two semi-axes. Arcs and lines use the chord length
        // between start and end converted to meters, so 10 ft apart reads as 3.048 m.
        if (wanted == AxisKind.Elliptical && baseline.Axis.EllipseFeet is { } feet)
        {
            return $"an elliptical run with " +
                $"{RevitLengthUnits.ToMeters(feet.RadiusXFeet)} m x " +
                $"{RevitLengthUnits.ToMeters(feet.RadiusYFeet)} m semi-axes";
        }

        double meters = RevitLengthUnits.ToMeters(start.DistanceTo(end));
        return wanted == AxisKind.Arc
            ? $"a curved run between two points {meters} m apart"
            : $"a straight {meters} m run";
    }

    /// <summary>
    /// KeptMoving separates a refused round (false) from ends that never stopped moving within the
    /// round limit (true).
    /// </summary>
    internal readonly record struct SettleRefusal(string Reason, bool KeptMoving);

    /// <summary>
    /// Settles the joins of the new walls together with their neighbours. Only when settling is
    /// clean does it look for a new wall whose end moved away from its design. It returns a reason
    /// string, or null when everything stayed put.
    /// </summary>
    internal static string? SettleJoinsAndFindAMovedEnd(
        Document doc,
        IReadOnlyCollection<(long Id, CreateWallCommand Command)> created,
        IEnumerable<long> neighbors,
        Func<long, bool> owned)
    {
        var all = new List<long>();
        all.AddRange(created.Select(wall => wall.Id));
        all.AddRange(neighbors);
        SettleRefusal? refusal = SettleJoins(doc, all, owned);
        if (refusal is not null)
            return refusal.Value.Reason;

        // Only after every batch join settled cleanly: report the first wall whose end moved.
        (string Id, int End, double Meters, string? Claims)? moved = created
            .Select(wall => MovedEnd(doc, wall.Id, wall.Command))
            .FirstOrDefault(moved => moved is not null);
        return moved is null
            ? null
            : WallEndDisplacement.Describe(moved.Value.Id, moved.Value.End, moved.Value.Meters, moved.Value.Claims);
    }

    /// <summary>
    /// The design ends are taken from the rebuilt baseline curve; the assignment inside the
    /// condition is evaluated only when a baseline exists, and the wall lookup only when the curve
    /// is a line or arc.
    /// </summary>
    internal static (string Id, int End, double Meters, string? Claims)? MovedEnd(Document doc, long id, CreateWallCommand command)
    {
        Curve designCurve;
        if (BuildBaseline(command) is { } found
            && (designCurve = found.Axis.ToRevitCurve()) is Line or Arc
            && doc.GetElement(new ElementId(id)) is Wall wall)
        {
            return MovedEnd(wall, command.SourceName,
                designCurve.GetEndPoint(0), designCurve.GetEndPoint(1));
        }

        return null;
    }

    /// <summary>The two END points a line or arc wall instance rests on, or null otherwise.</summary>
    internal static (XYZ Start, XYZ End)? Ends(Wall wall)
    {
        // Ellipses and other curves return null, so SettleJoins treats them as ends that cannot
        // move.
        if (wall.Location is LocationCurve { Curve: { } curve } && curve is Line or Arc)
            return (curve.GetEndPoint(0), curve.GetEndPoint(1));
        return null;
    }

    /// <summary>
    /// Compares the design ends with the live ends, all in meters, passing the arc centre for a
    /// live arc. Only the first moved end is described. Another element joined at that end, if any,
    /// is named as the one that may have claimed it.
    /// </summary>
    internal static (string Id, int End, double Meters, string? Claims)? MovedEnd(
        Wall wall, string sourceName, XYZ start, XYZ end)
    {
        if (wall.Location is not LocationCurve location || location.Curve is not (Line or Arc))
            return null;
        Curve live = location.Curve;
        IReadOnlyList<(int End, double Meters)> moved = WallEndDisplacement.Moved(
            Meters(start), Meters(end),
            Meters(live.GetEndPoint(0)), Meters(live.GetEndPoint(1)),
            live is Arc arc ? Meters(arc.Center) : null);
        if (moved.Count == 0)
            return null;
        var (end0, meters) = moved[0];
        long? other = location.get_ElementsAtJoin(end0).Cast<Element>().Select(element => element.Id.Value)
            .Where(joined => joined != wall.Id.Value).Cast<long?>().FirstOrDefault();
        return (sourceName, end0, meters, other is null ? null : $"Revit wall {other}");
    }

    /// <summary>
    /// Settles the given walls' joins, round by round, until their ends stop moving. A round that Revit
    /// refuses ends the settling with its reason; ends still moving after the last round are refused too.
    /// </summary>
    internal static SettleRefusal? SettleJoins(
        Document doc, IEnumerable<long> walls, Func<long, bool> owned, List<long>? unowned = null)
    {
        // Duplicates are removed first, so a wall listed as both created and neighbour is written
        // once per round.
        long[] ids = walls.Distinct().ToArray();
        for (int round = 1; round <= MaxSettleRounds; round++)
        {
            (XYZ Start, XYZ End)?[] before = ids.Select(id => doc.GetElement(new ElementId(id)) is Wall w ? Ends(w) : null).ToArray();
            string? refusal = SettleJoinsOnce(doc, ids, owned, unowned);
            if (refusal is not null)
                return new SettleRefusal(refusal, KeptMoving: false);

            bool moved = ids.Select(id => doc.GetElement(new ElementId(id)) is Wall w ? Ends(w) : null)
                .Zip(before, (after, prior) => !SameEnds(after, prior))
                .Any(changed => changed);
            // A clean stop needs at least two rounds and no moved end. For example, ends that move
            // in rounds 1 and 2 and not in round 3 stop with null after round 3; ends that move in
            // all four rounds produce the KeptMoving refusal.
            if (round >= 2 && !moved)
                return null;
        }

        return new SettleRefusal($"Revit kept moving the new walls' ends after {MaxSettleRounds} rounds of settling their joins.", KeptMoving: true);
    }

    /// <summary>
    /// Two null snapshots match and a null against a value does not; point equality uses Revit's
    /// IsAlmostEqualTo tolerance.
    /// </summary>
    private static bool SameEnds((XYZ Start, XYZ End)? after, (XYZ Start, XYZ End)? before) =>
        after is { } a && before is { } b
            ? a.Start.IsAlmostEqualTo(b.Start) && a.End.IsAlmostEqualTo(b.End)
            : after is null && before is null;

    /// <summary>One settle round; returns a divergence Reason, or null when clean.</summary>
    private static string? SettleJoinsOnce(
        Document doc, IReadOnlyList<long> walls, Func<long, bool> owned, List<long>? unowned)
    {
        // Each round is its own committed transaction, so one round's end positions can be read
        // before the next round starts.
        using (Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Replace, "WallJoins", null)))
        {
            if (transaction.Start() != TransactionStatus.Started)
                return "Revit did not start settling the new walls' joins.";

            FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
            // Unlike create, this preprocessor receives the caller's ownership test directly, so
            // only joins to elements the batch owns are unjoined.
            RevitCreatorSupport.SuppressApplyFailures failureSuppressor =
                RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(owned, null, false);
            failureOptions.SetFailuresPreprocessor(failureSuppressor);
            failureOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureOptions);

            // Force the solid rebuild by writing each wall's OWN location curve back.
            foreach (long id in walls)
            {
                if (doc.GetElement(new ElementId(id)) is Wall w && w.Location is LocationCurve loc)
                    loc.Curve = loc.Curve;
            }

            TransactionStatus committed = transaction.Commit();
            // Unowned join element ids are collected only from a refused commit, and only when the
            // caller supplied a list.
            if (committed != TransactionStatus.Committed)
                unowned?.AddRange(failureSuppressor.LastUnownedJoinElementIds);
            return committed == TransactionStatus.Committed
                ? null
                : "Revit could not settle the new walls' joins: " + RevitCreatorSupport.DescribeRollback(transaction, committed);
        }
    }

    /// <summary>
    /// Converts a Revit point in feet to a core point in meters for the displacement comparison.
    /// </summary>
    private static PointXYZ Meters(XYZ point) => new(
        RevitLengthUnits.ToMeters(point.X),
        RevitLengthUnits.ToMeters(point.Y),
        RevitLengthUnits.ToMeters(point.Z));

    /// <summary>
    /// The location-curve write decision: a recovery always writes the design curve; otherwise the
    /// live and last-written axes decide.
    /// </summary>
    private static WallLocationWriteDecision DecideLocationWrite(
        Wall wall,
        in WallBaseline baseline,
        UpdateContext context,
        bool hostKeepsItsProfile)
    {
        // A recovery writes the design curve no matter what the wall shows; every other intent
        // compares the design, live and last-written axes within the no-op tolerance.
        if (context.Intent is WriteIntent.RecoverCurrent)
        {
            return WallLocationWriteDecision.Write;
        }

        ElementAxis? live = wall.Location is LocationCurve location ? location.Curve.ToElementAxis() : null;
        // The last-written axis is rebuilt from the previously written command's baseline, falling
        // back to the live axis when there is none.
        ElementAxis? lastWritten = context.LastWrittenValue<CreateWallCommand, ElementAxis?>(
            written => BuildBaseline(written)?.Axis, live, default);
        return WallLocationWrite.Decide(
            baseline.Axis, live, lastWritten, NoOpToleranceFeet, hostKeepsItsProfile);
    }

    /// <summary>True when the live <see cref="Arc"/> lies on the design's circle within tolerance.</summary>
    private static bool LiesOnCircle(Arc live, in WallBaseline baseline) =>
        WallLocationWrite.LiesOnCircle(
            live.Center.ToPointXYZ(), live.Radius, baseline.Axis, NoOpToleranceFeet);

    /// <summary>True when the live bound <see cref="Autodesk.Revit.DB.Ellipse"/> is the design's within tolerance.</summary>
    private static bool LiesOnEllipse(Autodesk.Revit.DB.Ellipse live, in WallBaseline baseline) =>
        live.IsBound && WallLocationWrite.LiesOnEllipse(
            new HostEllipse(
                live.Center.ToPointXYZ(), live.RadiusX, live.RadiusY,
                live.XDirection.ToPointXYZ(), live.YDirection.ToPointXYZ(),
                live.GetEndParameter(0), live.GetEndParameter(1)),
            baseline.Axis, NoOpToleranceFeet);

    /// <summary>True when the live line runs between the design's start and end within tolerance.</summary>
    private static bool LiesOnRun(Line live, XYZ start, XYZ end) =>
        WallLocationWrite.LiesOnRun(
            live.GetEndPoint(0).ToPointXYZ(), live.GetEndPoint(1).ToPointXYZ(),
            start.ToPointXYZ(), end.ToPointXYZ(), NoOpToleranceFeet);

    /// <summary>
    /// Acts on the profile decision: None reports the profile clean, PreserveHostProfile keeps a
    /// person's sketch and reports the divergence, and every other action rewrites the sketch and
    /// reports success or the refusal reason.
    /// </summary>
    private void HandleElevationProfile(
        Document doc,
        Wall wall,
        long elementId,
        CreateWallCommand target,
        XYZ start,
        XYZ end,
        double heightFeet,
        WallProfileAction action)
    {
        switch (action)
        {
            case WallProfileAction.None:
                _inapplicableIntents?.ReportClean(
                    target.SourceName, "elevation_profile");
                break;
            case WallProfileAction.PreserveHostProfile:
                // The live sketch carries a human profile edit the design cannot express; keep it and report.
                _log.Warning(
                    "forward apply: wall {Id} ({Wall}) holds an edited elevation profile the design cannot express; keeping Revit's sketch and reporting the divergence",
                    elementId,
                    target.SourceName);
                _inapplicableIntents?.Report(new InapplicableIntent(
                    target.SourceName,
                    "elevation_profile",
                    target.ElevationProfile is { Count: > 0 } lost
                        ? $"{lost.Count}-vertex elevation profile"
                        : "(none — the design describes a plain rectangular elevation)",
                    "an edited elevation profile in Revit",
                    "Revit holds an Edit Profile sketch the design cannot express (a non-rectangular elevation, or an interior loop a person added or removed), and FennoRa never reverts a human edit; state the profile in the design, or reset the wall's profile in Revit, to converge",
                    "high"));
                break;
            default:
                string? profileRefusal = TryRewriteElevationProfile(
                    doc,
                    wall,
                    target,
                    start,
                    end,
                    heightFeet);
                if (profileRefusal is null)
                {
                    _log.Debug(
                        "forward apply: re-sketched the elevation profile of wall ElementId={Id} ({Wall}) in place",
                        elementId,
                        target.SourceName);
                    _inapplicableIntents?.ReportClean(
                        target.SourceName, "elevation_profile");
                }
                else
                {
                    _log.Warning(
                        "forward apply: could not apply the elevation profile of wall {Id} ({Wall}): {Reason}",
                        elementId,
                        target.SourceName,
                        profileRefusal);
                    _inapplicableIntents?.Report(new InapplicableIntent(
                        target.SourceName,
                        "elevation_profile",
                        target.ElevationProfile is { Count: > 0 } elevation
                            ? $"{elevation.Count}-vertex elevation profile"
                            : "a plain base-to-top rectangular elevation",
                        "the wall's existing elevation",
                        profileRefusal,
                        "high"));
                }

                break;
        }
    }

    /// <summary>
    /// Used for a wall whose source elevation must be drawn as loops: curved designs (arc point or
    /// ellipse) and a null baseline are refused with a reason, and straight designs rewrite the
    /// sketch from the baseline ends and height.
    /// </summary>
    internal string? RewriteOwnedElevationLoops(
        Document doc, Wall wall, CreateWallCommand target)
    {
        WallBaseline? baseline = BuildBaseline(target);
        if (baseline is null || target.PointOnArcMeters is not null || target.EllipseMeters is not null)
            return "this source elevation requires a straight native profile sketch";
        return TryRewriteElevationProfile(doc, wall, target,
            new XYZ(
                baseline.Value.StartFeet.X,
                baseline.Value.StartFeet.Y,
                baseline.Value.StartFeet.Z),
            new XYZ(
                baseline.Value.EndFeet.X,
                baseline.Value.EndFeet.Y,
                baseline.Value.EndFeet.Z),
            baseline.Value.HeightFeet);
    }

    /// <summary>
    /// Redraws the wall's Edit Profile sketch from the design polygon (or a plain rectangle) plus its interior
    /// loops, creating the sketch first when the wall has none. Returns the refusal reason, or null on success.
    /// </summary>
    private string? TryRewriteElevationProfile(
        Document doc,
        Wall wall,
        CreateWallCommand target,
        XYZ start,
        XYZ end,
        double heightFeet)
    {
        // At least three design vertices are used as they are. Anything less is replaced by a
        // rectangle of run length by height in meters, so a 5 m run that is 3 m high is drawn as a
        // 5 by 3 outline.
        IReadOnlyList<PointXY> vertices = target.ElevationProfile is { Count: >= 3 } profile
            ? profile
            : WallElevationProfileUpdate.RectangleProfile(
                RevitLengthUnits.ToMeters(start.DistanceTo(end)),
                RevitLengthUnits.ToMeters(heightFeet));

        // Locks are read before any edit so MarkNewSketchLocks can later tell the locks of the
        // redrawn sketch from those that were already there.
        HashSet<long> sketchLocks = RevitReplacementProtection.SketchLockIds(wall);
        ElementId sketchId = FindSketchId(wall);
        // A wall without a sketch gets one in its own committed transaction first, because the
        // edit scope below needs an existing sketch id; the sketch is looked up again after
        // commit.
        if (sketchId == ElementId.InvalidElementId)
        {
            if (!wall.CanHaveProfileSketch())
                return "this native wall cannot carry an edited elevation sketch";
            using Transaction creation = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(
                TransactionOp.Replace, "Wall", target.SourceName));
            creation.Start();
            wall.CreateProfileSketch();
            doc.Regenerate();
            if (creation.Commit() is not TransactionStatus.Committed)
                return "Revit refused creation of the wall's elevation sketch";
            sketchId = FindSketchId(wall);
        }

        if (doc.GetElement(sketchId) is not Sketch sketch
            || sketch.SketchPlane is not { } sketchPlane)
        {
            return "the wall's elevation sketch has no editable sketch plane";
        }

        Plane plane = sketchPlane.GetPlane();
        PointXYZ designStart = default;
        PointXYZ designEnd = default;
        // The design run is projected onto the sketch plane so the new loop lies in it; a plane
        // that is not parallel to the run is refused before any edit.
        if (!WallElevationProfileGeometry.TryProjectRunToPlane(
                start.ToPointXYZ(),
                end.ToPointXYZ(),
                plane.Origin.ToPointXYZ(),
                plane.Normal.ToPointXYZ(),
                out designStart,
                out designEnd))
        {
            return "the wall's elevation sketch plane is not parallel to the design wall run";
        }

        var designStartPoint = new XYZ(designStart.X, designStart.Y, designStart.Z);
        var designEndPoint = new XYZ(designEnd.X, designEnd.Y, designEnd.Z);

        IList<Curve>? profileLoop = RevitCreatorSupport.BuildElevationProfileLoop(
            vertices,
            designStartPoint,
            designEndPoint,
            target.BaseOffsetMeters);
        if (profileLoop is null)
            return "the elevation profile is degenerate (fewer than 3 points, or an edge shorter than Revit's ShortCurveTolerance)";
        var profileLoops = new List<IList<Curve>> { profileLoop };
        // Every interior loop is built before editing, so one degenerate loop refuses the whole
        // rewrite and leaves the sketch untouched.
        if (target.ElevationOpenings is { } openings)
            foreach (WallPatchRing opening in openings)
            {
                IList<Curve>? loop = RevitCreatorSupport.BuildElevationProfileLoop(
                    opening.Vertices, designStartPoint, designEndPoint, target.BaseOffsetMeters);
                if (loop is null)
                    return "an interior elevation loop is degenerate or below Revit's ShortCurveTolerance";
                profileLoops.Add(loop);
            }
        try
        {
            using (SketchEditScope sketchScope = RevitDocumentWriteGuard.NewSketchEditScope(doc,
                FennoRaTransactionName.For(TransactionOp.Replace, "Wall", target.SourceName)))
            {
                // The edit scope has to be started on the sketch before the inner transaction
                // opens, and the scope is committed only after that transaction has committed.
                sketchScope.Start(sketchId);
                using (Transaction sketchTransaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(
                    TransactionOp.Replace, "Wall", target.SourceName)))
                {
                    sketchTransaction.Start();
                    var failureOptions = sketchTransaction.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(
                        new RevitCreatorSupport.SuppressApplyFailures(null));
                    failureOptions.SetClearAfterRollback(true);
                    sketchTransaction.SetFailureHandlingOptions(failureOptions);

                    List<ElementId> curveIds = CollectSketchCurveIds(sketch);
                    // Old curves are deleted only when there are some to delete; a sketch with
                    // none throws, which the catch reports as a refused edit.
                    if (curveIds.Count == 0)
                        throw new InvalidOperationException("the sketch exposed no editable curve elements");
                    foreach (ElementId curveId in curveIds)
                        doc.Delete(curveId);

                    // The outer loop is drawn first and the interior loops after it, each edge as
                    // a model curve on the sketch's own plane.
                    foreach (IList<Curve> eachLoop in profileLoops)
                        foreach (Curve edge in eachLoop)
                            doc.Create.NewModelCurve(edge, sketchPlane);

                    TransactionStatus sketchStatus = sketchTransaction.Commit();
                    if (sketchStatus is not TransactionStatus.Committed)
                        throw new InvalidOperationException($"the sketch-edit transaction was not committed (status={sketchStatus})");
                }
                RevitDocumentWriteGuard.CommitOwnEditScope(
                    sketchScope,
                    new RevitCreatorSupport.SuppressApplyFailures(null));
            }

            using Transaction lockTransaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(
                TransactionOp.Replace, "Wall", target.SourceName));
            lockTransaction.Start();
            RevitReplacementProtection.MarkNewSketchLocks(wall, sketchLocks);
            if (lockTransaction.Commit() is not TransactionStatus.Committed)
                return "Revit refused recording the locks of the wall's redrawn elevation sketch";
        }
        catch (Exception sketchFailure)
        {
            // Any throw during the edit, including a non-committed inner transaction, comes back
            // as a refusal string instead of propagating.
            _log.Warning(sketchFailure, "forward apply: wall {Wall} elevation-profile re-sketch threw", target.SourceName);
            return $"Revit refused the wall's elevation sketch edit: {sketchFailure.Message}";
        }

        return null;
    }

    private void ReportWallCurveInapplicable(CreateWallCommand command, AxisKind axisKind, string hostReason)
    {
        // The helper may return no finding for some axis kinds and reasons, in which case nothing
        // is reported.
        InapplicableIntent? finding = ForwardTranslator.WallCurveInapplicableIntent(command, axisKind, hostReason);
        if (finding is not null) _inapplicableIntents?.Report(finding);
    }

    /// <summary>
    /// An ellipse wins over an arc point, and an arc point wins over a straight run; Build returns
    /// null for an axis it refuses, such as a zero-length one.
    /// </summary>
    private static WallBaseline? BuildBaseline(CreateWallCommand command) =>
        command.EllipseMeters is { } axis
            ? WallBaseline.Build(
                axis,
                command.BaseElevationMeters,
                command.HeightMeters)
            : command.PointOnArcMeters is { } on
                ? WallBaseline.Build(
                    command.StartXMeters,
                    command.StartYMeters,
                    command.EndXMeters,
                    command.EndYMeters,
                    command.BaseElevationMeters,
                    command.HeightMeters,
                    on.X,
                    on.Y)
                : WallBaseline.Build(
                    command.StartXMeters,
                    command.StartYMeters,
                    command.EndXMeters,
                    command.EndYMeters,
                    command.BaseElevationMeters,
                    command.HeightMeters);

    private void ReportCurvedProfileConflict(
        CreateWallCommand command,
        in WallBaseline baseline)
    {
        // Only a curved wall with a non-empty design profile is reported; every other case returns
        // without reporting elevation_profile clean.
        if (baseline.Axis.Kind == AxisKind.Straight
            || command.ElevationProfile is not { Count: > 0 } profile)
        {
            return;
        }

        _log.Warning(
            "forward apply: wall {Wall} is curved, so its {Count}-vertex elevation profile cannot be sketched; building the curve and reporting the divergence",
            command.SourceName,
            profile.Count);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            "elevation_profile",
            $"{profile.Count}-vertex elevation profile",
            "the wall's plain base-to-top elevation",
            "Revit's Edit Profile sketch is planar, so a curved wall cannot carry one; the curve was built and the profile was not — straighten the wall, or drop the profile, to converge",
            "high"));
    }

    /// <summary>Reports the width, type and structure outcome of the wall's live type.</summary>
    private void ReportTypeOutcome(Document doc, Wall wall, CreateWallCommand command, bool structureRebuilt = false,
        CoreBoundaryPlan? lastWritten = null)
    {
        // Nothing to do without a sink, or when the wall's type id no longer resolves to a
        // WallType.
        if (_inapplicableIntents is null ||
            doc.GetElement(wall.GetTypeId()) is not WallType liveType)
        {
            return;
        }

        // A named type counts as adopted only when the design has layers and the live type carries
        // the design's name; its kept materials are then reported instead of a clean family_type.
        bool namedTypeAdopted = command.Layers.Count > 0
            && NamedHostTypeAdoption.Adopts(command.TypeName, liveType.Name, true);

        // An unsatisfying type produces neither a width nor a family_type report here.
        if (WallTypeSatisfies(liveType, command, lastWritten))
        {
            _inapplicableIntents.ReportClean(command.SourceName, "width");
            if (namedTypeAdopted) RevitHostTypeMinter.ReportKeptNamedTypeMaterials(liveType, command, _inapplicableIntents);
            else _inapplicableIntents.ReportClean(command.SourceName, "family_type");
        }

        // A rebuilt structure matches the design by construction, so structure is reported clean
        // and the reused-boundary check is skipped.
        if (structureRebuilt)
        {
            _inapplicableIntents.ReportClean(command.SourceName, "structure");
            return;
        }

        RevitCompoundStructureRebuilder.ReportReusedBoundary(
            liveType, command.SourceName, command.Layers, command.StatedCore, namedTypeAdopted ? null : lastWritten, _inapplicableIntents);
    }

    /// <summary>
    /// The boundary last written for this wall, judged with the host year parsed from Revit's
    /// version number and the type's owned live boundary.
    /// </summary>
    private static CoreBoundaryPlan? LastWrittenBoundary(Document doc, CreateWallCommand target,
        UpdateContext context, Wall wall) =>
        CoreBoundaryApplication.LastWrittenBoundary(target, context,
            CoreBoundaryYearLimits.TryParseYear(doc.Application.VersionNumber),
            RevitCompoundStructureRebuilder.OwnedLiveBoundaryOfTypeOf(wall, target.Layers));

    /// <summary>The writable Top Offset when the wall's Top Constraint is bound to a level, else null.</summary>
    internal static Parameter? SettableTopOffset(Wall wall)
    {
        // A missing parameter counts as unbound; an unconnected top has no settable offset, so
        // callers skip the write.
        bool levelBound = (wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId()
            ?? ElementId.InvalidElementId) != ElementId.InvalidElementId;
        if (!levelBound) return null;
        Parameter? topOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
        return topOffset is not null && !topOffset.IsReadOnly ? topOffset : null;
    }

    /// <summary>
    /// A null parameter counts as matching, so a wall without a settable top offset never forces an
    /// update. For example, a live 0.98 ft against a design 0.3 m (about 0.984 ft) is within
    /// tolerance and is not rewritten.
    /// </summary>
    private static bool TopOffsetMatches(Parameter? topOffset, double topOffsetMeters) =>
        topOffset is null || Math.Abs(topOffset.AsDouble() - FeetFromMeters(topOffsetMeters)) <= NoOpToleranceFeet;

    private static void ApplyTopOffset(Parameter? topOffset, double topOffsetMeters)
    {
        if (topOffset is not null && !TopOffsetMatches(topOffset, topOffsetMeters))
            topOffset.Set(FeetFromMeters(topOffsetMeters));
    }

    /// <summary>
    /// Null when the top is unconnected or the parameter is missing.
    /// </summary>
    private static long? LiveTopLevelId(Wall wall) => RevitCreatorSupport.LevelIdOrNull(
        wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId());

    private static void RebindBaseLevel(Wall wall, LevelConstraintDecision decision)
    {
        Parameter? parameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
        if (decision.DesiredLevelId is { } levelId && parameter is not null && !parameter.IsReadOnly)
        {
            parameter.Set(new ElementId(levelId));
            FennoRaWrittenLevel.WallBase.Settle(wall, new ElementId(levelId), decision.MissingLevelName is not null);
        }
    }

    /// <summary>
    /// Reports the wall's base and top Level constraints and its Top Offset against the design.
    /// </summary>
    private void ReportLevelConstraints(
        Document doc,
        Wall wall,
        CreateWallCommand target,
        LevelConstraintDecision baseDecision,
        LevelConstraintDecision topDecision,
        InapplicableIntent? topFinding)
    {
        // The base is compared against the wall's live LevelId. A top finding from BindTopLevel
        // replaces the top comparison instead of being reported alongside it.
        ReportLevelConstraint(doc, target, "base_level", "Base Constraint",
            baseDecision, RevitCreatorSupport.LevelIdOrNull(wall.LevelId));
        if (topFinding is not null) _inapplicableIntents?.Report(topFinding);
        else ReportLevelConstraint(doc, target, "top_level", "Top Constraint",
            topDecision, LiveTopLevelId(wall));

        // Top Offset is read only while the wall's top stands on a level.
        long? liveTopId = LiveTopLevelId(wall);
        // The live offset is read only while the top is bound to a level; with an unconnected top
        // it is null, and the kept-offset helper judges it on that basis.
        double? liveOffsetMeters = liveTopId.HasValue
            ? wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() is { } offsetFeet
                ? RevitCreatorSupport.Meters(offsetFeet) : null
            : null;
        InapplicableIntent? keptOffset = WallVerticalPlan.KeptTopOffsetFinding(
            target.SourceName, topDecision, target.TopOffsetMeters, liveOffsetMeters,
            LevelName(doc, liveTopId));
        if (keptOffset is not null) _inapplicableIntents?.Report(keptOffset);
        else _inapplicableIntents?.ReportClean(target.SourceName, "top_offset");
    }

    private void ReportLevelConstraint(
        Document doc,
        CreateWallCommand target,
        string field,
        string constraintLabel,
        LevelConstraintDecision decision,
        long? liveLevelId)
    {
        // The desired level's name falls back to an empty string when it is unknown, while the
        // live name stays null when no level is live.
        InapplicableIntent? finding = LevelConstraintRebind.Divergence(
            target.SourceName, "wall", field, constraintLabel,
            decision, liveLevelId, LevelName(doc, decision.DesiredLevelId) ?? string.Empty, LevelName(doc, liveLevelId));
        if (finding is not null)
            _inapplicableIntents?.Report(finding);
        else
            _inapplicableIntents?.ReportClean(target.SourceName, field);
    }

    /// <summary>
    /// Null for a null id and for an id that does not resolve to a Level.
    /// </summary>
    private static string? LevelName(Document doc, long? levelId) =>
        (levelId is { } id ? doc.GetElement(new ElementId(id)) as Level : null)?.Name;

    /// <summary>
    /// Binds the wall's TOP Level constraint to the elevation-resolved level. Returns the finding when no level
    /// is connectable or the bound level stands in for a missing one; otherwise null.
    /// </summary>
    private InapplicableIntent? BindTopLevel(Document doc, Wall wall, CreateWallCommand command, Level? baseLevel)
    {
        // A plan that does not bind the top leaves the wall unconnected and returns no finding.
        WallVerticalPlan plan = WallVerticalPlan.For(command);
        if (!plan.BindsTopLevel) return null;

        Level? level = RevitCreatorSupport.ResolveNearestLevel(doc, plan.TopElevationMeters, plan.TopLevel);
        Parameter? parameter = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
        // Falls back when no top level resolves, there is no base level, the elevation check
        // rejects the pair of levels, or the top constraint cannot be written. A wall whose top is
        // already bound keeps that binding silently; otherwise the top is recorded as unconnected
        // and the unconnected-top finding is returned.
        if (level is null || baseLevel is null
            || !WallVerticalPlan.AcceptsResolvedTopLevel(RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(baseLevel)),
                RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)))
            || parameter is null || parameter.IsReadOnly)
        {
            if (HasTopLevelConstraint(wall)) return null;
            InapplicableIntent finding = WallVerticalPlan.UnconnectedTopFinding(command.SourceName, plan.TopLevel.Name.Value,
                plan.CreateHeightMeters,
                parameter is null || parameter.IsReadOnly);
            _log.Warning("forward apply: wall {Wall}: {TopLevelFallback}", command.SourceName, finding.Reason);
            FennoRaWrittenLevel.WallTop.Record(wall, ElementId.InvalidElementId);
            return finding;
        }

        parameter.Set(level.Id);
        bool topStandsIn = WallVerticalPlan.TopStatement(command) is { } top
            && top.NamesALevelMissingFrom(RevitCreatorSupport.LevelCandidatesOf(doc));
        FennoRaWrittenLevel.WallTop.Settle(wall, level.Id, topStandsIn);
        if (!topStandsIn) { _inapplicableIntents?.ReportClean(command.SourceName, "top_level"); return null; }
        InapplicableIntent standIn = LevelConstraintRebind.StandInFinding(
            command.SourceName, "wall", "top_level", "Top Constraint", plan.TopLevel.Name.Value, level.Name);
        _log.Warning("forward apply: wall {Wall}: {TopLevelFallback}", command.SourceName, standIn.Reason);
        return standIn;
    }

    /// <summary>
    /// Allows or disallows the wall's joins at both ends as the design states them.
    /// </summary>
    private static void ApplyWallJoins(Wall wall, CreateWallCommand command)
    {
        // End 0 is the start and end 1 is the end of the location curve.
        ApplyWallJoinAtEnd(wall, 0, command.JoinTypeStart, command.JoinAllowedStart);
        ApplyWallJoinAtEnd(wall, 1, command.JoinTypeEnd, command.JoinAllowedEnd);
    }

    private static void ApplyWallJoinAtEnd(Wall wall, int end, string? joinType, bool allowed)
    {
        // A null join type leaves that end as it is, whatever the allowed flag says.
        if (joinType is null)
            return;

        if (!allowed)
        {
            WallUtils.DisallowWallJoinAtEnd(wall, end);
            return;
        }

        // A join is allowed only when it is currently disallowed, so an already allowed end is not
        // touched.
        if (!WallUtils.IsWallJoinAllowedAtEnd(wall, end))
            WallUtils.AllowWallJoinAtEnd(wall, end);
    }

    /// <summary>
    /// Runs after the main commit in its own transaction, and only when some end's live join type
    /// differs. Any failure is logged as a warning and swallowed, so join stamping never changes
    /// the create or update result.
    /// </summary>
    private void StampWallJoinTypes(Document doc, Wall wall, CreateWallCommand command, TransactionOp op)
    {
        if (wall.Location is not LocationCurve locationCurve)
        {
            return;
        }

        try
        {
            bool stampStart = NeedsJoinTypeStamp(locationCurve, 0, command.JoinTypeStart, command.JoinAllowedStart);
            bool stampEnd = NeedsJoinTypeStamp(locationCurve, 1, command.JoinTypeEnd, command.JoinAllowedEnd);
            if (!stampStart && !stampEnd)
            {
                return;
            }

            using Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
                doc,
                FennoRaTransactionName.For(op, "Wall", $"{command.SourceName} joins"));
            transaction.Start();
            FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
            failureOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureOptions);

            if (stampStart)
            {
                locationCurve.set_JoinType(0, (JoinType)WallJoinMapping.ToRevitIndex(command.JoinTypeStart!));
            }

            if (stampEnd)
            {
                locationCurve.set_JoinType(1, (JoinType)WallJoinMapping.ToRevitIndex(command.JoinTypeEnd!));
            }

            TransactionStatus result = transaction.Commit();
            // Mismatches are checked after the commit whatever its status, so both a refused
            // commit and a join Revit reset show up as warnings with the status.
            WarnOnJoinTypeMismatch(locationCurve, 0, command.JoinTypeStart, command.JoinAllowedStart, command.SourceName, result);
            WarnOnJoinTypeMismatch(locationCurve, 1, command.JoinTypeEnd, command.JoinAllowedEnd, command.SourceName, result);
        }
        catch (Exception ex)
        {
            // Join trim metadata must not block an otherwise successful wall creation/update.
            _log.Warning(ex, "forward apply: could not stamp wall {Wall} join trim types (non-fatal)", command.SourceName);
        }
    }

    /// <summary>
    /// Only allowed ends with a stated join type are compared, using the integer index of Revit's
    /// JoinType.
    /// </summary>
    private static bool NeedsJoinTypeStamp(LocationCurve locationCurve, int end, string? joinType, bool allowed) =>
        joinType is not null && allowed && (int)locationCurve.get_JoinType(end) != WallJoinMapping.ToRevitIndex(joinType);

    private void WarnOnJoinTypeMismatch(
        LocationCurve locationCurve,
        int end,
        string? joinType,
        bool allowed,
        string wallName,
        TransactionStatus status)
    {
        // Ends that state no join type or disallow the join have no join type to check.
        if (joinType is null || !allowed)
        {
            return;
        }

        int liveIndex = (int)locationCurve.get_JoinType(end);
        if (liveIndex != WallJoinMapping.ToRevitIndex(joinType))
        {
            _log.Warning(
                "forward apply: wall {Wall} end {End} still reads join type '{Live}' after stamping '{Requested}' (status={Status})",
                wallName,
                end,
                WallJoinMapping.FromRevitIndex(liveIndex),
                joinType,
                status);
        }
    }

    /// <summary>
    /// A wall with no curve location counts as matching, so joins alone never force an update for
    /// it.
    /// </summary>
    private static bool WallJoinsMatch(Wall wall, CreateWallCommand command)
    {
        if (wall.Location is not LocationCurve locationCurve)
        {
            return true;
        }

        return WallJoinAtEndMatches(wall, locationCurve, 0, command.JoinTypeStart, command.JoinAllowedStart)
            && WallJoinAtEndMatches(wall, locationCurve, 1, command.JoinTypeEnd, command.JoinAllowedEnd);
    }

    private static bool WallJoinAtEndMatches(Wall wall, LocationCurve locationCurve, int end, string? joinType, bool allowed)
    {
        if (joinType is null)
        {
            return true;
        }

        // The allowed state must match first; only an allowed end then has its join type compared.
        if (WallUtils.IsWallJoinAllowedAtEnd(wall, end) != allowed)
        {
            return false;
        }

        return !allowed || (int)locationCurve.get_JoinType(end) == WallJoinMapping.ToRevitIndex(joinType);
    }

    /// <summary>
    /// Reads the wall's sketch profile as run-and-height local rings: each edge's start point projected onto
    /// the wall's run (reversed to follow <paramref name="designRun"/> when given), with the live base elevation
    /// subtracted. Returns the outer ring (null when there is no usable sketch or straight run), whether any
    /// edge is not a line, and the interior rings.
    /// </summary>
    internal static (IReadOnlyList<PointXYZ>? Outer, bool HasCurves, IReadOnlyList<IReadOnlyList<PointXYZ>> Interior) ReadLiveProfileRing(
        Document doc, Wall wall, XYZ? designRun = null)
    {
        ElementId sketchId = FindSketchId(wall);
        if (sketchId == ElementId.InvalidElementId
            || doc.GetElement(sketchId) is not Sketch sketch
            || wall.Location is not LocationCurve { Curve: Line line })
        {
            return (null, false, Array.Empty<IReadOnlyList<PointXYZ>>());
        }

        // When a design run is given and points opposite to the live line, the live end 1 becomes
        // the origin, so local x grows along the design's direction.
        bool reversed = designRun is not null
            && (line.GetEndPoint(1) - line.GetEndPoint(0)).DotProduct(designRun) < 0;
        XYZ origin = line.GetEndPoint(reversed ? 1 : 0);
        XYZ run = line.GetEndPoint(reversed ? 0 : 1) - origin;
        // A zero-length live line has no run direction, so no ring is read.
        if (run.GetLength() <= 1e-09)
        {
            return (null, false, Array.Empty<IReadOnlyList<PointXYZ>>());
        }

        run = run.Normalize();
        double baseElevationFeet = LiveBaseElevationFeet(doc, wall);
        var rings = new List<IReadOnlyList<PointXYZ>>();
        bool hasCurves = false;
        foreach (CurveArray loop in sketch.Profile.Cast<CurveArray>())
        {
            var ring = new List<PointXYZ>();
            foreach (Curve edge in loop.Cast<Curve>())
            {
                hasCurves |= edge is not Line;
                XYZ vertex = edge.GetEndPoint(0);
                XYZ offset = vertex - origin;
                // Local x is the horizontal offset projected on the run and local y is the height
                // above the live base. For example, origin (0,0,0), run (1,0,0), vertex (4,0,10)
                // and a base of 2 ft give (4, 8, 0). Each edge contributes only its start point.
                ring.Add(new PointXYZ(offset.X * run.X + offset.Y * run.Y, vertex.Z - baseElevationFeet, 0));
            }
            rings.Add(ring);
        }

        // The helper splits the rings into the outer boundary and the interior loops; whether any
        // edge is curved is reported separately.
        var (outer, interior) = WallElevationProfileUpdate.SplitBoundary(rings);
        return (outer, hasCurves, interior);
    }

    private static double LiveBaseElevationFeet(Document doc, Wall wall)
    {
        // The project elevation of the base level plus the base offset; a wall whose level does
        // not resolve starts from 0, and a missing offset adds nothing.
        double elevation = doc.GetElement(wall.LevelId) is Level level ? RevitLevelElevation.ProjectFeet(level) : 0;
        Parameter? baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
        return baseOffset is not null ? elevation + baseOffset.AsDouble() : elevation;
    }

    /// <summary>
    /// Takes the first dependent Sketch; a wall with none yields the invalid id, which callers test
    /// for.
    /// </summary>
    private static ElementId FindSketchId(Wall wall) =>
        wall.GetDependentElements(new ElementClassFilter(typeof(Sketch))).FirstOrDefault()
        ?? ElementId.InvalidElementId;

    private static List<ElementId> CollectSketchCurveIds(Sketch sketch)
    {
        Document doc = sketch.Document;
        // A set, so a model curve referenced by more than one profile edge is deleted only once;
        // edges without a reference or not backed by a ModelCurve are skipped.
        var ids = new HashSet<ElementId>();
        foreach (CurveArray loop in sketch.Profile.Cast<CurveArray>())
        {
            foreach (Curve curve in loop.Cast<Curve>())
            {
                if (curve.Reference is { } reference && doc.GetElement(reference) is ModelCurve modelCurve)
                    ids.Add(modelCurve.Id);
            }
        }
        return ids.ToList();
    }

    /// <summary>
    /// Uses Revit's own unit conversion, so the result is in the document's internal length unit
    /// (feet).
    /// </summary>
    private static double FeetFromMeters(double meters) =>
        UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

    /// <summary>The document's default wall type, else its first wall type.</summary>
    private static ElementId ResolveWallType(Document doc)
    {
        // The document's default wall type wins. Otherwise the first WallType found is used, and
        // the invalid id comes back when there is none.
        ElementId defaultTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.WallType);
        if (defaultTypeId != ElementId.InvalidElementId)
            return defaultTypeId;
        return new FilteredElementCollector(doc).OfClass(typeof(WallType)).FirstElementId();
    }

    /// <summary>
    /// The forward-apply wall-type decision: a named type that satisfies the design is used; a missing named
    /// type is minted (a type with the minted name is reused, else one is duplicated from the base type); an
    /// unnamed design keeps a satisfying base type, else reuses or mints a type named after the base type.
    /// </summary>
    private ElementId ResolveWallTypeFull(
        Document doc,
        ElementId baseTypeId,
        CreateWallCommand command,
        CoreBoundaryPlan? lastWritten,
        out bool structureRebuilt)
    {
        // A base id that does not resolve to a WallType is returned unchanged, and nothing is
        // minted.
        structureRebuilt = false;
        if (doc.GetElement(baseTypeId) is not WallType baseType)
            return baseTypeId;

        double buildableWidth = CompoundStructurePlan.BuildableWidthMeters(command.Layers, command.ThicknessMeters);
        string signature = CompoundStructurePlan.Signature(command.Layers, command.StatedCore);
        // A named type that satisfies the design wins straight away.
        WallType? namedType = command.TypeName.IsEmpty ? null : FindWallTypeByName(doc, command.TypeName.Value);
        if (namedType is not null && WallTypeSatisfies(namedType, command, lastWritten))
            return namedType.Id;

        if (namedType is null && !command.TypeName.IsEmpty)
        {
            // A missing named type with no layers is duplicated under exactly the design's name;
            // if duplication fails, the base type id is used.
            if (command.Layers.Count == 0)
                return DuplicateWithAttributes(doc, baseType, command.TypeName.Value, command, out structureRebuilt)?.Id ?? baseTypeId;

            // With layers, the minted names encode the name, buildable width, function and layer
            // signature, in the project's units. The first name is canonical and the rest are
            // alternates that an existing type may carry.
            IReadOnlyList<string> namedMints = WallTypeResolution.MintedNames(
                command.TypeName.Value, buildableWidth, command.Function, signature, RevitProjectUnitsReader.MintsInInches(doc));
            string namedMint = namedMints[0];
            WallType? namedMinted = FindWallTypeByAnyName(doc, namedMints);
            if (namedMinted is not null)
            {
                // A minted-name type that does not satisfy the design gets its core boundary
                // repaired when possible. If not, it is reused anyway and a collision finding is
                // reported.
                if (!WallTypeSatisfies(namedMinted, command, lastWritten) && !TryRepairWallBoundary(namedMinted, command, lastWritten))
                {
                    _log.Warning("forward apply: existing wall type {Type} matches the minted name but not the requested attributes (width={Width}m, function={Function}) — reusing it as-is for {Wall}",
                        namedMint, command.ThicknessMeters, command.Function, command.SourceName);
                    _inapplicableIntents?.Report(WallTypeMatch.MintedCollisionFinding(
                        command.SourceName, namedMint, command.Function, command.ThicknessMeters));
                }
                return namedMinted.Id;
            }

            return DuplicateWithAttributes(doc, baseType, namedMint, command, out structureRebuilt)?.Id ?? baseTypeId;
        }

        // With a named but unsatisfying type, the mint is seeded from that named type. With no
        // name, it is seeded from the base type, which is kept when it already satisfies the
        // design.
        WallType seedType = namedType ?? baseType;
        if (namedType is null && WallTypeSatisfies(baseType, command, lastWritten))
            return baseTypeId;

        IReadOnlyList<string> mintedNames = WallTypeResolution.MintedNames(
            seedType.Name, buildableWidth, command.Function, signature, RevitProjectUnitsReader.MintsInInches(doc));
        string mintedName = mintedNames[0];
        WallType? minted = FindWallTypeByAnyName(doc, mintedNames);
        if (minted is not null)
        {
            if (!WallTypeSatisfies(minted, command, lastWritten) && !TryRepairWallBoundary(minted, command, lastWritten))
            {
                _log.Warning("forward apply: existing wall type {Type} matches the minted name but not the requested attributes (width={Width}m, function={Function}) — reusing it as-is for {Wall}",
                    mintedName, command.ThicknessMeters, command.Function, command.SourceName);
                _inapplicableIntents?.Report(WallTypeMatch.MintedCollisionFinding(
                    command.SourceName, mintedName, command.Function, command.ThicknessMeters));
            }
            return minted.Id;
        }

        // No type carries any minted name, so the seed is duplicated under the canonical one; a
        // failed duplicate falls back to the base id.
        return DuplicateWithAttributes(doc, seedType, mintedName, command, out structureRebuilt)?.Id ?? baseTypeId;
    }

    /// <summary>True when the wall type's function, measured width, and layer structure satisfy the design.</summary>
    private static bool WallTypeSatisfies(
        WallType type,
        CreateWallCommand command,
        CoreBoundaryPlan? lastWritten = null) =>
        WallTypeMatch.Satisfies(
            (int)type.Function,
            HasMeasurableWidth(type) ? MetersFromFeet(type.Width) : (double?)null,
            type.Name,
            command.Function,
            CompoundStructurePlan.BuildableWidthMeters(command.Layers, command.ThicknessMeters),
            command.Layers,
            RevitCompoundStructureRebuilder.OwnedLiveBoundary(type, command.Layers),
            command.StatedCore,
            CoreBoundaryYearLimits.TryParseYear(type.Document.Application.VersionNumber),
            lastWritten,
            command.TypeName,
            command.Layers.Count > 0 && RevitName.FromDsl(type.Name).Equals(command.TypeName)
                ? RevitHostTypeStructureReader.ReadType(type)?.Layers
                : null);

    /// <summary>Repairs the core boundary of a minted type that differs from the design only there.</summary>
    private bool TryRepairWallBoundary(WallType type, CreateWallCommand command, CoreBoundaryPlan? lastWritten)
    {
        // The helper returns a boundary only when the type differs from the design in its core
        // boundary alone; that boundary is then applied to the type, and the result says whether
        // it landed.
        CoreBoundaryPlan? boundary = WallTypeMatch.BoundaryToRepair(
            (int)type.Function,
            HasMeasurableWidth(type) ? MetersFromFeet(type.Width) : (double?)null,
            type.Name,
            command.Function,
            CompoundStructurePlan.BuildableWidthMeters(command.Layers, command.ThicknessMeters),
            command.Layers,
            RevitCompoundStructureRebuilder.OwnedLiveBoundary(type, command.Layers),
            command.StatedCore,
            CoreBoundaryYearLimits.TryParseYear(type.Document.Application.VersionNumber),
            lastWritten);
        return boundary is { } repair
            && RevitCompoundStructureRebuilder.ApplyCoreBoundary(type, repair, command, _log);
    }

    /// <summary>True when the design's named type exists and satisfies it; a named type that matches only
    /// without the designed layers is reported.</summary>
    private bool BasicTargetTypeResolvable(Document doc, CreateWallCommand target)
    {
        // An empty type name, or one no type carries, is not resolvable.
        if (target.TypeName.IsEmpty || FindWallTypeByName(doc, target.TypeName.Value) is not { } namedType)
            return false;

        if (WallTypeSatisfies(namedType, target, null))
            return true;

        // If the named type would satisfy the design with its layers cleared, the layers alone
        // differ; that is reported, and the type still counts as not resolvable.
        if (target.Layers.Count > 0 && WallTypeSatisfies(namedType, target with { Layers = default }, null))
        {
            _inapplicableIntents?.Report(WallTypeMatch.NamedTypeLayersDifferFinding(
                target.SourceName, target.TypeName.Value, target.Layers.Count));
        }

        return false;
    }

    /// <summary>
    /// The public entry passes no ownership test, so no joined element counts as owned and join
    /// failures are never resolved by unjoining.
    /// </summary>
    public UpdateResult UpdateWall(long elementId, CreateWallCommand target, UpdateContext context) =>
        UpdateWall(elementId, target, context, null);

    /// <summary>
    /// Updates a live wall in place, keeping its ElementId. A true callback means the batch owns a joined
    /// element, so Revit's wall-join failure can unjoin it without accepting unrelated user changes.
    /// </summary>
    internal UpdateResult UpdateWall(
        long elementId,
        CreateWallCommand target,
        UpdateContext context,
        Func<long, bool>? ownsLiveElement)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The same IFC class check as create, but a refusal here returns Diverged, and the bound
        // wall is left untouched.
        if (!SourceWallAssemblySpec.HasCompatibleNativeClass(target))
        {
            _inapplicableIntents?.Report(new InapplicableIntent(
                target.SourceName, "assembly_source", string.Empty, string.Empty,
                "The edited wall cannot validly retain the source IFC class; the native source is preserved.",
                "high"));
            return (UpdateResult)UpdateOutcome.Diverged;
        }

        Document? doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring wall update {Id}", elementId);
            return (UpdateResult)UpdateOutcome.Deferred;
        }

        // The bound id resolving to nothing is Missing; resolving to something other than a Wall
        // is WrongElementType. Neither case changes the document.
        Element? element = doc.GetElement(new ElementId(elementId));
        if (element is null)
        {
            _log.Warning("forward apply: wall {Id} resolves to no element in the active document; reporting missing", elementId);
            return (UpdateResult)UpdateOutcome.Missing;
        }

        if (element is not Wall wall)
        {
            _log.Error("forward apply: element {Id} is a {LiveType}, not a Wall — bound id reused; reporting wrong element type",
                elementId, element.GetType().Name);
            return (UpdateResult)UpdateOutcome.WrongElementType;
        }

        // The wall's source metadata is checked against both the previously written and the new
        // assembly source before any change is made.
        if (!RevitSourceWallAssembly.MayUpdateWall(
                wall, (context.LastWritten as CreateWallCommand)?.AssemblySource, target.AssemblySource))
        {
            _inapplicableIntents?.Report(new InapplicableIntent(
                target.SourceName, "assembly_source", string.Empty, string.Empty,
                "The native source metadata or IFC export class conflicts with the design's source claim. Reconcile the existing native values with the design before retrying.",
                "high"));
            return (UpdateResult)UpdateOutcome.Diverged;
        }

        WallBaseline? baseline = BuildBaseline(target);
        // A refused axis defers the update, after reporting the curve with the kind requested by
        // the arc point or ellipse.
        if (baseline is null)
        {
            ReportWallCurveInapplicable(target, ElementAxis.RequestedKind(
                null, target.PointOnArcMeters, target.EllipseMeters), "the axis was refused before it reached Revit");
            _log.Warning("forward apply: zero-length wall update {Id}; skipping", elementId);
            return (UpdateResult)UpdateOutcome.Deferred;
        }

        XYZ start = new(baseline.Value.StartFeet.X, baseline.Value.StartFeet.Y, baseline.Value.StartFeet.Z);
        XYZ end = new(baseline.Value.EndFeet.X, baseline.Value.EndFeet.Y, baseline.Value.EndFeet.Z);
        double targetHeightFeet = baseline.Value.HeightFeet;
        // Only the sign of its dot product with the live line is used, so the run is left in
        // meters without conversion.
        XYZ designRun = new(target.EndXMeters - target.StartXMeters, target.EndYMeters - target.StartYMeters, 0);

        var liveProfile = ReadLiveProfileRing(doc, wall, designRun);
        IReadOnlyList<PointXYZ>? liveRing = liveProfile.Outer;
        // Interior loops of the last written command, converted to local feet, so the profile
        // decision can tell loops written from the design apart from loops added in Revit.
        IReadOnlyList<IReadOnlyList<PointXYZ>>? ownInteriorLoops =
            (context.LastWritten as CreateWallCommand)?.ElevationOpenings is { } lastOpenings
                ? lastOpenings.Select(loop => WallElevationProfileUpdate.ToLocalRingFeet(loop.Vertices)).ToList()
                : null;
        WallProfileAction profileAction = DecideProfileAction(
            liveProfile, ownInteriorLoops, target, start, end, targetHeightFeet);

        // A wall that carries a profile sketch has no top binding and no top decision, and its
        // height is not written, since the sketch sets its elevation.
        bool sketched = liveRing is not null;
        bool bindsTop = !sketched && WallVerticalPlan.For(target).BindsTopLevel;
        IReadOnlyList<LevelCandidate> candidates = RevitCreatorSupport.LevelCandidatesOf(doc);
        LevelConstraintDecision baseDecision = WallVerticalPlan.DecideBaseLevel(
            candidates, target, RevitCreatorSupport.LevelIdOrNull(wall.LevelId), context, FennoRaWrittenLevel.WallBase.Read(wall));
        LevelConstraintDecision topDecision = !sketched
            ? WallVerticalPlan.DecideTopLevel(candidates, target, LiveTopLevelId(wall), context, FennoRaWrittenLevel.WallTop.Read(wall))
            : LevelConstraintDecision.NothingToBind;
        bool personOwnsTheTop = WallVerticalPlan.PersonOwnsTheTop(topDecision);
        bool personOwnsTheBase = WallVerticalPlan.PersonOwnsTheBase(baseDecision);

        Parameter? unconnectedHeight = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        // The unconnected height is written only for an unsketched wall whose top no person owns
        // and whose parameter is writable; otherwise it counts as matching.
        bool writesHeight = !sketched && !personOwnsTheTop && unconnectedHeight is { IsReadOnly: false };
        bool heightMatches = !writesHeight || Math.Abs(unconnectedHeight!.AsDouble() - targetHeightFeet) <= NoOpToleranceFeet;
        // Any level rebind counts as unsettled and forces the write path.
        bool levelsSettled = baseDecision.Action != LevelConstraintAction.Rebind
            && topDecision.Action != LevelConstraintAction.Rebind;
        bool writesTopOffset = bindsTop && !personOwnsTheTop;
        Parameter? topOffset = writesTopOffset ? SettableTopOffset(wall) : null;
        bool topOffsetMatches = !writesTopOffset || TopOffsetMatches(topOffset, target.TopOffsetMeters);

        // A person-owned top that contradicts the design's unconnected height is reported at low
        // severity; in every other case unconnected_height is reported clean.
        if (personOwnsTheTop
            && WallVerticalPlan.UnconnectedTopContradiction(bindsTop, HasTopLevelConstraint(wall)) is { } contradiction)
        {
            _inapplicableIntents?.Report(new InapplicableIntent(
                target.SourceName,
                "unconnected_height",
                RevitCreatorSupport.Meters(targetHeightFeet).ToString("0.###", CultureInfo.InvariantCulture) + " m",
                "(top constrained to a level)",
                contradiction,
                "low"));
        }
        else
        {
            _inapplicableIntents?.ReportClean(target.SourceName, "unconnected_height");
        }

        WallLiveValueWrite baseOffsetWrite = DecideBaseOffsetWrite(wall, target, personOwnsTheBase, context);
        WallLiveValueWrite locationLineWrite = DecideLocationLineWrite(wall, target, context);
        WallIfcCarrierDecision carriers = DecideIfcCarriers(wall, target, context, personOwnsTheTop);
        IReadOnlyList<string> refusedCarriers = Array.Empty<string>();
        bool stacked = StackedWallTypeResolution.IsStacked(target.WallKindName);
        IReadOnlyList<WallTypeInfo> typeInfos = stacked ? QueryWallTypeInfos(doc) : Array.Empty<WallTypeInfo>();
        CoreBoundaryPlan? lastWrittenBoundary = LastWrittenBoundary(doc, target, context, wall);

        // A retype is considered only when the wall is not keeping its source assembly, the source
        // change allows a retype, the wall's type resolves, and the helper says the current type
        // should give way. For a stacked design the target counts as resolvable when Decide
        // resolves; for a basic design, when BasicTargetTypeResolvable is true.
        bool needsRetype = !WallTypeResolution.KeepsItsSourceAssembly(target, context.LastWritten)
            && WallTypeResolution.SourceChangeAllowsRetype(target, context.LastWritten)
            && doc.GetElement(wall.GetTypeId()) is WallType currentType
            && WallTypeResolution.NeedsRetype(
                WallTypeSatisfies(currentType, target, lastWrittenBoundary),
                currentType.Name,
                target.TypeName.Value,
                stacked
                    ? StackedWallTypeResolution.Decide(target.WallKindName, target.TypeName.Value, typeInfos) == StackedWallDecision.Resolved
                    : BasicTargetTypeResolvable(doc, target));

        // A sketched wall accepts the design run in either direction, because WriteDesignCurve
        // keeps a profiled wall's run direction; an unsketched wall must match exactly.
        bool curveMatches = wall.Location is LocationCurve liveLocation
            && (liveRing is null ? LocationLineRule.Exact : LocationLineRule.EitherOrder)
                .Matches(liveLocation.Curve.ToElementAxis(), baseline.Value.Axis);

        // Only when every value already matches and nothing is due to be written does the update
        // skip the transaction. It reports the type, the levels, the carriers, the live values and
        // the clean fields, and returns Unchanged with the holds that were decided.
        if (curveMatches && heightMatches && topOffsetMatches && levelsSettled && !needsRetype
            && profileAction == WallProfileAction.None
            && FlippedMatches(wall, target.Flipped, baseline.Value.Axis)
            && WallJoinsMatch(wall, target)
            && (target.AssemblySource is null || RevitSourceWallAssembly.Matches(wall, target.AssemblySource, "WallInstance"))
            && baseOffsetWrite != WallLiveValueWrite.Write
            && locationLineWrite != WallLiveValueWrite.Write
            && !carriers.WritesAnything)
        {
            ReportTypeOutcome(doc, wall, target, false, lastWrittenBoundary);
            ReportLevelConstraints(doc, wall, target, baseDecision, topDecision, null);
            ReportIfcCarriers(target, carriers, refusedCarriers);
            ReportLiveValues(wall, target, personOwnsTheBase);
            _inapplicableIntents?.ReportClean(target.SourceName, "elevation_profile");
            _inapplicableIntents?.ReportClean(target.SourceName, "flipped");
            _inapplicableIntents?.ReportClean(target.SourceName, "join");
            return new UpdateResult(
                UpdateOutcome.Unchanged,
                WallUpdateHolds.Of(baseDecision, topDecision, baseOffsetWrite, locationLineWrite, null, carriers.StructuralUsageWithheld),
                null, null, null, false, false);
        }

        // Taken after the no-op check; a preserved host profile tells the decision that the host
        // keeps its run.
        WallLocationWriteDecision locationDecision = DecideLocationWrite(
            wall, baseline.Value, context, profileAction == WallProfileAction.PreserveHostProfile);
        bool structureRebuilt = false;
        bool flipApplied = false;
        InapplicableIntent? topFinding = null;
        // The same unjoin-owned policy as create, but with a fixed ownership test and no id of a
        // wall still being created.
        RevitCreatorSupport.SuppressApplyFailures failureSuppressor =
            RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(ownsLiveElement ?? (_ => false), null, false);
        try
        {
            using (Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
                doc, FennoRaTransactionName.For(TransactionOp.Replace, "Wall", target.SourceName)))
            {
                transaction.Start();
                FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(failureSuppressor);
                failureOptions.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(failureOptions);

                // Writes run in a fixed order: base level, base offset, location line, curve,
                // joins, flip, top unbind, height, top bind, top offset, carriers, retype, then
                // the location-line repair. The top offset needs the top bound first, and the
                // carriers are re-decided after the other writes.
                if (baseDecision.Action == LevelConstraintAction.Rebind)
                    RebindBaseLevel(wall, baseDecision);
                if (baseOffsetWrite == WallLiveValueWrite.Write)
                    SetIfWritable(wall, BuiltInParameter.WALL_BASE_OFFSET, FeetFromMeters(target.BaseOffsetMeters));
                if (locationLineWrite == WallLiveValueWrite.Write)
                    SetIfWritable(wall, BuiltInParameter.WALL_KEY_REF_PARAM, WallLocationLineMapping.ToRevitIndex(target.LocationLineRef));

                if (locationDecision == WallLocationWriteDecision.Write
                    && wall.Location is LocationCurve currentLocation
                    && !LocationLineRule.Exact.Matches(currentLocation.Curve.ToElementAxis(), baseline.Value.Axis))
                {
                    WriteDesignCurve(currentLocation, baseline.Value.Axis, liveRing is not null);
                }

                ApplyWallJoins(wall, target);
                // Checked right after the curve write, so the location-line repair later runs only
                // for a curve that landed; a curve Revit refused is left to the post-commit
                // report.
                bool curveLanded = wall.Location is LocationCurve landedLocation
                    && LocationLineRule.Exact.Matches(landedLocation.Curve.ToElementAxis(), baseline.Value.Axis);
                flipApplied = TryApplyFlipped(wall, target.Flipped, baseline.Value.Axis);

                // A rebind with no desired level means the design leaves the top unconnected.
                // After a successful unbind the wall is regenerated and the record cleared, and
                // the height flags are recomputed because the parameter's writability can change.
                if (topDecision.Action == LevelConstraintAction.Rebind && !topDecision.DesiredLevelId.HasValue)
                {
                    // Unbind the top so the wall falls back to its unconnected height.
                    Parameter? topConstraint = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    if (topConstraint is { IsReadOnly: false }
                        && topConstraint.Set(ElementId.InvalidElementId)
                        && !LiveTopLevelId(wall).HasValue)
                    {
                        doc.Regenerate();
                        FennoRaWrittenLevel.WallTop.Settle(wall, ElementId.InvalidElementId, false);
                    }

                    unconnectedHeight = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    writesHeight = !HasTopLevelConstraint(wall) && unconnectedHeight is { IsReadOnly: false };
                }

                // The height is compared with the live value again here, since an unbind may have
                // changed it.
                if (writesHeight && Math.Abs(unconnectedHeight!.AsDouble() - targetHeightFeet) > NoOpToleranceFeet)
                    unconnectedHeight.Set(targetHeightFeet);
                // A rebind with a desired level binds through BindTopLevel, using the wall's
                // current base level, and keeps any finding for the post-commit level report.
                if (topDecision.Action == LevelConstraintAction.Rebind)
                    topFinding = BindTopLevel(doc, wall, target, doc.GetElement(wall.LevelId) as Level);
                if (writesTopOffset)
                    ApplyTopOffset(SettableTopOffset(wall), target.TopOffsetMeters);

                // Decided again on the written wall, so the carrier facts reflect the new offsets,
                // location line and top binding.
                carriers = DecideIfcCarriers(wall, target, context, personOwnsTheTop);
                refusedCarriers = ApplyIfcCarriers(wall, carriers);

                if (needsRetype)
                {
                    if (stacked)
                    {
                        // A stacked type that is missing leaves the wall's type as it is and
                        // reports the missing type; the rest of the update still commits.
                        if (StackedWallTypeResolution.Decide(target.WallKindName, target.TypeName.Value, typeInfos) == StackedWallDecision.Refused)
                        {
                            _inapplicableIntents?.Report(new InapplicableIntent(
                                target.SourceName, "family_type", target.TypeName.Value,
                                "(no matching stacked WallType in the project)",
                                StackedWallTypeResolution.MissingTypeReason(target.TypeName.Value), "high"));
                            _log.Warning(
                                "forward apply: no stacked WallType named '{Name}' for update of wall {Id} ({Wall}); leaving wall as-is",
                                target.TypeName.Value, elementId, target.SourceName);
                        }
                        else
                        {
                            ElementId stackedTypeId = FindStackedWallTypeId(doc, target.TypeName.Value);
                            // The type is changed only when it differs, and the provenance stamp
                            // is written only on an actual change.
                            if (stackedTypeId != wall.GetTypeId())
                            {
                                wall.ChangeTypeId(stackedTypeId);
                                RevitHostTypeProvenance.StampAssignment(wall, target);
                                _log.Debug("forward apply: swapped stacked wall ElementId={Id} ({Wall}) to stacked type {TypeId}",
                                    elementId, target.SourceName, stackedTypeId.Value);
                            }
                        }
                    }
                    else
                    {
                        WallType? namedType = target.TypeName.IsEmpty ? null : FindWallTypeByName(doc, target.TypeName.Value);
                        // The kind check uses the Kind enum names of the current and named types
                        // and refuses any swap the helper says would replace the element.
                        if (namedType is not null
                            && WallKindRetype.WouldReplaceElement(wall.WallType.Kind.ToString(), namedType.Kind.ToString()))
                        {
                            // Changing the wall's kind would make Revit replace the element rather than re-type it.
                            _inapplicableIntents?.Report(new InapplicableIntent(
                                target.SourceName,
                                "family_type",
                                target.TypeName.Value,
                                $"(a {namedType.Kind} wall type)",
                                $"'{target.TypeName.Value}' is a {namedType.Kind} wall type in this project, and "
                                + $"this {wall.WallType.Kind} wall cannot take it — Revit would replace the wall "
                                + $"rather than re-type it. Author this wall as a {namedType.Kind.ToString().ToLowerInvariant()}"
                                + $" wall, or name a {wall.WallType.Kind.ToString().ToLowerInvariant()} type.",
                                "high"));
                            _log.Warning(
                                "forward apply: wall {Wall} names '{Type}', a {TargetKind} wall type, but the wall is {LiveKind} — leaving its type alone (the swap would replace the element and orphan its binding)",
                                target.SourceName,
                                target.TypeName.Value,
                                namedType.Kind,
                                wall.WallType.Kind);
                        }
                        else
                        {
                            // Uses the wall's current type as the seed, so any mint or duplicate
                            // derives from what the wall already carries; an invalid or unchanged
                            // id leaves the wall's type alone.
                            ElementId resolvedTypeId = ResolveWallTypeFull(doc, wall.GetTypeId(), target, lastWrittenBoundary, out structureRebuilt);
                            if (resolvedTypeId != ElementId.InvalidElementId && resolvedTypeId != wall.GetTypeId())
                            {
                                wall.ChangeTypeId(resolvedTypeId);
                                RevitHostTypeProvenance.StampAssignment(wall, target);
                                _log.Debug(
                                    "forward apply: re-typed wall ElementId={Id} ({Wall}) to type {TypeId} (width={Width}m, function={Function})",
                                    elementId, target.SourceName, resolvedTypeId.Value, target.ThicknessMeters, target.Function);
                            }
                        }
                    }
                }

                // Runs after every other write, since the later writes are what can move a line on
                // a non-default location line.
                if (curveLanded)
                    PutBackALineLaterWritesMoved(doc, wall, baseline.Value.Axis, liveRing is not null);
                if (target.AssemblySource is not null)
                    RevitSourceWallAssembly.Stamp(wall, target.AssemblySource, "WallInstance", "IfcWall");

                TransactionStatus status = transaction.Commit();
                // A refused commit returns Diverged after reporting any unowned join; none of the
                // post-commit reports run.
                if (status != TransactionStatus.Committed)
                {
                    _log.Warning("forward apply: wall update {Id} rolled back (status={Status})", elementId, status);
                    failureSuppressor.ReportUnownedJoin(_inapplicableIntents, target.SourceName, "wall", JoinBlockedOperation.Update);
                    return (UpdateResult)UpdateOutcome.Diverged;
                }
            }

            // Post-commit reports read the committed wall, so they state what actually landed
            // rather than what was attempted.
            ReportLocationLineOutcome(wall, elementId, target, baseline.Value, start, end, locationDecision);
            // The flip counts as clean only when it was both mapped during the transaction and
            // still matches after commit; otherwise the live Flipped state is reported.
            if (flipApplied && FlippedMatches(wall, target.Flipped, baseline.Value.Axis))
            {
                _inapplicableIntents?.ReportClean(target.SourceName, "flipped");
            }
            else
            {
                _inapplicableIntents?.Report(new InapplicableIntent(
                    target.SourceName,
                    "flipped",
                    target.Flipped.ToString(),
                    wall.Flipped.ToString(),
                    "the native axis cannot represent the authored material direction; its physical orientation is preserved",
                    "high"));
            }

            ReportLevelConstraints(doc, wall, target, baseDecision, topDecision, topFinding);
            ReportIfcCarriers(target, carriers, refusedCarriers);
            ReportLiveValues(wall, target, personOwnsTheBase);
            // Only a sketched wall whose curve was written, and whose first decision found nothing
            // to do, is checked again. Its committed outer ring and interior rings together stand
            // in for its own loops.
            if (profileAction == WallProfileAction.None && sketched && locationDecision == WallLocationWriteDecision.Write)
            {
                // The curve write can move the sketch: decide the profile again against the committed wall.
                var committedProfile = ReadLiveProfileRing(doc, wall, designRun);
                IReadOnlyList<IReadOnlyList<PointXYZ>> committedLoops = committedProfile.Outer is { } outer
                    ? new[] { outer }.Concat(committedProfile.Interior).ToArray()
                    : Array.Empty<IReadOnlyList<PointXYZ>>();
                profileAction = DecideProfileAction(
                    committedProfile, committedLoops, target, start, end, targetHeightFeet);
            }

            HandleElevationProfile(doc, wall, elementId, target, start, end, targetHeightFeet, profileAction);
            _log.Debug("forward apply: updated wall ElementId={Id} ({Wall})", elementId, target.SourceName);
            // Runs after the main commit because it opens its own transaction; its failures are
            // logged only.
            StampWallJoinTypes(doc, wall, target, TransactionOp.Replace);
            ReportTypeOutcome(doc, wall, target, structureRebuilt, lastWrittenBoundary);
            _inapplicableIntents?.ReportClean(target.SourceName, "join");
            return new UpdateResult(
                UpdateOutcome.Updated,
                WallUpdateHolds.Of(baseDecision, topDecision, baseOffsetWrite, locationLineWrite, locationDecision, carriers.StructuralUsageWithheld),
                null, null, null, false, false);
        }
        catch (Exception ex)
        {
            // Any throw, before or after commit, is turned into a failed result by the shared
            // helper and logged with the bound id.
            _log.Error(ex, "forward apply: wall update failed for {Id} ({Wall})", elementId, target.SourceName);
            return RevitCreatorSupport.FailedBy(ex);
        }
    }

    /// <summary>
    /// The run length goes to the helper in feet, as start.DistanceTo(end), together with the
    /// target height and the no-op tolerance; curved live edges and the interior loops also feed
    /// the decision.
    /// </summary>
    private static WallProfileAction DecideProfileAction(
        (IReadOnlyList<PointXYZ>? Outer, bool HasCurves, IReadOnlyList<IReadOnlyList<PointXYZ>> Interior) live,
        IReadOnlyList<IReadOnlyList<PointXYZ>>? ownInteriorLoops,
        CreateWallCommand target,
        XYZ start,
        XYZ end,
        double targetHeightFeet) =>
        WallElevationProfileUpdate.Decide(
            target.ElevationProfile,
            live.Outer,
            start.DistanceTo(end),
            targetHeightFeet,
            NoOpToleranceFeet,
            live.HasCurves,
            target.ElevationOpenings,
            live.Interior,
            ownInteriorLoops);
}
