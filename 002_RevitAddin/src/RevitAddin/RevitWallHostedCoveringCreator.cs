using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Places wall coverings either as wall-hosted Generic Model instances or as partial cladding walls
/// measured on a host face. Everything it cannot apply is reported to the divergence sink.
/// </summary>
public sealed class RevitWallHostedCoveringCreator
{
    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _divergences;
    private readonly RevitWallCreator _patchWallCreator;
    private Document? _activeDocument;

    // The authored host's identity, written on the finish so a later pass can observe the host
    // without a placement command (never FennoRa_ElementId, which is the IFC export parameter).
    internal const string HostKeyParameter = "FennoRa_Covering_HostId";
    private const string Noun = "Covering";
    /// <summary>
    /// The divergence field for incidental joins. It is cleared only by a successful partial-wall
    /// create.
    /// </summary>
    private const string IncidentalJoinField = "wall_patch.incidental_join";
    // Whether a patch was joined to its host wall (0 or 1), written on the wall itself. Revit's
    // IsElementJoinedToElement alone cannot tell a join FennoRa made from one its user made, and
    // Unjoin writes nothing back, so a finish written while still joined has no other memory that
    // it was ever joined. This parameter is that memory.
    internal const string JoinedToHostParameter = "FennoRa_CoveringPatch_JoinedToHost";

