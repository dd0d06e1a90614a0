using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Creates <see cref="CreateToposolidCommand"/> terrain chains as native <c>Toposolid</c>
/// elements, and updates existing ones in place.
/// </summary>
public sealed class RevitToposolidCreator
{
    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    /// <summary>
    /// Null until SetActiveDocument; every create and update defers while it is null.
    /// </summary>
    private Document? _activeDocument;

    /// <summary>
    /// How far two coordinates may differ and still count as the same vertex: one millimetre, in feet.
    /// </summary>
    private const double NoOpToleranceFeet = RevitLengthUnits.NoOpToleranceFeet;

    /// <summary>
    /// Looked up by name on the element. Where it is absent or read-only, stamping and updating
    /// both skip it.
    /// </summary>
    public const string SiteRoleParameter = "FennoRa_SiteRole";

    public RevitToposolidCreator(ILogger log, IInapplicableIntentSink? inapplicableIntents = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>Bind the document this creator writes into, like the editor's other creators.</summary>
    public void SetActiveDocument(Document document)
    {
        _activeDocument = document;
    }

    /// <summary>
    /// Build one Toposolid for <paramref name="command"/>, or a sub-division of its host
    /// (<see cref="CreateToposolidCommand.IsSubDivision"/>).
    ///
    /// <paramref name="hostResolver"/> maps the host's name to the live ElementId of the
    /// host Toposolid, or <see langword="null"/> before one exists. A sub-division whose
    /// host is not built yet returns <c>null</c>, so the chain can be retried once the host lands.
    /// </summary>
    public long? CreateToposolid(
        CreateToposolidCommand command, Func<string, long?> hostResolver, RevitAddin.Core.UpdateContext context = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (_activeDocument is not { } doc)
        {
            _log.Warning("forward apply: no active document; deferring toposolid {Ground}", command.SourceName);
            return null;
        }
        // Level by elevation, never by name — hence "nearest".
        var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.LevelElevationMeters, command.LevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping toposolid {Ground}", command.SourceName);
            return null;
        }

        var typeId = ResolveToposolidType(doc, command);
        if (typeId == ElementId.InvalidElementId)
            return null;

        Toposolid? host = null;
        if (command.IsSubDivision)
        {
            // A missing resolver counts as an unbound host, so the chain defers.
            var hostElementId = hostResolver?.Invoke(command.HostName);
            if (hostElementId is null)
            {
                _log.Debug(
                    "forward apply: toposolid {Ground} subdivides {Host}, which is not bound yet; deferring",
                    command.SourceName, command.HostName);
                return null;
            }
            // The resolved id must still name a Toposolid. Any other element is an error, not a
            // deferral.
            host = doc.GetElement(new ElementId(hostElementId.Value)) as Toposolid;
            if (host is null)
            {
                _log.Error(
                    "forward apply: toposolid {Ground} names host {Host}, but {Id} is not a Toposolid; skipping",
                    command.SourceName, command.HostName, hostElementId.Value);
                return null;
            }
        }

        try
        {
            // The ring is placed at the level's project elevation. ShortCurveTolerance is Revit's
            // shortest allowed curve length, which the cleanup measures edges against.
            var loop = BuildLoop(command, RevitLevelElevation.ProjectFeet(level), doc.Application.ShortCurveTolerance, out var collapsed);
            if (loop is null)
            {
                _log.Warning("forward apply: toposolid {Ground} boundary is degenerate; skipping", command.SourceName);
                return null;
            }

            // The ring's cleanup collapsed a vertex; report the repair.
            if (collapsed)
                RevitCreatorSupport.ReportRingCleanup(_inapplicableIntents, command.SourceName, "toposolid");

            // Seeded from the element's own last-written boundary.
            var lastWritten = LastWrittenBoundary(doc, command, context, null);
            using var tx = RevitDocumentWriteGuard.NewTransaction(
                doc,
                FennoRaTransactionName.For(TransactionOp.Create, "Toposolid", command.SourceName));
            tx.Start();
            var options = tx.GetFailureHandlingOptions();
            // Apply failures are handled by the preprocessor. Clearing after rollback keeps a
            // rolled-back attempt from leaving its failure messages behind.
            options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(observeEveryFailure: null));
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);

            // Minted when the thickness changed; otherwise the default/kept type, unchanged.
            var typeChoice = ResolveBuildUp(doc, typeId, command, lastWritten);

            var ground = Build(doc, command, loop, level, typeChoice.TypeId, host);
            ApplyBaseOffset(ground, command);
            var shaped = ApplyRelief(doc, ground, command, level);
            StampSiteRole(ground, command);
            RevitHostTypeProvenance.StampAssignment(ground, command);