    /// <summary>
    /// Returns the new element's id. It returns null when the covering was deferred, preserved,
    /// reported or rolled back.
    /// </summary>
    public long? CreateWallHostedCovering(CreateWallHostedCoveringCommand command,
                                          Func<string, long?>?            hostResolver,
                                          Func<long, bool>?               ownsLiveElement = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (!string.IsNullOrEmpty(command.SourceGeometryConflict))
        {
            PreservePatch(
                command,
                string.IsNullOrEmpty(command.SourceGeometryConflict)
                    ? "the measured column face has no verified native cladding carrier; the canonical source is retained and no native body was created"
                    : command.SourceGeometryConflict);
            return null;
        }
        if (!SourceWallAssemblySpec.HasCompatibleNativeClass(command))
        {
            PreservePatch(command,
                "the finish cannot validly retain its source IFC class; reconcile the preserved source");
            return null;
        }
        // The origin command carries the placement reference (world + HostId + Level). It is
        // wall-mounted, so the host is a wall: place on its island face and level.
        var doc = _activeDocument;
        if (doc is null) { _log.Warning("forward apply: no active document; deferring covering {Name}", command.SourceName); return null; }
        // A missing resolver, an unresolved id or a deleted element all defer the covering without
        // reporting it.
        if (hostResolver?.Invoke(command.HostId) is not { } hostId ||
            doc.GetElement(new ElementId(hostId)) is not { } host)
        {
            _log.Warning("forward apply: finish {Name} waits for its actual host {Host}",
                         command.SourceName, command.HostId);
            return null;
        }

        // A measured patch takes the partial-wall path before the host is required to be a wall.
        // Any resolved host element is accepted there.
        if (command.Patch is not null)
            return CreatePartialWallCladding(doc, host, command, ownsLiveElement);

        if (host is not Wall hostWall)
        {
            PreservePatch(command, "a column finish needs an explicit measured column face");
            return null;
        }

        var symbol = ResolveWallHostedSymbol(doc);
        if (symbol is null)
        {
            _log.Warning("forward apply: no generic-model family symbol in document; skipping covering {Name}", command.SourceName);
            // Expected to be absent: no wall-based Generic Model family is part of the template. The
            // payload was received and the wall exists; only the FamilyInstance materialization is
            // unavailable. Loud, because silence hides the missing payload.
            _divergences?.Report(new InapplicableIntent(
                command.SourceName, "host_id", command.HostId, string.Empty,
                "no wall-based Generic Model covering family is loaded, so the wall cladding cannot be "
                + "placed as a wall-hosted FamilyInstance; load one to materialize it. IFC and the "
                + "playground retain the authored covering + host link.",
                "low"));
            return null;
        }

        // Prefer the level nearest the authored elevation, fall back to the host's own.
        var level = command.LevelElevationMeters is { } levelElevation
            ? RevitCreatorSupport.ResolveNearestLevel(doc, levelElevation, command.LevelName)
            : hostWall.LevelId != ElementId.InvalidElementId ? (Level)doc.GetElement(hostWall.LevelId) : null;
        // Drift is only logged. The instance is still placed on the nearest level.
        if (command.LevelElevationMeters is { } requested && level is not null
            && WallHostedPlacement.HasStoryDrift(RevitLevelElevation.ProjectFeet(level), requested))
            _log.Warning("forward apply: covering {Name} requested level elevation {Requested:F3}m but the nearest Revit level '{Level}' sits at {Resolved:F3}m — placing there anyway; check level provisioning (failure or name collision)",
                command.SourceName, requested, level.Name, RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)));

        // The world point, converted to project feet once, then made house-level-relative by the
        // same subtraction every other creator applies — and clamped onto the host's face, because
        // the island's frame is bent through the house transform and nothing about that frame is
        // perpendicular to the wall once the building is off-axis.
        var point = PointOn(hostWall, command, levelElevationFeet: level is null ? 0 : RevitLevelElevation.ProjectFeet(level));

        _log.Verbose(
            "forward apply: placing covering {Name} symbol=\"{Sym}\" host={Host}(id={HostId}) at ({X:F2},{Y:F2},{Z:F2})ft level={Level}(elev={LevelElev:F2}ft)",
            command.SourceName, symbol.Name, command.HostId, host.Id.Value,
            point.X, point.Y, point.Z, level?.Name ?? "(null)",
            level is null ? -1.0 : RevitLevelElevation.ProjectFeet(level));

        try
        {
            FamilyInstance? instance;
            using (var trans = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName)))
            {
                trans.Start();

                // Other FennoRa apply paths suppress failures the same way: without this, Revit's
                // stock "the placement point is not on a face/edge" dialog blocks the apply until a
                // human dismisses it. The exception catch below still records a genuinely failed
                // placement; only the blocking dialog is suppressed.
                var failureOptions = trans.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
                failureOptions.SetClearAfterRollback(true);
                trans.SetFailureHandlingOptions(failureOptions);

                // A symbol must be active before NewFamilyInstance will place it.
                if (!symbol.IsActive) RevitNativePreservation.Activate(symbol);
                instance = level is not null
                    ? doc.Create.NewFamilyInstance(point, symbol, hostWall, level, StructuralType.NonStructural)
                    : doc.Create.NewFamilyInstance(point, symbol, hostWall, StructuralType.NonStructural);

                // The host identity rides on the cladding, which has no force of its own.
                SharedParameterStamping.SetString(instance, HostKeyParameter, command.HostId);
                RevitSourceWallAssembly.Stamp(instance, command.AssemblySource, "CoveringInstance", "IfcCovering");

                // IFC predefined type ← the authored covering type (a string).
                if (!string.IsNullOrEmpty(command.CoveringType))
                    SetBuiltInString(instance, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE, command.CoveringType);

                // Returning inside the using leaves the transaction uncommitted on disposal, so no
                // partial instance is kept.
                var committed = trans.Commit();
                if (committed != TransactionStatus.Committed) { _log.Warning("forward apply: covering {Name} not committed (status={Status})", command.SourceName, committed); return null; }
            }

            // The recorded ids are the identity lookup the outcome-aware applier uses, so a
            // saved-away and reopened covering resolves to the instance it recorded rather than
            // being placed a second time.
            return instance.Id.Value;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "forward apply: NewFamilyInstance failed for covering {Name}", command.SourceName);
            return null;
        }
    }

    // A patch measured on a wall finishes exactly that face: its own host-local frame (a ring over
    // the face's doors and windows is not the construction line's rectangle) and project elevations
    // (below-grade cladding measures below the level's own zero).
    private long? CreatePartialWallCladding(
        Document doc,
        Element hostWall,
        CreateWallHostedCoveringCommand command,
        Func<long, bool>? ownsLiveElement)
    {
        if (command.Patch is not { } patch) return null;
        // A patch whose wall command cannot be built exactly is reported and never approximated.
        var (wallCommand, geometryError) = BuildPartialWallCommand(doc, hostWall, command);
        if (wallCommand is null)
        {
            _divergences?.Report(new InapplicableIntent(
                command.SourceName,
                "wall_patch",
                command.Patch?.ToString() ?? string.Empty,
                string.Empty,
                $"the partial cladding cannot be placed exactly on this host wall: {geometryError}"));
            return null;
        }

        // Every mutation the patch wall causes must only commit together with the patch wall
        // itself — and a patch that is not committed cannot read its own geometry back, so
        // everything is verified from in-session state before the group is assimilated.
        using var group = RevitDocumentWriteGuard.NewTransactionGroup(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName));
        group.Start();
        try
        {
            // The creator's own commit is inside the group, so rolling the group back removes the
            // new wall.
            if (_patchWallCreator.CreateWall(wallCommand) is not { } patchWallId ||
                doc.GetElement(new ElementId(patchWallId)) is not Wall patchWall)
            {
                group.RollBack();
                return null;
            }

            // A newly placed wall may join walls other than its host by itself; those joins are
            // removed before anything is stamped.
            if (!UnjoinNewPatchFromIncidentalWalls(doc, patchWall, hostWall, command, ownsLiveElement))
            {
                group.RollBack();
                return null;
            }
            if (patch.Openings.Count > 0)
            {
                // Throwing here lands in the catch below, which rolls back the whole group, patch
                // wall included.
                if (_patchWallCreator.RewriteOwnedElevationLoops(doc, patchWall, wallCommand) is { } patchWriteError)
                    throw new InvalidOperationException(patchWriteError);
            }
            // Stamps are committed only after the incidental joins are gone, so no stamped patch
            // is left joined to foreign walls.
            using (var stampTransaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName)))
            {
                stampTransaction.Start();
                StampPatch(patchWall, hostWall, command);
                if (stampTransaction.Commit() != TransactionStatus.Committed)
                {
                    group.RollBack();
                    return null;
                }
            }
            var refusedCheck = string.Empty;
            Element? measuredHost = null;
            WallCladdingPatchSpec? measuredPatch = null;
            CladdingBodyRefusal? refusal = null;
            // The checks run in order and stop at the first refusal, because || short-circuits.
            // refusedCheck then names that stage. The measurement runs only once every marker has
            // read back, and measuredPatch is dereferenced only after its null check has passed.
            if (Refuses(patchWall.LookupParameter(HostKeyParameter)?.AsString() != command.HostId,
                    "marker.host_id", patchWall.LookupParameter(HostKeyParameter)?.AsString(), command.HostId) ||
                Refuses((patchWall.LookupParameter("FennoRa_CoveringPatch_Face")?.AsString() ?? string.Empty) != patch.Face,
                    "marker.face", patchWall.LookupParameter("FennoRa_CoveringPatch_Face")?.AsString(), patch.Face) ||
                Refuses(patchWall.LookupParameter("FennoRa_CoveringPatch_HostUniqueId")?.AsString() != hostWall.UniqueId,
                    "marker.host_unique_id", patchWall.LookupParameter("FennoRa_CoveringPatch_HostUniqueId")?.AsString(), hostWall.UniqueId) ||
                Refuses(patchWall.LookupParameter("FennoRa_CoveringPatch_EndDistance") is null, "marker.end_distance") ||
                Refuses(patchWall.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)?.AsString() != (command.AssemblySource?.IfcExportClass ?? "IfcCovering"), "ifc_export_class", patchWall.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)?.AsString(), command.AssemblySource?.IfcExportClass ?? "IfcCovering") ||
                Refuses(Math.Abs(RevitCreatorSupport.Meters(patchWall.Width) - command.ThicknessMeters) > 0.0005, "width_meters", RevitCreatorSupport.Meters(patchWall.Width), command.ThicknessMeters) ||
                Refuses(!MatchesAuthoredLayers(doc, patchWall, command.Layers), "layers", patchWall.WallType.Name, command.Layers) ||
                Refuses(!RevitWallCladdingPatchGeometry.TryMeasure(patchWall, out measuredHost, out measuredPatch, out refusal, null, null, null, null, command.HostFrame), "measurement") ||
                Refuses(measuredHost?.Id != hostWall.Id, "measured_host", measuredHost?.Id.Value, hostWall.Id.Value) ||
                Refuses(measuredPatch is null, "measured_patch") ||
                Refuses(!MatchesAuthoredPatch(patch, measuredPatch!), "patch_geometry", measuredPatch, patch))
            {
                // The type name is read before the rollback, which also undoes the creation of the
                // patch wall.
                var actual = patchWall.WallType.Name;
                group.RollBack();
                _divergences?.Report(new InapplicableIntent(
                    command.SourceName,
                    "family_type",
                    command.TypeName.Value,
                    actual,
                    CladdingSurfacePlan.CreateCheckRefused(refusedCheck, refusal)));
                return null;
            }

            // Committed separately, because joining is what cuts doors and windows out of the finish
            // — and that is a second mutation on the host's side of the pair. A join or cut that
            // cannot be made is reported and the finish is kept as it is.
            JoinToHost(doc, hostWall, patchWall, command,
                stillMeasuresAsAuthored: () => MeasuresAsAuthored(patchWall, hostWall, patch, explicitPatch: null, writtenFrame: command.HostFrame));
            // The join is made before the cut, because CutHostWallOpenings returns early unless
            // the finish is joined.
            CutHostWallOpenings(doc, hostWall, patchWall, command,
                stillMeasuresAsAuthored: () => MeasuresAsAuthored(patchWall, hostWall, patch, explicitPatch: null, writtenFrame: command.HostFrame));

            if (group.Assimilate() != TransactionStatus.Committed)
                return null;
            // The incidental-join divergence is cleared only once the whole group has committed.
            _divergences?.ReportClean(command.SourceName, IncidentalJoinField);
            return patchWallId;

            bool Refuses(bool failed, string stage, object? actual = null, object? expected = null)
            {
                if (failed)
                {
                    refusedCheck = stage;
                    _log.Warning(
                        "forward apply: cladding validation refused {Name} patch={PatchId} host={HostId} stage={Stage} actual={@Actual} expected={@Expected}",
                        command.SourceName, patchWall.Id.Value, hostWall.Id.Value, stage, actual, expected);
                }
                return failed;
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "forward apply: partial wall cladding failed for {Name}", command.SourceName);
            // The group may already have been rolled back on a refusal path, so it is rolled back
            // only while it is still open.
            if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
            return null;
        }
    }

    // Cuts the host's wall openings through a finish joined to it. A cut that cannot be made is
    // reported, and the finish is kept uncut.
    private void CutHostWallOpenings(Document doc, Element host, Wall patchWall,
        CreateWallHostedCoveringCommand command, Func<bool> stillMeasuresAsAuthored)
    {
        if (host is not Wall hostWallToCut ||
            !JoinGeometryUtils.AreElementsJoined(doc, hostWallToCut, patchWall))
            return;

        string? failure;
        using var cutTrans = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName + " opening cut"));
        try
        {
            var cutters = RevitCladdingBodyMatch.UncutHostWallOpenings(patchWall, hostWallToCut);
            // Returning before Start leaves the transaction unstarted, so nothing is written and
            // nothing is reported when there is nothing to cut.
            if (cutters.Count == 0) return;

            cutTrans.Start();
            var failureOptions = cutTrans.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
            failureOptions.SetClearAfterRollback(true);
            cutTrans.SetFailureHandlingOptions(failureOptions);

            // Each new opening is marked as it is made, so ownership never depends on matching
            // geometry later.
            foreach (var (from, to) in cutters)
            {
                // Each hole gets a mark of its own, so a later pass knows exactly which openings
                // FennoRa made.
                FennoRaFinishCutMark.Mark(
                    doc.Create.NewOpening(patchWall, from, to));
            }
            doc.Regenerate();

            // Regenerate above makes the new openings visible to this measurement. A cut that
            // changes the finish outside the host's holes is never committed.
            failure = stillMeasuresAsAuthored()
                ? null
                : "the cut removes finish material outside the holes its host's openings make in the host";
            if (failure is null && cutTrans.Commit() != TransactionStatus.Committed)
                failure = "Revit rolled back the cut";
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException
                                    or Autodesk.Revit.Exceptions.InvalidOperationException
                                    or InvalidOperationException)
        {
            failure = ex.Message;
        }

        if (failure is null) return;
        // Reached only on failure. The open transaction is rolled back, so either all the cuts
        // land or none do.
        if (cutTrans.GetStatus() == TransactionStatus.Started) cutTrans.RollBack();
        _divergences?.Report(new InapplicableIntent(
            command.SourceName,
            "wall_patch.opening_cut",
            "cut",
            "",
            "the finish is kept uncut across its host's wall opening: " + failure,
            "high"));
    }

    // Removes a cut FennoRa made when the host no longer has the opening that needed it. A cut a
    // human edited or pinned is reported and kept; a removal that cannot be made is reported, so an
    // unremembered cut is never silent.
    private void ReconcileOwnedFinishCuts(Document doc, Wall patchWall, CreateWallHostedCoveringCommand command)
    {
        if (RecordedHost(doc, patchWall) is not { } host)
            return;

        using var trans = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName + " stale opening cut"));
        string failure;
        try
        {
            var (stale, edited) = OwnedFinishCuts(patchWall, host);
            foreach (var claimed in edited)
                _divergences?.Report(new InapplicableIntent(
                    command.SourceName,
                    "wall_patch.opening_cut",
                    "derived from the host",
                    "edited",
                    $"a human edited or pinned the finish cut {claimed.Id.Value} FennoRa made; it is kept as edited",
                    "low"));
            // Edited cuts are reported even when nothing is stale.
            if (stale.Count == 0) return;

            trans.Start();
            // All stale cuts are deleted in one call and one transaction, so a partial removal
            // never commits.
            doc.Delete(stale.Select(opening => opening.Id).ToList());
            if (trans.Commit() == TransactionStatus.Committed) return;
            failure = "Revit rolled back the deletion";
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException
                                    or Autodesk.Revit.Exceptions.InvalidOperationException
                                    or InvalidOperationException)
        {
            failure = ex.Message;
        }

        // Reached only when the deletion failed, either rolled back by Revit or thrown.
        if (trans.GetStatus() == TransactionStatus.Started) trans.RollBack();
        _divergences?.Report(new InapplicableIntent(
            command.SourceName,
            "wall_patch.opening_cut",
            "re-cut",
            "",
            "the finish keeps a cut its host's wall opening no longer makes: " + failure,
            "high"));
    }

    public RevitWallHostedCoveringCreator(ILogger log, IInapplicableIntentSink? divergences = null)
    {
        // A null logger throws. A null sink only silences reporting.
        _log     = log ?? throw new ArgumentNullException(nameof(log));
        _divergences = divergences;
        // A partial cladding wall is an ordinary wall, built through the wall creator.
        _patchWallCreator = new RevitWallCreator(log);
    }

    /// <summary>
    /// The wall creator is given the same document, so patch walls land where the coverings are
    /// written.
    /// </summary>
    public void SetActiveDocument(Document document)
    {
        _activeDocument = document;
        _patchWallCreator.SetActiveDocument(document);
    }

    public LiveReadResult ReadLive(
        Document                        doc,
        Element                         element,
        CreateWallHostedCoveringCommand target,
        UpdateContext                   context,
        Func<string, long?>             hostResolver)
    {
        // A target that would be preserved instead of written is not live-read at all.
        if (!string.IsNullOrEmpty(target.SourceGeometryConflict) ||
            !SourceWallAssemblySpec.HasCompatibleNativeClass(target))
            return LiveReadResult.NotCovered;
        if (element is not FamilyInstance instance)
        {
            // A patch is one of this apply's own walls; any other element held under this
            // ElementId is someone else's, and stays Unread.
            if (element is not Wall patchWall) return LiveReadResult.Unread(UpdateOutcome.ClassChanged);
            // A wall under this id is read for its form only when the target has no patch. A
            // patched target returns NotCovered, which leaves the patch to
            // UpdateWallHostedCovering.
            return target.Patch is null
                ? LiveReadResult.Read(new CoveringFormLive(patchWall.Pinned, IsPatch: true))
                : LiveReadResult.NotCovered;
        }
        // A patch is authored as a wall, so a family instance under it is read for its form only.
        if (target.Patch is not null)
            return LiveReadResult.Read(new CoveringFormLive(instance.Pinned, IsPatch: false));
        if (HostWallOf(doc, target, hostResolver) is not { } host)
        {
            // The host's claim is missing because it has not been matched yet (the dispatch is
            // host-first, so this is rare) or because it vanished - the apply decides which.
            _log.Warning("forward apply: host '{Host}' for covering {Name} not bound; deferring its update",
                         target.HostId, target.SourceName);
            return LiveReadResult.Unread(UpdateOutcome.Deferred);
        }

        var authored = context.LastWritten as CreateWallHostedCoveringCommand;
        // With no live wall host, PointOn skips the projection, and both compared points stay
        // unclamped world points.
        var liveHost = instance.Host as Wall;
        var levelElevationFeet = LevelElevationFeetOf(doc, instance);
        var live = new CoveringLive(
            Pinned: instance.Pinned,
            Placement: new HostedPlacement(
                instance.Host?.Id.Value,
                instance.Location is LocationPoint locationPoint ? ToPoint(locationPoint.Point) : null),
            // The command computes this same point the same way, so matches compare the floats.
            DesignPlacement: new HostedPlacement(
                host.Id.Value,
                ToPoint(PointOn(liveHost, target, levelElevationFeet))),
            LastWrittenPlacement: authored is null ? null : new HostedPlacement(
                HostWallOf(doc, authored, hostResolver)?.Id.Value,
                ToPoint(PointOn(liveHost, authored, levelElevationFeet))),
            LevelId: RevitCreatorSupport.LevelIdOrNull(instance.LevelId),
            Levels: RevitCreatorSupport.LevelCandidatesOf(doc),
            FireRatingHours: FireRatingOf(instance),
            CoveringType: instance.get_Parameter(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE)?.AsString() ?? string.Empty,
            HostKeyStamp: instance.LookupParameter(HostKeyParameter)?.AsString());
        return LiveReadResult.Read(live);
    }

    public bool WriteInPlace(Document doc, FamilyInstance instance,
                             CreateWallHostedCoveringCommand target, IReadOnlyList<ElementField> fields)
    {
        // A hosted element cannot be relocated to a different host in place, so the host field is
        // decided by the apply gate (a changed host is replaced) and never reaches here.
        bool ok = (!fields.Contains(ElementField.Position)
            || RevitInPlaceWrite.MoveOnto(
                doc,
                instance,
                PointOn(instance.Host as Wall, target, LevelElevationFeetOf(doc, instance)),
                inPlan: false,
                suppress: RevitInPlaceWrite.Suppress,
                Noun,
                target.SourceName))
            && WriteFacts(doc, instance, target, fields);
        _log.Debug("forward apply: covering ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            instance.Id.Value, target.SourceName,
            string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)), ok ? "written" : "refused");
        return ok;
    }

    private bool WriteFacts(Document doc, Element covering, CreateWallHostedCoveringCommand target,
                            IReadOnlyList<ElementField> fields)
    {
        // When none of these fields is requested, no transaction is opened and the write counts as
        // done.
        if (!fields.Contains(ElementField.FireRating) &&
            !fields.Contains(ElementField.TypeName) &&
            !fields.Contains(ElementField.Host))
            return true;
        using var trans = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Updated, Noun, target.SourceName));
        trans.Start();
        RevitInPlaceWrite.Suppress(trans);
        bool rated = !fields.Contains(ElementField.FireRating) || WriteRating(covering, target);
        if (fields.Contains(ElementField.TypeName))
            SetBuiltInString(covering, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE, target.CoveringType);
        bool hosted = !fields.Contains(ElementField.Host) ||
            SharedParameterStamping.SetString(covering, HostKeyParameter, target.HostId);
        // & binds tighter than &&, so Commit runs only when both the rating and the host stamp
        // succeeded. Otherwise the started transaction is disposed without committing, and nothing
        // it wrote is kept.
        return rated & hosted && trans.Commit() == TransactionStatus.Committed;
    }

    private bool WriteRating(Element covering, CreateWallHostedCoveringCommand target) =>
        RevitFireRating.Apply(covering, target, _divergences);

    // IfcCovering names no host, so the host wall is resolved from the recorded FennoRa host
    // reference.
    private static Wall? HostWallOf(Document doc, CreateWallHostedCoveringCommand command,
                                    Func<string, long?>? hostResolver) =>
        hostResolver?.Invoke(command.HostId) is { } hostId
            ? doc.GetElement(new ElementId(hostId)) as Wall
            : null;

    // NaN rather than null, so FireRating stays a value ElementUpdatePlan can compare and an
    // absent parameter reads as "no authored rating", matching a command that authored none.
    private static double FireRatingOf(Element covering) =>
        RevitFireRating.ReadOf(covering) ?? double.NaN;

    // OriginZMeters is relative to the authored level (== the host wall's level), so convert the world
    // point to project feet and make it level-relative with that same elevation before it is compared
    // to, or written relative to, the placement location (which is level-relative).
    private static double LevelElevationFeetOf(Document doc, Element element) =>
        doc.GetElement(element.LevelId) is Level level ? RevitLevelElevation.ProjectFeet(level) : 0;

    // project feet, level-relative; clamped onto the wall's own face when the host is known.
    private static XYZ PointOn(Wall? host, CreateWallHostedCoveringCommand command, double levelElevationFeet)
    {
        // The world point is made relative to the given level elevation. With no level, 0 is used,
        // so the point stays in project feet.
        var world = WallHostedPlacement.WorldPoint(
            command.OriginXMeters, command.OriginYMeters, command.OriginZMeters, levelElevationFeet);
        var point = new XYZ(world.X, world.Y, world.Z);
        return host is null ? point : ProjectOntoHostWall(host, point);
    }

    // The Revit point enters the live read only as a set of floats (BuildLocation compares them,
    // never the element), so this conversion is what keeps Core free of Revit's geometry types.
    private static PointXYZ ToPoint(XYZ point) => new(point.X, point.Y, point.Z);

    public UpdateResult UpdateWallHostedCovering(long elementId, CreateWallHostedCoveringCommand command,
                                                  UpdateContext context)
    {
        if (!string.IsNullOrEmpty(command.SourceGeometryConflict))
            return PreservePatch(command, command.SourceGeometryConflict!);
        if (!SourceWallAssemblySpec.HasCompatibleNativeClass(command))
            return PreservePatch(command,
                "the edited finish cannot validly retain its source IFC class; retain its native source");

        // Only a measured patch is updated in place; any other finish is a FamilyInstance and is
        // replaced.
        if (command.Patch is null) return UpdateOutcome.ReplacementRequired;

        var doc = _activeDocument;
        if (doc is null) return UpdateOutcome.Deferred;
        var existing = doc.GetElement(new ElementId(elementId));
        if (existing is null) return UpdateOutcome.Missing;
        if (existing is not Wall existingWall) return UpdateOutcome.ClassChanged;

        var written = context.LastWritten as CreateWallHostedCoveringCommand;
        if (written is null && !existingWall.Pinned &&
            WallPatchReplacement.MayRebuild(written, command, liveMatchesLastWritten: false, context.RevitShowsLastWrite))
            return UpdateOutcome.ReplacementRequired;
        if (written is not null &&
            !RevitSourceWallAssembly.Matches(
                existingWall,
                written.AssemblySource,
                "CoveringInstance") &&
            !RevitSourceWallAssembly.MayUpgradeLegacyCovering(existingWall, written.AssemblySource))
            return PreservePatch(command,
                "the native source metadata or IFC class changed; the human edit must be incorporated into the design before FennoRa applies this change");
        // A pinned or otherwise held finish is reported and left unchanged.
        if (CladdingSurfacePlan.KeepsAsItIs(existingWall.Pinned, written, command, out var kept))
            return PreservePatch(command, CladdingSurfacePlan.KeptAsItIs(kept!));

        // One group for the whole update (host-side cut bookkeeping, every replacement step, and
        // the final apply stamps): a later failure rolls back every earlier commit.
        using var group = RevitDocumentWriteGuard.NewTransactionGroup(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName + " finish cuts"));
        group.Start();
        // Stale cuts are the host's own mark and are gone on its own, so removing them first is
        // safe whichever way the replacement below turns out.
        ReconcileOwnedFinishCuts(doc, existingWall, command);
        var outcome = UpdateMeasuredPatch(doc, elementId, existingWall, written, command, context);
        // A preserved or failed outcome rolls back even the earlier committed transactions in this
        // group.
        if (outcome.Outcome is UpdateOutcome.Updated or UpdateOutcome.AlreadyCurrent)
            group.Assimilate();
        else if (group.GetStatus() == TransactionStatus.Started)
            group.RollBack();
        return outcome;
    }

    private UpdateResult UpdateMeasuredPatch(
        Document doc,
        long elementId,
        Wall existing,
        CreateWallHostedCoveringCommand? written,
        CreateWallHostedCoveringCommand command,
        UpdateContext context)
    {
        // The caller only reaches here with a patch; the guard is the type proof the measurement
        // below needs.
        if (command.Patch is not { } authored) return UpdateOutcome.ReplacementRequired;

        // The live wall is measured against its last written patch and host frame.
        if (!RevitWallCladdingPatchGeometry.TryMeasure(
                existing,
                out var host,
                out var measuredPatch,
                out var exactGeometryError,
                null,
                null,
                written.Patch,
                written.HostFrame,
                null) || host is null || measuredPatch is null)
        {
            return PreservePatch(command, CladdingSurfacePlan.KeptAsItIs(
                CladdingSurfacePlan.WhyUnreadable(exactGeometryError)));
        }
        // Measuring the host's own frame by the same patch: a host whose geometry FennoRa cannot
        // read keeps its patch exact rather than being written unmeasured.
        if (RevitWallCladdingPatchGeometry.ReadFrame(host, command.Patch, command.HostFrame) is null)
            return PreservePatch(command, CladdingSurfacePlan.KeptAsItIs(
                "it is unreadable: its host's frame cannot be read"));
        if (RevitWallCladdingPatchGeometry.ReadFrame(existing) is not { } ownFrame)
            return PreservePatch(command, CladdingSurfacePlan.KeptAsItIs(
                "it is unreadable: its own wall frame cannot be read"));
        // A replacement is rebuilt, layers included - unless a human changed the material since.
        if (!MatchesAuthoredLayers(doc, existing, written.Layers))
            return PreservePatch(command,
                "the live finish material differs from its last written construction; the human edit must be incorporated into the design first");

        // The preserved frame keeps a replacement's patch where the saved one stood: the fresh
        // command re-measured the host's frame after the host edit that caused this.
        var replacementFrame = command with
        {
            Patch = measuredPatch,
            HostFrame = written.HostFrame,
            Layers = written.Layers,
            ThicknessMeters = ownFrame.ThicknessMeters
        };
        // An unchanged finish only gets fresh stamps, so it reports AlreadyCurrent without being
        // rebuilt.
        if (WallPatchReplacement.IsAlreadyCurrent(written, command, replacementFrame))
            return StampCurrentPatch(doc, existing, host, command);
        if (!WallPatchReplacement.MayRebuild(written, command, CladdingSurfacePlan.MatchesWritten(written, replacementFrame), false))
            return PreservePatch(command,
                "the live finish differs from its last written world body; the human edit must be incorporated into the design before FennoRa applies host changes");
        var (wallCommand, geometryError) = BuildPartialWallCommand(doc, host, command);
        var (frameTruth, frameWhy) = written.HostFrame is null
            ? (null, "FennoRa holds no recorded host frame for its last write")
            : CladdingSurfacePlan.Plan(
                written, written.HostFrame, written.LevelElevationMeters ?? written.HostFrame.BaseElevationMeters, written.LevelName.Name);
        if (wallCommand is null || frameTruth is null)
        {
            var why = geometryError ?? "its last written finish wall cannot be rebuilt: " + frameWhy;
            return PreservePatch(command,
                "the source finish cannot be represented exactly by the native wall placement contract: " + why);
        }

        using var group = RevitDocumentWriteGuard.NewTransactionGroup(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName));
        group.Start();
        try
        {
            // UpdateWall is the one replacement path for a cladding wall: it moves an element it
            // proves is this apply's own, deletes a stale one, and never moves anything by an
            // identity guess. The wall-shaped command here is only what that machinery dispatches on.
            var wallUpdate = _patchWallCreator.UpdateWall(elementId, wallCommand, new UpdateContext(context.Intent, frameTruth));
            // The join and the cut are attempted only after UpdateWall has succeeded. Their own
            // failures are reported inside them and do not by themselves stop the update.
            if (wallUpdate.Outcome is UpdateOutcome.Updated or UpdateOutcome.AlreadyCurrent)
            {
                JoinToHost(doc, host, existing, command,
                    stillMeasuresAsAuthored: () => MeasuresAsAuthored(existing, host, authored, authored, command.HostFrame));
                CutHostWallOpenings(doc, host, existing, command,
                    stillMeasuresAsAuthored: () => MeasuresAsAuthored(existing, host, authored, authored, command.HostFrame));
            }

            // The result is re-measured after the join and cut, against the new command's layers.
            // Anything short of an exact match undoes the whole group.
            var committed = (wallUpdate.Outcome is UpdateOutcome.Updated or UpdateOutcome.AlreadyCurrent) &&
                MeasuresAsAuthored(existing, host, authored, authored, command.HostFrame) &&
                MatchesAuthoredLayers(doc, existing, command.Layers);
            if (!committed)
            {
                group.RollBack();
                return PreservePatch(command,
                    "the native update could not retain the exact measured finish geometry and construction");
            }

            using var stampTransaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName));
            stampTransaction.Start();
            StampPatch(existing, host, command);
            // A failed stamp rolls back the rebuilt wall too, so an unstamped replacement never
            // remains.
            if (stampTransaction.Commit() != TransactionStatus.Committed)
            {
                group.RollBack();
                return UpdateOutcome.RetainedOnFailure;
            }

            return group.Assimilate() == TransactionStatus.Committed
                ? new UpdateResult(UpdateOutcome.Updated, CladdingSurfacePlan.CoveringHeldBack(wallUpdate.Held))
                : UpdateOutcome.RetainedOnFailure;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "forward apply: preserving native finish after failed in-place update {Name}", command.SourceName);
            if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
            return UpdateOutcome.RetainedOnFailure;
        }
    }

    // A finish that is already as authored is given its own stamps and nothing is rebuilt.
    private UpdateResult StampCurrentPatch(Document doc, Wall existing, Element host, CreateWallHostedCoveringCommand command)
    {
        using var trans = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Updated, Noun, command.SourceName));
        trans.Start();
        StampPatch(existing, host, command);
        if (trans.Commit() != TransactionStatus.Committed) return UpdateOutcome.RetainedOnFailure;
        _divergences?.ReportClean(command.SourceName, "wall_patch");
        return UpdateOutcome.AlreadyCurrent;
    }

    /// <summary>
    /// This always reports and always returns RetainedOnFailure. The caller's return then counts
    /// the finish as kept, not updated.
    /// </summary>
    private UpdateOutcome PreservePatch(CreateWallHostedCoveringCommand command, string reason)
    {
        _log.Warning("forward apply: finish patch {Name} kept as it is: {Reason}",
            command.SourceName, reason);
        _divergences?.Report(new InapplicableIntent(
            command.SourceName,
            "wall_patch",
            command.Patch?.ToString() ?? string.Empty,
            string.Empty,
            reason));
        return UpdateOutcome.RetainedOnFailure;
    }

    // Joining is what cuts a finish against its host's doors and windows, so a refused join is
    // reported. The join is recorded on the finish, so a human Unjoin is reported instead of being
    // redone.
    private void JoinToHost(Document doc, Element host, Wall patchWall, CreateWallHostedCoveringCommand command,
                            Func<bool> stillMeasuresAsAuthored)
    {
        if (host is not Wall)
            return; // no host geometry to join against for a column finish

        var joined = JoinGeometryUtils.AreElementsJoined(doc, host, patchWall);
        var ours = patchWall.LookupParameter(JoinedToHostParameter)?.AsInteger() == 1;
        // The finish is left alone when it is joined and the flag is set.
        if (joined && ours)
            return; // already as authored

        // This branch always returns without writing, so the flag stays at 1 and the same
        // divergence is reported again on every later pass.
        if (!joined && ours)
        {
            // FennoRa made this join and Revit has since dropped it: someone unjoined the finish by
            // hand. Unjoin moves no geometry, so the durable record is the divergence itself, and
            // the flag is left alone.
            _divergences?.Report(new InapplicableIntent(
                command.SourceName,
                "wall_patch.join",
                "joined",
                "unjoined",
                "unjoined in Revit; host openings no longer cut this finish",
                "low"));
            return;
        }

        using var trans = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName + " join"));
        trans.Start();
        var failureOptions = trans.GetFailureHandlingOptions();
        failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
        failureOptions.SetClearAfterRollback(true);
        trans.SetFailureHandlingOptions(failureOptions);
        string? failure;
        try
        {
            // An existing join that FennoRa never recorded is adopted by writing the flag, not by
            // joining again.
            if (!joined)
                JoinGeometryUtils.JoinGeometry(doc, host, patchWall);
            // The flag is written in the same transaction as the join, so a rolled-back join
            // leaves no flag behind.
            SharedParameterStamping.SetInt(patchWall, JoinedToHostParameter, 1);
            doc.Regenerate();
            // When the finish was already joined, only the flag is new, so the geometry is not
            // re-verified. A fresh join must still measure as authored, or the transaction is
            // rolled back.
            failure = patchWall.LookupParameter(JoinedToHostParameter)?.AsInteger() != 1
                ? "the finish cannot record the join (FennoRa_CoveringPatch_JoinedToHost is not bound)"
                : joined || stillMeasuresAsAuthored()
                    ? null
                    : WhyTheJoinedFinishFailsVerification(patchWall, host);
            if (failure is null && trans.Commit() != TransactionStatus.Committed)
                failure = "Revit rolled back the join";
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException
                                    or Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // The join is the feature; its failure is a reported intent, never a silent drop.
            failure = ex.Message;
        }

        if (failure is null) return;
        // The transaction is still open when verification refused the join or an exception was
        // thrown. It is rolled back here, so neither the join nor the flag survives a failure.
        if (trans.GetStatus() == TransactionStatus.Started) trans.RollBack();
        _divergences?.Report(joined
            ? new InapplicableIntent(
                command.SourceName, "wall_patch.join", "joined and recorded", "joined",
                "the finish is joined to its host, but a later human Unjoin could not be told from " +
                "a finish written before joins: " + failure)
            : new InapplicableIntent(
                command.SourceName, "wall_patch.join", "joined", "",
                "the finish is kept unjoined from its host wall, so the host's doors and windows " +
                "do not cut it: " + failure));
    }

    // A newly placed finish wall may join walls other than its host by itself. Those joins are
    // removed only where every such wall is this apply's own and none of them is pinned.
    private bool UnjoinNewPatchFromIncidentalWalls(Document doc, Wall patch, Element host,
        CreateWallHostedCoveringCommand command, Func<long, bool>? ownsLiveElement)
    {
        // Only walls other than the host count. Joins to non-wall elements are left as they are.
        var neighbors = JoinGeometryUtils.GetJoinedElements(doc, patch)
            .Select(id => doc.GetElement(id))
            .OfType<Wall>()
            .Where(wall => wall.Id != host.Id)
            .ToArray();
        if (neighbors.Length == 0)
            return true;

        // Without an ownership callback, every neighbor counts as unowned, so any incidental join
        // refuses the new patch.
        var unowned = neighbors
            .Where(wall => ownsLiveElement?.Invoke(wall.Id.Value) != true)
            .Select(wall => wall.Id.Value)
            .ToArray();
        if (unowned.Length != 0)
        {
            _divergences?.Report(
                JoinFailurePolicy.UnownedJoinRefusal(command.SourceName, "covering", unowned, JoinBlockedOperation.Unjoin)
                    with { Field = IncidentalJoinField });
            return false;
        }

        // Pinned walls are checked only after ownership, so an unowned neighbor is always the
        // reported cause.
        if (neighbors.Any(wall => wall.Pinned))
        {
            _divergences?.Report(new InapplicableIntent(
                command.SourceName,
                IncidentalJoinField,
                "uncut finish",
                "joined to a pinned wall",
                "the new finish cannot remove an incidental join to a pinned wall"));
            return false;
        }

        using var trans = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Created, Noun, command.SourceName + " incidental joins"));
        trans.Start();
        var failureOptions = trans.GetFailureHandlingOptions();
        failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
        failureOptions.SetClearAfterRollback(true);
        trans.SetFailureHandlingOptions(failureOptions);
        foreach (var neighbor in neighbors)
            JoinGeometryUtils.UnjoinGeometry(doc, patch, neighbor);
        if (trans.Commit() != TransactionStatus.Committed)
            return false;
        // The unjoin is confirmed after commit, because a committed transaction does not prove
        // that every join is gone.
        return neighbors.All(neighbor => !JoinGeometryUtils.AreElementsJoined(doc, patch, neighbor));
    }

    // The shared parameters a covering patch is stamped with.
    internal static IReadOnlySet<string> StampParameters { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        HostKeyParameter,
        JoinedToHostParameter,
        "FennoRa_CoveringPatch_Version",
        "FennoRa_CoveringPatch_Json",
        "FennoRa_CoveringPatch_StartDistance",
        "FennoRa_CoveringPatch_EndDistance",
        "FennoRa_CoveringPatch_BottomOffset",
        "FennoRa_CoveringPatch_TopOffset",
        "FennoRa_CoveringPatch_Face",
        "FennoRa_CoveringPatch_HostUniqueId"
    };

    /// <summary>
    /// A patch with no recorded host has no stale cuts, so an empty set is returned.
    /// </summary>
    internal static IReadOnlySet<long> StaleOwnedFinishCuts(Document doc, Wall patchWall)
    {
        if (RecordedHost(doc, patchWall) is not { } host) return new HashSet<long>();
        var (stale, _) = OwnedFinishCuts(patchWall, host);
        return stale.Select(cut => cut.Id.Value).ToHashSet();
    }

    // The cuts FennoRa answers for, split into those that are stale and may be removed, and those
    // a human has since edited, which are kept.
    private static (IReadOnlyList<Opening> stale, IReadOnlyList<Opening> edited) OwnedFinishCuts(Wall patchWall, Wall host)
    {
        var (ours, edited) = RevitCladdingBodyMatch.OwnedFinishCuts(patchWall, host);
        // Owned cuts carrying internal human data move to the edited side. Only cuts with none are
        // ever offered for deletion.
        var byHumanData = ours.ToLookup(cut => RevitReplacementProtection.HasInternalHumanData(cut));
        return ([.. byHumanData[false]], [.. edited, .. byHumanData[true]]);
    }

    /// <summary>
    /// An empty or whitespace host marker reads as no recorded host, which skips stale-cut work
    /// entirely.
    /// </summary>
    private static Wall? RecordedHost(Document doc, Wall patchWall) =>
        patchWall.LookupParameter("FennoRa_CoveringPatch_HostUniqueId")?.AsString() is { } id &&
        !string.IsNullOrWhiteSpace(id)
            ? doc.GetElement(id) as Wall
            : null;

    private static string WhyTheJoinedFinishFailsVerification(Wall patchWall, Element host) =>
        !RevitCladdingBodyMatch.HostHolesAreReadable(patchWall, host)
            ? "Revit does not report the hole a door, window or wall opening makes in the host, so its cut through the finish cannot be told from a human edit"
            : "the join removes finish material outside the holes its host's doors, windows and wall openings make in the host (an interpenetrating finish)";

    private static bool MeasuresAsAuthored(
        Wall patchWall,
        Element host,
        WallCladdingPatchSpec authored,
        WallCladdingPatchSpec? explicitPatch,
        WallPatchHostFrame? writtenFrame) =>
        RevitWallCladdingPatchGeometry.TryMeasure(
            patchWall,
            out var measuredHost,
            out var measured,
            null,
            null,
            explicitPatch,
            null,
            writtenFrame) &&
        measuredHost?.Id == host.Id &&
        measured is not null &&
        MatchesAuthoredPatch(authored, measured);

    internal static void StampPatch(Wall patchWall, Element hostWall, CreateWallHostedCoveringCommand command)
    {
        // Callers reach here only with a patch, so Patch is never null.
        var patch = command.Patch!;
        SharedParameterStamping.SetString(patchWall, HostKeyParameter, command.HostId);
        SharedParameterStamping.SetDouble(patchWall, "FennoRa_CoveringPatch_StartDistance", patch.StartDistanceMeters);
        SharedParameterStamping.SetDouble(patchWall, "FennoRa_CoveringPatch_EndDistance", patch.EndDistanceMeters);
        SharedParameterStamping.SetDouble(patchWall, "FennoRa_CoveringPatch_BottomOffset", patch.BottomOffsetMeters);
        SharedParameterStamping.SetDouble(patchWall, "FennoRa_CoveringPatch_TopOffset", patch.TopOffsetMeters);
        SharedParameterStamping.SetString(patchWall, "FennoRa_CoveringPatch_Face", patch.Face);
        SharedParameterStamping.SetString(patchWall, "FennoRa_CoveringPatch_HostUniqueId", hostWall.UniqueId);
        RevitSourceWallAssembly.Stamp(patchWall, command.AssemblySource, "CoveringInstance", "IfcCovering");
        var exportClass = command.AssemblySource?.IfcExportClass;
        // A finish exported as a wall gets NOTDEFINED, because CLADDING is not a wall predefined
        // type. Every other class is marked CLADDING.
        SetBuiltInString(patchWall, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE,
            exportClass == "IfcWall" || exportClass == "IfcWallStandardCase" ? "NOTDEFINED" : "CLADDING");
        // The version marker and the JSON are written only when patch text is given. A JSON that
        // fails to stamp throws, so the caller's transaction rolls back.
        if (!string.IsNullOrEmpty(command.PatchParameterText))
        {
            SharedParameterStamping.SetInt(patchWall, "FennoRa_CoveringPatch_Version", 2);
            if (!SharedParameterStamping.SetString(
                    patchWall, "FennoRa_CoveringPatch_Json", command.PatchParameterText!))
                throw new InvalidOperationException(
                    "The native finish could not retain its full measured patch metadata.");
        }
    }

    private static bool MatchesAuthoredLayers(
        Document doc, Wall wall, IReadOnlyList<MaterialLayerSpec> authored)
    {
        var compound = wall.WallType.GetCompoundStructure();
        // A missing compound structure, or a different layer count, refuses before any layer is
        // compared.
        if (compound is null || compound.LayerCount != authored.Count)
        {
            Log.Warning(
                "cladding layer readback refused patch={PatchId} type={TypeName} stage=layer_count actual={Actual} expected={Expected}",
                wall.Id.Value, wall.WallType.Name, compound?.LayerCount, authored.Count);
            return false;
        }

        var layers = compound.GetLayers();
        for (var index = 0; index < authored.Count; index++)
        {
            var expected = authored[index];
            var actual = layers[index];
            // Widths match within half a millimetre in meters, and layers are compared in order,
            // index by index.
            if (Math.Abs(RevitCreatorSupport.Meters(actual.Width) - expected.ThicknessMeters) > 0.0005 ||
                !RevitMaterialResolver.Matches(
                    doc.GetElement(actual.MaterialId) as Material,
                    expected.MaterialName.Value,
                    expected.Appearance))
            {
                Log.Warning(
                    "cladding layer readback refused patch={PatchId} type={TypeName} layer={LayerIndex} stage=width_or_material widthMeters={Width} material={Material} expected={@Expected}",
                    wall.Id.Value, wall.WallType.Name, index, RevitCreatorSupport.Meters(actual.Width), doc.GetElement(actual.MaterialId)?.Name, expected);
                return false;
            }
            // An authored function with no Revit mapping is not compared.
            var function = MaterialLayerFunctionMapping.TryMapFunction(expected.Function);
            if (function is not null && (int)actual.Function != (int)function)
            {
                Log.Warning(
                    "cladding layer readback refused patch={PatchId} type={TypeName} layer={LayerIndex} stage=function actual={Actual} expected={Expected}",
                    wall.Id.Value, wall.WallType.Name, index, (int)actual.Function, (int)function);
                return false;
            }
        }
        return true;
    }

    private static bool MatchesAuthoredPatch(
        WallCladdingPatchSpec authored,
        WallCladdingPatchSpec actual)
    {
        // All distances are in meters, so 0.0005 allows half a millimetre of drift before a patch
        // counts as changed.
        if (authored.Face != actual.Face ||
            Math.Abs(authored.StartDistanceMeters - actual.StartDistanceMeters) > 0.0005 ||
            Math.Abs(authored.EndDistanceMeters - actual.EndDistanceMeters) > 0.0005 ||
            Math.Abs(authored.BottomOffsetMeters - actual.BottomOffsetMeters) > 0.0005 ||
            Math.Abs(authored.TopOffsetMeters - actual.TopOffsetMeters) > 0.0005 ||
            Math.Abs(authored.NormalOffsetMeters - actual.NormalOffsetMeters) > 0.0005 ||
            !RingsMatch(authored.OuterRing, actual.OuterRing, 0.0005) ||
            authored.Openings.Count != actual.Openings.Count)
        {
            return false;
        }

        // Each measured opening can be claimed by only one authored opening. Two identical
        // authored openings therefore need two identical measured ones, and the order of the lists
        // does not matter.
        var unmatched = actual.Openings.Select(ring => ring.Vertices).ToList();
        foreach (var opening in authored.Openings)
        {
            var index = unmatched.FindIndex(ring => RingsMatch(opening.Vertices, ring, 0.0005));
            if (index < 0) return false;
            unmatched.RemoveAt(index);
        }
        return true;
    }

    private static bool RingsMatch(
        IReadOnlyList<PointXY> expected,
        IReadOnlyList<PointXY> actual,
        double tolerance)
    {
        if (expected.Count != actual.Count) return false;
        // The native ring may be recalled with a cyclic offset or with its authored winding
        // reversed; neither changes the patch's world geometry or Revit's cut.
        for (var start = 0; start < actual.Count; start++)
        {
            for (var direction = -1; direction <= 1; direction += 2)
            {
                var same = true;
                for (var index = 0; index < expected.Count; index++)
                {
                    var expectedPoint = expected[index];
                    // The source index walks the ring forward (direction 1) or backward (direction
                    // -1) from start. Adding twice the count keeps the sum non-negative before %,
                    // which in C# keeps the sign of the dividend. For example, with 4 vertices,
                    // start 1, direction -1 and index 3, the index is (1 - 3 + 8) % 4 = 2.
                    var actualPoint = actual[(start + (direction * index) + (actual.Count * 2)) % actual.Count];
                    if (Math.Abs(expectedPoint.X - actualPoint.X) > tolerance ||
                        Math.Abs(expectedPoint.Y - actualPoint.Y) > tolerance)
                    {
                        same = false;
                        break;
                    }
                }
                if (same) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns either a wall command or the reason it cannot be built, never both.
    /// </summary>
    private static (CreateWallCommand? Command, string? Error) BuildPartialWallCommand(
        Document doc,
        Element hostWall,
        CreateWallHostedCoveringCommand command)
    {
        var hostFrame = RevitWallCladdingPatchGeometry.ReadFrame(hostWall, command.Patch, command.HostFrame);
        if (hostFrame is null)
            return (null, "the host wall's frame cannot be read in Revit");
        // A host that has moved since the command measured its frame is refused here and never
        // rebuilt onto the new frame.
        if (CladdingSurfacePlan.HostFrameDifference(command, hostFrame) is { } moved)
            return (null, moved);
        // Same level as the host, and the host's own elevation folded into the point: a patch
        // placed on its own construction level drops those parts of the height.
        var level = command.LevelElevationMeters is { } designHeight
            ? RevitCreatorSupport.ResolveNearestLevel(doc, designHeight, command.LevelName)
            : doc.GetElement(hostWall.LevelId) as Level;
        if (level is null)
            return (null, command.LevelElevationMeters is { } noLevel
                ? $"no Revit level resolves for the finish's level '{command.LevelName.Name}'"
                : "the host wall's level cannot be read in Revit");
        var (wall, error) = CladdingSurfacePlan.Plan(
            command,
            hostFrame,
            RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
            RevitName.FromDsl(level.Name));
        if (wall is null) return (null, "its finish wall cannot be built: " + error);
        // Realization only decides what is built, and only an arc goes in as one: a curved channel
        // is centerlined by its exact arc, and whether that centerline resolves a true arc is the
        // only fact a refusal may be made of.
        if (wall.PointOnArcMeters is { } arc)
        {
            // The arc's midpoint is checked through the same axis builder the wall creator uses.
            // If it would come out as a chord, the patch is refused rather than built straight.
            var chord = ElementAxis.Build(
                new PointXYZ(wall.StartXMeters, wall.StartYMeters, 0),
                new PointXYZ(wall.EndXMeters, wall.EndYMeters, 0),
                arc, levelElevationMeters: 0);
            if (chord is not { Kind: AxisKind.Arc })
                return (null, "the wall creator would draw this measured arc as a chord");
        }
        return (wall, null);
    }

    private static FamilySymbol? ResolveWallHostedSymbol(Document doc)
    {
        var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_GenericModel).Cast<FamilySymbol>().ToList();
        // A document with no Generic Model symbols yields null, and the caller reports the
        // covering as inapplicable.
        if (symbols.Count == 0) return null;

        // The order of preference is one-level hosted, then work-plane based, then any Generic
        // Model symbol. When several share a placement type, the collector order decides.
        return symbols.FirstOrDefault(s => s.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
               ?? symbols.FirstOrDefault(s => s.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
               ?? symbols[0];
    }

    private static void SetBuiltInString(Element element, BuiltInParameter parameter, string value)
    {
        var param = element.get_Parameter(parameter);
        // A missing, read-only or non-string parameter is skipped silently, and the caller gets no
        // signal.
        if (param is null || param.IsReadOnly || param.StorageType != StorageType.String)
            return;
        param.Set(value);
    }

    private static XYZ ProjectOntoHostWall(Wall hostWall, XYZ point)
    {
        // A wall without a location curve leaves the point unclamped.
        if (hostWall.Location is not LocationCurve { Curve: { } curve })
            return point;

        var projection = curve.Project(point);
        // Only X and Y are projected onto the curve. Z keeps the level-relative height computed by
        // PointOn.
        return projection is null
            ? point
            : new XYZ(projection.XYZPoint.X, projection.XYZPoint.Y, point.Z);
    }
}