            // Anything but Committed leaves no element behind, so no id is returned.
            var status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning(
                    "forward apply: toposolid {Ground} not committed (status={Status})", command.SourceName, status);
                return null;
            }

            // Reported after the commit, so the reader sees the committed element and its placed
            // type.
            ReportBuildUp(doc, ground, command);
            // A sub-division whose retype failed wears the host's type, so the placed structure is
            // only reported when the chosen type actually stuck.
            if (ground.GetTypeId() == typeChoice.TypeId)
                RevitHostTypeMinter.ReportPlacedStructure(doc, typeChoice, command, lastWritten, _inapplicableIntents);

            _log.Debug(
                "forward apply: created toposolid {Ground} (subdivision={IsSub}, relief={Relief}, id={Id})",
                command.SourceName, command.IsSubDivision, ReliefOutcome(command, shaped), ground.Id.Value);
            return ground.Id.Value;
        }
        catch (Exception ex)
        {
            // Leaving the using block without a commit rolls the transaction back, so a throw
            // anywhere in the build leaves the document unchanged.
            _log.Error(ex, "forward apply: toposolid {Ground} failed", command.SourceName);
            return null;
        }
    }

    /// <summary>
    /// A new Toposolid on <paramref name="level"/>, or a sub-division of <paramref name="host"/>
    /// given its own type.
    /// </summary>
    private Toposolid Build(
        Document doc, CreateToposolidCommand command, CurveLoop loop, Level level, ElementId typeId, Toposolid? host)
    {
        var loops = new List<CurveLoop> { loop };
        if (host is null)
            return Toposolid.Create(doc, loops, typeId, level.Id);

        var subdivision = host.CreateSubDivision(doc, loops);
        // The sub-division starts on the host's type and is then retyped to the chosen one.
        Retype(subdivision, command, typeId);
        return subdivision;
    }

    /// <summary>
    /// Give a sub-division its own type; on failure it keeps the host's build-up and the
    /// miss is reported.
    /// </summary>
    private void Retype(Toposolid subdivision, CreateToposolidCommand command, ElementId typeId)
    {
        // Already the wanted type: no ChangeTypeId call, but the type is still reported clean.
        if (subdivision.GetTypeId() == typeId)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, "family_type");
            return;
        }

        try
        {
            subdivision.ChangeTypeId(typeId);
            _inapplicableIntents?.ReportClean(command.SourceName, "family_type");
        }
        catch (Exception ex)
        {
            _log.Warning(
                ex,
                "forward apply: toposolid {Ground} could not take its own type; it wears the host's build-up",
                command.SourceName);
            // The sub-division stays, on the host's type; the miss is reported, not thrown.
            _inapplicableIntents?.Report(ToposolidSubDivision.TypeNotAssigned(command, ex.Message));
        }
    }

    /// <summary>
    /// Height of the slab above its Level — the <c>Toposolid.offset</c> DSL field's mirror.
    /// </summary>
    private void ApplyBaseOffset(Toposolid ground, CreateToposolidCommand command)
    {
        // An exact zero leaves the height-above-level parameter at whatever value the new element
        // starts with.
        if (command.BaseOffsetMeters == 0.0)
            return;

        var offset = RevitCreatorSupport.SettableHeightAboveLevel(ground);
        if (offset is null)
        {
            _log.Warning(
                "forward apply: toposolid {Ground} has no settable height-above-level param; it stays flush with its level (wanted {Offset} m)",
                command.SourceName, command.BaseOffsetMeters);
            return;
        }

        offset.Set(RevitCreatorSupport.Feet(command.BaseOffsetMeters));
    }

    /// <summary>
    /// The closed boundary ring, through the one shared cleanup helper.
    /// </summary>
    private static CurveLoop? BuildLoop(
        CreateToposolidCommand command, double levelElevationFeet, double shortCurveTolerance, out bool collapsed) =>
        RevitCreatorSupport.BuildCleanedLoop(command.BoundaryMeters, levelElevationFeet, shortCurveTolerance, out collapsed);

    /// <summary>
    /// Shapes the just-created toposolid with the command's relief points.
    /// A failed shape leaves the element flat and reports an inapplicable intent.
    /// </summary>
    /// <returns><see langword="true"/> iff there was no relief to shape, or it was applied.</returns>
    private bool ApplyRelief(Document doc, Toposolid ground, CreateToposolidCommand command, Level level)
    {
        var feet = ToposolidRelief.ToFeetPoints(command, RevitLevelElevation.ProjectFeet(level));
        if (feet.Count == 0)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, "points");
            return true;
        }

        try
        {
            var editor = ground.GetSlabShapeEditor()
                ?? throw new InvalidOperationException("this Toposolid exposes no slab shape editor");
            // The editor is enabled and the document regenerated before points are added. It is
            // regenerated again so the shaped element is current before the caller commits.
            editor.Enable();
            doc.Regenerate();

            editor.AddPoints(feet.Select(p => new XYZ(p.X, p.Y, p.Z)).ToList());
            doc.Regenerate();
            _inapplicableIntents?.ReportClean(command.SourceName, "points");
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning(
                ex,
                "forward apply: toposolid {Ground} could not take its {Relief}; it stays flat",
                command.SourceName, ReliefPointCount(command));
            var intent = ToposolidRelief.ReliefNotApplied(command, ex.Message);
            if (intent is not null)
                _inapplicableIntents?.Report(intent);
            return false;
        }
    }

    /// <summary>
    /// "flat" for a pad that carried no relief; otherwise the relief point count, marked
    /// when it was not applied.
    /// </summary>
    private static string ReliefOutcome(CreateToposolidCommand command, bool shaped) =>
        command.ReliefMeters.Count == 0 ? "flat" : shaped ? ReliefPointCount(command) : $"{ReliefPointCount(command)} NOT APPLIED";

    private static string ReliefPointCount(CreateToposolidCommand command) =>
        command.ReliefMeters.Count == 1 ? "1 relief point" : $"{command.ReliefMeters.Count} relief points";

    /// <summary>
    /// Only a real <c>ToposolidType</c> is buildable. Building the element as a Floor
    /// would make the DSL and Revit disagree about what the element is.
    /// </summary>
    private ElementId ResolveToposolidType(Document doc, CreateToposolidCommand command)
    {
        // The first ToposolidType the collector yields is only a base; a differing thickness mints
        // a type from it later.
        var typeId = new FilteredElementCollector(doc)
            .OfClass(typeof(ToposolidType))
            .FirstElementId();

        if (typeId == ElementId.InvalidElementId)
            _log.Error(
                "forward apply: toposolid {Ground} cannot be built — this document has no ToposolidType. Load one into the template; building it as a Floor would make the DSL and Revit disagree about what the element IS.",
                command.SourceName);
        return typeId;
    }

    /// <summary>
    /// The type to place with — the default/kept type, or a freshly minted one when the
    /// command's thickness disagrees with it.
    /// </summary>
    private HostTypeChoice ResolveBuildUp(
        Document doc, ElementId baseTypeId, CreateToposolidCommand command, CoreBoundaryPlan? lastWritten) =>
        doc.GetElement(baseTypeId) is ToposolidType baseType
            ? RevitHostTypeMinter.ResolveForThickness(
                doc, baseType, "Toposolid", string.Empty, command, lastWritten, _log, _inapplicableIntents)
            : HostTypeChoice.Kept(baseTypeId);

    /// <summary>
    /// This element's own last-written boundary, taking the document's version year and,
    /// when <paramref name="ground"/> is given, the boundary its live type owns.
    /// </summary>
    private static CoreBoundaryPlan? LastWrittenBoundary(
        Document doc, CreateToposolidCommand command, RevitAddin.Core.UpdateContext context,
        Toposolid? ground = null) =>
        CoreBoundaryApplication.LastWrittenBoundary(
            command,
            context,
            CoreBoundaryYearLimits.TryParseYear(doc.Application.VersionNumber),
            RevitCompoundStructureRebuilder.OwnedLiveBoundaryOfTypeOf(doc, context, ground, command.Layers));

    /// <summary>
    /// Report of the build-up actually written: the placed type's compound width against
    /// the command's buildable width.
    /// </summary>
    private void ReportBuildUp(Document doc, Toposolid ground, CreateToposolidCommand command) =>
        HostThicknessReport.Report(
            _inapplicableIntents,
            command.SourceName,
            "toposolid",
            CompoundStructurePlan.BuildableWidthMeters(command.Layers, command.ThicknessMeters),
            new RevitPlacedHostTypeReader(doc).TryGetCompoundWidthMeters(ground.Id.Value), 0.001);

    /// <summary>
    /// Re-type the toposolid in place when its build-up changed. A sub-division that
    /// cannot take a type is reported and left as it is.
    /// </summary>
    private RevitAddin.Core.UpdateOutcome UpdateBuildUp(
        Document doc, Toposolid ground, CreateToposolidCommand command, CoreBoundaryPlan? lastWritten)
    {
        // NoOp rather than Inapplicable, so the offset, relief and site-role arms still run.
        if (command.IsSubDivision && !ground.CanHaveTypeAssigned())
        {
            _inapplicableIntents?.Report(ToposolidSubDivision.TypeNotAssigned(
                command, "This subdivision cannot have a type assigned; its other edits can still apply."));
            return UpdateOutcome.NoOp;
        }

        var outcome = RevitHostTypeMinter.RetypeInPlace<ToposolidType>(
            ground, "Toposolid", string.Empty, command, lastWritten, _log, _inapplicableIntents,
            command.IsSubDivision ? new Action<ElementId>(typeId => Retype(ground, command, typeId)) : null);
        // No thickness report when the retype itself was inapplicable.
        if (outcome != UpdateOutcome.Inapplicable)
            ReportBuildUp(doc, ground, command);
        return outcome;
    }

    /// <summary>
    /// The geometry verdict for an existing toposolid: the boundary verdict, unless the
    /// offset or relief verdict blocks. An unreadable or curved sketch, or a missing
    /// level, is indeterminate.
    /// </summary>
    internal static FieldVerdict GeometryVerdict(
        Toposolid ground, CreateToposolidCommand target, RevitAddin.Core.UpdateContext context)
    {
        // A curved edge gives no vertex ring to compare, so the element cannot be judged.
        if (ground.Document.GetElement(ground.SketchId) is not Sketch sketch || !RevitSketchRewrite.IsStraight(sketch))
            return FieldVerdict.Indeterminate;

        var profile = ReadProfileVertices(sketch);
        // A sketch with no profile loop, or more than one, is passed as having no live ring.
        var boundary = ElementUpdatePlan.ToposolidBoundaryVerdict(
            target, context, profile.Count == 1 ? profile[0] : null, ground.Document.Application.ShortCurveTolerance);
        // A sub-division is judged on its boundary alone; offset and relief verdicts are only
        // taken for a pad.
        if (boundary == FieldVerdict.Destructive || boundary == FieldVerdict.Indeterminate
            || ground.HostTopoId != ElementId.InvalidElementId)
            return boundary;

        var offsetParam = RevitCreatorSupport.SettableHeightAboveLevel(ground);
        var offset = ElementUpdatePlan.ToposolidOffsetVerdict(
            target, context, offsetParam is null ? (double?)null : RevitLengthUnits.ToMeters(offsetParam.AsDouble()));
        if (offset == FieldVerdict.Destructive || offset == FieldVerdict.Indeterminate)
            return offset;

        if (ground.Document.GetElement(ground.LevelId) is not Level level)
            return FieldVerdict.Indeterminate;

        var relief = ElementUpdatePlan.ToposolidReliefVerdict(
            target, context, ReadLiveRelief(ground), RevitLevelElevation.ProjectFeet(level));
        // When neither offset nor relief blocks, the boundary verdict decides.
        return relief == FieldVerdict.Destructive || relief == FieldVerdict.Indeterminate ? relief : boundary;
    }

    // =========================================================================
    // Update in place

    /// <summary>
    /// Re-apply the desired state onto an existing toposolid in place: a changed boundary
    /// is re-sketched, then the build-up, base offset, relief and site role are updated.
    /// A changed host or level, or a boundary that cannot be read or built, is refused
    /// through <see cref="StructuralOutcome"/>.
    /// </summary>
    public RevitAddin.Core.UpdateOutcome UpdateToposolid(
        long elementId,
        CreateToposolidCommand target,
        Func<string, long?> hostResolver,
        RevitAddin.Core.UpdateContext context = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (_activeDocument is not { } doc)
        {
            _log.Warning("forward apply: no active document; deferring toposolid update {Id}", elementId);
            return UpdateOutcome.Deferred;
        }

        // Sub-division count, read as soon as the element resolves: a refusal names the
        // sub-divisions it would cost, also on the failure path.
        var subDivisionCount = 0;
        try
        {
            if (TryResolveGround(doc, elementId, out var ground) is { } gated)
                return gated;
            subDivisionCount = ground.GetSubDivisionIds().Count;

            if (StructuralGate(doc, ground, target, hostResolver, subDivisionCount,
                    out var level, out var loop, out var sketch, out var liveRing,
                    out var collapsed) is { } structural)
                return structural;

            // Live ring and desired loop are compared as vertices within one millimetre, about
            // 0.00328 ft. An unchanged boundary opens no sketch edit scope at all.
            var boundaryChanged = !ToposolidUpdate.VertexSetMatches(liveRing, LoopVertices(loop), NoOpToleranceFeet);
            if (boundaryChanged)
            {
                // The cleanup repair is only reported when the boundary is actually rewritten.
                if (collapsed)
                    RevitCreatorSupport.ReportRingCleanup(_inapplicableIntents, target.SourceName, "toposolid");
                ResketchInPlace(doc, ground, sketch, loop, target);
                _log.Debug("forward apply: re-sketched toposolid ElementId={Id} ({Ground}) in place", elementId, target.SourceName);
            }

            return ApplyInPlaceArms(doc, ground, target, level, subDivisionCount, boundaryChanged,
                LastWrittenBoundary(doc, target, context, ground));
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "forward apply: in-place toposolid update failed for {Id} ({Ground})", elementId, target.SourceName);
            // Any exception during the update, including a failed sketch edit, is answered as a
            // refused boundary change. With sub-divisions that becomes a reported Inapplicable;
            // without them it is StructuralEditRequired.
            return StructuralOutcome(target, "boundary", subDivisionCount);
        }
    }

    /// <summary>
    /// The in-place update arms in turn. An inapplicable build-up, offset or site role, or
    /// a structural offset change, ends the update with that outcome; nothing changed at
    /// all is a no-op.
    /// </summary>
    private RevitAddin.Core.UpdateOutcome ApplyInPlaceArms(
        Document doc, Toposolid ground, CreateToposolidCommand target, Level level,
        int subDivisionCount, bool boundaryChanged, CoreBoundaryPlan? lastWritten)
    {
        // Build-up runs first. An Inapplicable retype ends the update before offset, relief or
        // site role is touched, though a re-sketch may already be committed.
        var buildUp = UpdateBuildUp(doc, ground, target, lastWritten);
        if (buildUp == UpdateOutcome.Inapplicable)
            return buildUp;

        // The offset is written before the relief is compared. ReadLiveRelief places the flat
        // boundary at the level plus the live height above level, so the comparison sees the new
        // offset.
        var offset = UpdateBaseOffsetInPlace(doc, ground, target, subDivisionCount);
        if (offset == UpdateOutcome.StructuralEditRequired || offset == UpdateOutcome.Inapplicable)
            return offset;

        var relief = UpdateReliefInPlace(doc, ground, target, level);
        var siteRole = UpdateSiteRoleInPlace(doc, ground, target);
        if (siteRole == UpdateOutcome.Inapplicable)
            return siteRole;

        // NoOp only when the boundary stayed and no arm succeeded. An uncommitted relief
        // (Inapplicable) does not end the update, unlike the build-up, offset and site-role arms.
        if (!boundaryChanged && buildUp != UpdateOutcome.Succeeded && relief != UpdateOutcome.Succeeded
            && offset != UpdateOutcome.Succeeded && siteRole != UpdateOutcome.Succeeded)
            return UpdateOutcome.NoOp;
        return UpdateOutcome.Succeeded;
    }

    /// <summary>
    /// Resolve the element to update. Null when the ground binds; otherwise the
    /// missing or wrong-element-type outcome.
    /// </summary>
    private UpdateOutcome? TryResolveGround(Document doc, long elementId, out Toposolid ground)
    {
        // Only meaningful when null is returned.
        ground = null!;
        if (doc.GetElement(new ElementId(elementId)) is not { } element)
        {
            _log.Warning("forward apply: toposolid {Id} resolves to no element; reporting missing", elementId);
            return UpdateOutcome.Missing;
        }
        if (element is not Toposolid topo)
        {
            _log.Error("forward apply: element {Id} is a {LiveType}, not a Toposolid; reporting wrong element type", elementId, element.GetType().Name);
            return UpdateOutcome.WrongElementType;
        }
        ground = topo;
        return null;
    }

    /// <summary>
    /// Structural-field gate: a changed host or sub-division status, a changed level, or a
    /// boundary that cannot be built or read from a single-loop sketch cannot be updated
    /// in place and is refused.
    /// </summary>
    /// <returns>A refusal outcome, or <see langword="null"/> when the gate passes with its
    /// bound values in the out parameters.</returns>
    private UpdateOutcome? StructuralGate(
        Document doc, Toposolid ground, CreateToposolidCommand target,
        Func<string, long?> hostResolver, int subDivisionCount, out Level level, out CurveLoop loop,
        out Sketch sketch, out IReadOnlyList<PointXYZ> liveRing, out bool collapsed)
    {
        // The out values are only meaningful when the gate returns null.
        level = null!;
        loop = null!;
        sketch = null!;
        liveRing = null!;
        collapsed = false;

        // A pad cannot become a sub-division in place, nor the reverse. HostTopoId is the invalid
        // id exactly when the live element is a pad, so this compares the live role with the
        // desired one.
        if ((ground.HostTopoId != ElementId.InvalidElementId) != target.IsSubDivision)
            return StructuralOutcome(target, "host", subDivisionCount);
        // A host that does not resolve yet is let through; only a resolved host with a different
        // id is refused. The null-forgiving read holds because the check above already proved this
        // element has a host.
        if (target.IsSubDivision && hostResolver?.Invoke(target.HostName) is { } hostId
            && hostId != ground.HostTopoId!.Value)
            return StructuralOutcome(target, "host", subDivisionCount);

        level = RevitCreatorSupport.ResolveNearestLevel(doc, target.LevelElevationMeters, target.LevelName);
        if (level is null)
            return StructuralOutcome(target, "level", subDivisionCount);
        // Only a pad is checked against its level; a sub-division's level is not compared here.
        if (ground.HostTopoId == ElementId.InvalidElementId && ground.LevelId != level.Id)
            return StructuralOutcome(target, "level", subDivisionCount);

        loop = BuildLoop(target, RevitLevelElevation.ProjectFeet(level), doc.Application.ShortCurveTolerance, out collapsed);
        if (loop is null)
        {
            _log.Warning("forward apply: toposolid update {Id} boundary is degenerate", ground.Id.Value);
            return StructuralOutcome(target, "boundary", subDivisionCount);
        }

        if (doc.GetElement(ground.SketchId) is not Sketch live)
            return StructuralOutcome(target, "boundary", subDivisionCount);
        sketch = live;

        var liveProfile = ReadProfileVertices(live);
        if (liveProfile.Count != 1)
        {
            _log.Warning("forward apply: toposolid {Id} sketch has {Loops} profile loop(s) (not 1)", ground.Id.Value, liveProfile.Count);
            return StructuralOutcome(target, "boundary", subDivisionCount);
        }
        liveRing = liveProfile[0];
        return null;
    }

    /// <summary>
    /// The gate's refusal. A toposolid with sub-divisions would lose them to a rebuild, so
    /// it refuses with a report; a childless one requires a structural edit.
    /// </summary>
    private UpdateOutcome StructuralOutcome(CreateToposolidCommand target, string changedField, int subDivisionCount)
    {
        // Without sub-divisions a rebuild loses nothing, so no report is made and the caller gets
        // a structural edit.
        if (subDivisionCount == 0)
            return UpdateOutcome.StructuralEditRequired;
        _log.Warning(
            "forward apply: toposolid {Ground} refuses a {Field} change — a rebuild would delete its {Count} sub-division(s)",
            target.SourceName, changedField, subDivisionCount);
        _inapplicableIntents?.Report(ToposolidUpdate.RestructureRefused(target, changedField, subDivisionCount));
        return UpdateOutcome.Inapplicable;
    }

    /// <summary>
    /// Re-draw the sketch's boundary in place: delete its model curves and draw the desired
    /// loop on the same sketch plane, inside one sketch edit scope.
    /// </summary>
    private static void ResketchInPlace(
        Document doc, Toposolid ground, Sketch sketch, CurveLoop loop, CreateToposolidCommand target)
    {
        // The sketch edit scope must be open before the transaction starts. The transaction
        // commits inside it, and the scope itself is committed last.
        using var editScope = RevitDocumentWriteGuard.NewSketchEditScope(
            doc,
            FennoRaTransactionName.For(TransactionOp.Update, "Toposolid", target.SourceName));
        editScope.Start(ground.SketchId);

        using (var tx = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Update, "Toposolid", target.SourceName)))
        {
        tx.Start();
        var options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(observeEveryFailure: null));
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);

        // Ids are captured before any curve is deleted.
        var elementIds = CollectBoundaryElementIds(sketch);
        // An empty set throws before anything is deleted. Leaving the using block uncommitted
        // rolls the transaction back, and the caller turns the exception into a boundary refusal.
        if (elementIds.Count == 0)
            throw new InvalidOperationException(
                $"toposolid {ground.Id.Value} sketch exposed no editable boundary curve elements");
        foreach (var elementId in elementIds)
            doc.Delete(elementId);

        var plane = sketch.SketchPlane
            ?? throw new InvalidOperationException($"toposolid {ground.Id.Value} sketch has no SketchPlane");
        foreach (var curve in loop)
        {
            // The loop was built at the level's project elevation; each curve becomes a model
            // curve on the sketch's existing plane.
            doc.Create.NewModelCurve(curve, plane);
        }

        var status = tx.Commit();
        if (status != TransactionStatus.Committed)
            throw new InvalidOperationException(
                $"toposolid {ground.Id.Value} sketch-edit transaction not committed (status={status})");
        }

        RevitDocumentWriteGuard.CommitOwnEditScope(
            editScope,
            new RevitCreatorSupport.SuppressApplyFailures(observeEveryFailure: null));
    }

    /// <summary>
    /// Bring the live relief to the desired relief points: clear the existing slab shape
    /// and add the desired points again, in one transaction. A sub-division's relief is
    /// not edited; a matching relief is a no-op.
    /// </summary>
    private RevitAddin.Core.UpdateOutcome UpdateReliefInPlace(
        Document doc, Toposolid ground, CreateToposolidCommand target, Level level)
    {
        // A sub-division's relief is never edited. The clean report goes out only when no relief
        // was asked, so requested relief on a sub-division is not marked as applied.
        if (ground.HostTopoId != ElementId.InvalidElementId)
        {
            // A sub-division asked for no relief has nothing left unapplied.
            if (target.ReliefMeters.Count == 0)
                _inapplicableIntents?.ReportClean(target.SourceName, "points");
            return RevitAddin.Core.UpdateOutcome.NoOp;
        }

        var desired = ToposolidRelief.ToFeetPoints(target, RevitLevelElevation.ProjectFeet(level));
        // The live relief, flat boundary removed, is compared with the desired points within one
        // millimetre. A match is reported clean and nothing is written.
        if (ToposolidUpdate.VertexSetMatches(ReadLiveRelief(ground), desired, NoOpToleranceFeet))
        {
            _inapplicableIntents?.ReportClean(target.SourceName, "points");
            return RevitAddin.Core.UpdateOutcome.NoOp;
        }

        using var tx = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Update, "Toposolid", target.SourceName));
        tx.Start();
        var options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(observeEveryFailure: null));
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);

        // Clear the existing shape before the desired points are added again.
        var editor = ground.GetSlabShapeEditor();
        // Only an enabled editor has a shape to clear; ApplyRelief enables it again before adding
        // points.
        if (editor is not null && editor.IsEnabled)
        {
            editor.ResetSlabShape();
            doc.Regenerate();
        }
        // With no desired relief points, the reset above is what flattens the pad; ApplyRelief
        // then only reports the points clean.
        ApplyRelief(doc, ground, target, level);

        var status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            _log.Warning("forward apply: toposolid {Ground} relief update not committed (status={Status})", target.SourceName, status);
            return RevitAddin.Core.UpdateOutcome.Inapplicable;
        }
        return RevitAddin.Core.UpdateOutcome.Succeeded;
    }

    /// <summary>
    /// Live relief as feet-points with the flat boundary excluded, through
    /// <see cref="ToposolidRelief.WithoutFlatBoundary"/>, taking the vertices of every
    /// profile loop of the live sketch as the boundary. Empty when there is no enabled
    /// slab shape to read.
    /// </summary>
    private static IReadOnlyList<PointXYZ> ReadLiveRelief(Toposolid ground)
    {
        var editor = ground.GetSlabShapeEditor();
        if (editor is null || !editor.IsEnabled)
            return [];

        var ringSource = new List<PointXYZ>();
        if (ground.Document.GetElement(ground.SketchId) is Sketch sketch)
            foreach (var profileLoop in ReadProfileVertices(sketch))
                ringSource.AddRange(profileLoop);
        // The flat boundary sits at the level's project elevation plus the live height above
        // level, or plus 0 without a settable parameter. Example: level at 10 ft, offset 1.5 ft
        // gives 11.5 ft. Without a level the elevation is NaN and is passed on as such.
        var levelElevation = ground.Document.GetElement(ground.LevelId) is Level level
            ? RevitLevelElevation.ProjectFeet(level) + (RevitCreatorSupport.SettableHeightAboveLevel(ground)?.AsDouble() ?? 0.0)
            : double.NaN;

        return ToposolidRelief.WithoutFlatBoundary(
            editor.SlabShapeVertices.Cast<SlabShapeVertex>()
                .Select(vertex => new PointXYZ(vertex.Position.X, vertex.Position.Y, vertex.Position.Z)),
            ringSource,
            levelElevation);
    }

    /// <summary>
    /// Set the height above level when it differs from the desired base offset. Without a
    /// settable parameter, a non-zero desired offset is refused as a structural change.
    /// </summary>
    private RevitAddin.Core.UpdateOutcome UpdateBaseOffsetInPlace(
        Document doc, Toposolid ground, CreateToposolidCommand target, int subDivisionCount)
    {
        var desired = RevitCreatorSupport.Feet(target.BaseOffsetMeters);
        var live = RevitCreatorSupport.SettableHeightAboveLevel(ground);
        // Without a settable parameter, a desired offset within one millimetre of zero needs
        // nothing. Any other offset is refused as an "origin" change.
        if (live is null)
            return Math.Abs(desired) <= NoOpToleranceFeet
                ? RevitAddin.Core.UpdateOutcome.NoOp
                : StructuralOutcome(target, "origin", subDivisionCount);
        if (Math.Abs(live.AsDouble() - desired) <= NoOpToleranceFeet)
            return RevitAddin.Core.UpdateOutcome.NoOp;

        using var tx = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Update, "Toposolid", target.SourceName));
        tx.Start();
        var options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(observeEveryFailure: null));
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);
        live.Set(desired);
        var status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            _log.Warning("forward apply: toposolid {Ground} offset update not committed (status={Status})", target.SourceName, status);
            return RevitAddin.Core.UpdateOutcome.Inapplicable;
        }
        return RevitAddin.Core.UpdateOutcome.Succeeded;
    }

    /// <summary>
    /// Re-stamp the site role parameter when it differs. A missing or read-only
    /// parameter, or an equal value, is a no-op.
    /// </summary>
    private static RevitAddin.Core.UpdateOutcome UpdateSiteRoleInPlace(
        Document doc, Toposolid ground, CreateToposolidCommand target)
    {
        var param = ground.LookupParameter(SiteRoleParameter);
        if (param is null || param.IsReadOnly)
            return UpdateOutcome.NoOp;

        // An unset value reads as empty, so an empty desired role on an unset parameter is a
        // no-op. The compare is ordinal and case-sensitive.
        if (string.Equals(param.AsString() ?? string.Empty, target.SiteRole, StringComparison.Ordinal))
            return UpdateOutcome.NoOp;

        using var tx = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Update, "Toposolid", target.SourceName));
        tx.Start();
        param.Set(target.SiteRole);
        return tx.Commit() == TransactionStatus.Committed ? UpdateOutcome.Succeeded : UpdateOutcome.Inapplicable;
    }

    // Boundary vertex readers: ReadProfileVertices keeps the sketch's profile loops apart;
    // LoopVertices reads a desired loop the same way.

    internal static IReadOnlyList<IReadOnlyList<PointXYZ>> ReadProfileVertices(Sketch sketch)
    {
        var loops = new List<IReadOnlyList<PointXYZ>>();
        foreach (CurveArray loop in sketch.Profile)
        {
            // One point per edge: each curve's start. A closed four-edge rectangle gives four
            // points, because every end point is the next edge's start.
            var ring = loop.Cast<Curve>()
                .Select(curve => curve.GetEndPoint(0))
                .Select(point => new PointXYZ(point.X, point.Y, point.Z))
                .ToList();
            // Empty loops are dropped, so the loop count covers only loops with edges.
            if (ring.Count > 0)
                loops.Add(ring);
        }
        return loops;
    }

    /// <summary>
    /// Read the same way as ReadProfileVertices, one start point per curve, so desired and live
    /// rings are comparable.
    /// </summary>
    private static IReadOnlyList<PointXYZ> LoopVertices(CurveLoop loop) =>
        loop.Select(curve => curve.GetEndPoint(0))
            .Select(point => new PointXYZ(point.X, point.Y, point.Z))
            .ToList();

    // Model-curve ids of a sketch's boundary, deleted before the in-place redraw.

    private static List<ElementId> CollectBoundaryElementIds(Sketch sketch)
    {
        var doc = sketch.Document;
        // A set, so a model curve reached from more than one profile entry is deleted only once.
        var ids = new HashSet<ElementId>();
        foreach (CurveArray loop in sketch.Profile)
        {
            foreach (Curve curve in loop)
            {
                // Only curves whose reference resolves to a ModelCurve are collected; any other
                // curve is left in the sketch.
                if (curve.Reference is { } curveRef && doc.GetElement(curveRef) is ModelCurve modelCurve)
                    ids.Add(modelCurve.Id);
            }
        }
        return ids.ToList();
    }

    /// <summary>
    /// Site-role stamp at creation; a stamp failure is logged and does not abort the terrain.
    /// </summary>
    private void StampSiteRole(Toposolid ground, CreateToposolidCommand command)
    {
        // An empty role writes nothing at creation.
        if (command.SiteRole.Length == 0)
            return;

        try
        {
            var param = ground.LookupParameter(SiteRoleParameter);
            if (param is not null && !param.IsReadOnly)
                param.Set(command.SiteRole);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "forward apply: could not stamp site role on {Ground}", command.SourceName);
        }
    }
}
