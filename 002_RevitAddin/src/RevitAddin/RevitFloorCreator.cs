using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Creates and updates <c>Floor</c> elements from <see cref="CreateFloorCommand"/>s in the
/// document set through <see cref="SetActiveDocument"/>.
///
/// <para><b>Forward creation.</b> Creation resolves the nearest <see cref="Level"/> by
/// name-then-elevation and picks a base <c>FloorType</c> (a foundation-slab type for a
/// foundation role). It resolves that type for the command's thickness, builds a closed
/// CurveLoop from the command's footprint, and inserts the floor with a committed
/// <see cref="Transaction"/>.</para>
///
/// <para><b>Forward update (in-place).</b> A floor's outline is its editable sketch, so an
/// update rewrites the sketch profile through <see cref="RevitSketchRewrite"/>, which keeps the
/// element's id. The storey is a host <c>LevelId</c>, written independently (relevel), followed
/// by the base offset, the structural role and the layer retype. A footprint whose edit would
/// alter the sketch topology, or a floor with no resolvable sketch or level, is reported for
/// recreation. A missing element or one of the wrong type is reported through the
/// <see cref="UpdateResult"/>.</para>
/// </summary>
public sealed class RevitFloorCreator
{
    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    /// <summary>
    /// Null until SetActiveDocument is called; both public entry points then defer rather than
    /// throw.
    /// </summary>
    private Document? _activeDocument;

    // Values within a millimetre of the last-written ones count as unchanged.
    private const double NoOpToleranceFeet = 0.001 / 0.3048;

    /// <summary>The shared-parameter key that carries the floor's structural role.</summary>
    private const string FloorStructuralRoleParameter = "FennoRa_FloorStructuralRole";

    /// <summary>
    /// Judges the floor's live boundary against <paramref name="target"/>. Only a single straight
    /// sketch ring is read, and only when no slab-shape editor is enabled on the floor.
    /// </summary>
    internal static FieldVerdict BoundaryVerdict(Floor floor, CreateFloorCommand target, UpdateContext context)
    {
        // A null ring tells the verdict the live boundary could not be read.
        IReadOnlyList<PointXYZ>? ring = null;

        // The edit surface for a floor is its sketch profile. A live slab-shape editor means
        // an interactive boundary no fingerprint can speak for at all.
        SlabShapeEditor? editor = floor.GetSlabShapeEditor();
        // A floor with no slab-shape editor counts the same as one with the editor disabled.
        if (editor is null || !editor.IsEnabled)
        {
            Document document = floor.Document;
            if (document.GetElement(floor.SketchId) is Sketch sketch
                && RevitSketchRewrite.IsStraight(sketch))
            {
                var profile = RevitSketchRewrite.ReadProfileLoops(sketch);

                // Compound and multi-ring profiles are not one remembered boundary.
                if (profile.Count == 1)
                {
                    ring = profile[0].Select(RevitCreatorSupport.ToPointXYZ).ToArray();
                }
            }
        }

        return ElementUpdatePlan.FloorBoundaryVerdict(
            target, context, ring, floor.Document.Application.ShortCurveTolerance);
    }

    public RevitFloorCreator(ILogger log, IInapplicableIntentSink? inapplicableIntents = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Optional; with no sink, reports are dropped and only the log records them.
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>
    /// Re-points the creator at the document of the session being applied, so each command is
    /// written to its own document.
    /// </summary>
    public void SetActiveDocument(Document document) => _activeDocument = document;

    /// <summary>
    /// Creates a Revit <see cref="Floor"/> from <paramref name="command"/>. The apply driver
    /// decides WHETHER to create; this only performs the write. A missing document, level or
    /// floor type, or a Revit failure, logs and returns <c>null</c> so the caller treats the
    /// apply as not-completed.
    /// </summary>
    /// <returns>The created floor's <c>ElementId</c>, or <c>null</c> if not created.</returns>
    public long? CreateFloor(CreateFloorCommand command, UpdateContext context = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        // The covering gate decides whether this command may write a floor at all.
        if (!RevitFlooringCovering.MayWrite(null, command, _inapplicableIntents))
        {
            return null;
        }

        var doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring floor {Floor}", command.SourceName);
            return null;
        }

        // Level resolution tries the command's level name first, then the nearest elevation.
        var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.LevelElevationMeters, command.LevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping floor {Floor}", command.SourceName);
            return null;
        }

        // A new floor needs an existing FloorType to instantiate; a foundation role prefers a
        // foundation-slab type.
        var floorTypeId = ResolveBaseFloorType(doc, command);
        if (floorTypeId == ElementId.InvalidElementId)
        {
            _log.Warning("forward apply: no FloorType in document; skipping floor {Floor}", command.SourceName);
            return null;
        }

        try
        {
            var loop = BuildLoop(
                command,
                RevitLevelElevation.ProjectFeet(level),
                doc.Application.ShortCurveTolerance,
                out var ringCollapsed);
            if (loop is null)
            {
                _log.Warning("forward apply: floor {Floor} boundary is degenerate; skipping", command.SourceName);
                return null;
            }

            // The collapse is reported before the write, even though the create can still fail
            // afterwards.
            if (ringCollapsed)
            {
                RevitCreatorSupport.ReportRingCleanup(_inapplicableIntents, command.SourceName, "floor");
            }

            // Read before the transaction starts, so it reflects the document without this floor.
            var lastWritten = LastWrittenBoundary(doc, command, context);
            // The requested level exists but is not among this floor's constraint candidates.
            var levelMissing = FloorLevelPlan.Statement(command)
                .NamesALevelMissingFrom(RevitCreatorSupport.LevelCandidatesOf(doc));

            // The structural-role parameter must be bound before this floor's own write.
            if (!string.IsNullOrEmpty(command.StructuralRole))
            {
                // Binding is done before the floor's transaction is started, so the carrier
                // parameter already exists when StampStructuralRole looks it up.
                RevitIfcPsetParameters.EnsureBoundBeforeWriting(doc, _log, _inapplicableIntents);
            }

            using var transaction = RevitDocumentWriteGuard.NewTransaction(
                doc, FennoRaTransactionName.For(TransactionOp.Create, "Floor", command.SourceName));
            transaction.Start();

            var options = transaction.GetFailureHandlingOptions();
            // Failures are suppressed so Revit raises no dialog during a batch apply; a write it
            // rejects shows up in the commit status.
            options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
            // A rejected write must leave no half-written element behind: Floor.Create mints the
            // element at the core call, so without this the element survives the rollback.
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);

            // Type resolution may mint a copied type, so it runs inside the create transaction and
            // rolls back with the floor if the create fails.
            var decision = ResolveFloorTypeForThickness(doc, floorTypeId, command, lastWritten);
            floorTypeId = decision.TypeId;
            var resolvedType = doc.GetElement(floorTypeId) as FloorType;
            if (resolvedType is not null)
            {
                RevitFlooringCovering.RequireType(resolvedType, command);
            }

            var newFloor = Floor.Create(doc, new[] { loop }, floorTypeId, level.Id);
            // The written level is recorded with the missing-level flag, so a later update can
            // tell a level it placed from one the user chose.
            FennoRaWrittenLevel.FloorLevel.Settle(newFloor, level.Id, levelMissing);
            // A requested structural role that cannot be written fails the whole create.
            if (!StampStructuralRole(newFloor, command) && !string.IsNullOrEmpty(command.StructuralRole))
            {
                throw new InvalidOperationException(
                    "The requested structural role has no writable native carrier.");
            }
            ApplyLayerFunctions(doc, newFloor, command);
            // Floor.Create does not set the requested base offset, so write it explicitly.
            ApplyBaseOffset(newFloor, command);
            RevitFlooringCovering.StampCreated(newFloor, command);
            if (!RevitFlooringCovering.VerifyGeometry(newFloor, command, _inapplicableIntents))
            {
                // Returning before Commit leaves the transaction uncommitted, so its disposal
                // rolls back the floor created above and nothing is left in the model.
                return null;
            }
            RevitHostTypeProvenance.StampAssignment(newFloor, command);
            RevitFireRating.ApplyRequired(newFloor, command, _inapplicableIntents);
            var status = transaction.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning(
                    "forward apply: floor {Floor} not committed (status={Status})",
                    command.SourceName,
                    status);
                return null;
            }

            // Outcome reports follow the commit only, so a rolled-back create reports nothing.
            ReportThicknessOutcome(doc, newFloor, command);

            RevitHostTypeMinter.ReportPlacedStructure(doc, decision, command, lastWritten, _inapplicableIntents);

            if (levelMissing)
            {
                // When the named level is absent, the finding records both the requested level
                // name and the level the floor was actually placed on.
                _inapplicableIntents?.Report(LevelConstraintRebind.StandInFinding(
                    command.SourceName, "floor", "level", "Level", command.LevelName.Name.Value, level.Name));
            }
            else
            {
                _inapplicableIntents?.ReportClean(command.SourceName, "level");
            }

            return newFloor.Id.Value;
        }
        catch (Exception ex)
        {
            // The type id logged may already be the thickness-resolved type rather than the base
            // type.
            _log.Error(
                ex,
                "forward apply: Floor.Create failed for {Floor} (floorTypeId={Type}, levelId={Level})",
                command.SourceName,
                floorTypeId.Value,
                level.Id.Value);
            return null;
        }
    }

    /// <summary>
    /// Writes the requested height above the level on a newly created floor; a floor without a
    /// settable parameter stays flush with its level.
    /// </summary>
    private void ApplyBaseOffset(Element floor, CreateFloorCommand command)
    {
        // Only exactly zero is skipped, since a new floor starts flush with its level; any other
        // value, however small, is written.
        if (command.BaseOffsetMeters == 0d)
        {
            return;
        }

        var parameter = RevitCreatorSupport.SettableHeightAboveLevel(floor);
        if (parameter is null)
        {
            _log.Warning(
                "forward apply: floor {Floor} has no settable height-above-level param; it stays flush with its level (wanted {Offset} m)",
                command.SourceName,
                command.BaseOffsetMeters);
            return;
        }

        parameter.Set(RevitCreatorSupport.Feet(command.BaseOffsetMeters));
    }

    /// <summary>
    /// Writes the requested height above the level on an existing floor in its own transaction.
    /// A floor that cannot take a non-zero offset is reported for recreation.
    /// </summary>
    private UpdateOutcome UpdateBaseOffsetInPlace(Document doc, Floor floor, CreateFloorCommand target)
    {
        var desiredFeet = RevitCreatorSupport.Feet(target.BaseOffsetMeters);
        var parameter = RevitCreatorSupport.SettableHeightAboveLevel(floor);
        if (parameter is null)
        {
            // With no settable parameter, a wanted offset within a millimetre of zero already
            // matches a floor flush with its level.
            if (Math.Abs(desiredFeet) <= NoOpToleranceFeet)
            {
                return UpdateOutcome.NoOp;
            }

            _log.Warning(
                "forward apply: floor {Id} ({Floor}) has no settable height-above-level param; recreating to place it {Offset} m above its level",
                floor.Id.Value,
                target.SourceName,
                target.BaseOffsetMeters);
            return UpdateOutcome.NotApplicable;
        }

        // Compared in internal feet, so a stored 0.1000 m and a wanted 0.1005 m differ by about
        // 0.0016 ft and count as unchanged.
        if (Math.Abs(parameter.AsDouble() - desiredFeet) <= NoOpToleranceFeet)
        {
            return UpdateOutcome.NoOp;
        }

        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            doc, FennoRaTransactionName.For(TransactionOp.Modify, "Floor", target.SourceName));
        transaction.Start();

        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);

        parameter.Set(desiredFeet);
        var status = transaction.Commit();
        if (status != TransactionStatus.Committed)
        {
            _log.Warning(
                "forward apply: floor {Id} ({Floor}) base-offset write not committed (status={Status})",
                floor.Id.Value,
                target.SourceName,
                status);
            return UpdateOutcome.Failed;
        }

        _log.Debug(
            "forward apply: floor ElementId={Id} ({Floor}) base offset set to {Offset} m in place",
            floor.Id.Value,
            target.SourceName,
            target.BaseOffsetMeters);
        return UpdateOutcome.Modified;
    }

    /// <summary>
    /// Writes the structural role to its shared-parameter carrier and, for a recognized role, the
    /// floor's native structural flag. Returns whether the carrier was written.
    /// </summary>
    private static bool StampStructuralRole(Floor floor, CreateFloorCommand command)
    {
        var carried = FloorStructuralRoleMapping.ToCarrier(command.StructuralRole);
        // The carrier is written even for an empty role, which clears any earlier role; the native
        // flag below is touched only for a non-empty role.
        var ok = SharedParameterStamping.SetString(floor, FloorStructuralRoleParameter, carried);
        if (string.IsNullOrEmpty(command.StructuralRole))
        {
            return ok;
        }

        var isStructural = FloorStructuralRoleMapping.ToNativeIntent(command.StructuralRole).Item1;
        var parameter = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
        // The native flag is written only when it is a writable integer parameter; otherwise just
        // the carrier holds the role and the result still depends only on the carrier.
        if (parameter is not null && !parameter.IsReadOnly
            && parameter.StorageType == StorageType.Integer)
        {
            parameter.Set(RevitBooleanEncoding.ToParameterInteger(isStructural));
        }

        return ok;
    }

    /// <summary>
    /// Writes a changed structural role onto an existing floor in its own transaction. A floor
    /// without a writable carrier parameter is left as it is.
    /// </summary>
    private UpdateOutcome UpdateStructuralRoleInPlace(Document doc, Floor floor, CreateFloorCommand target)
    {
        var carried = FloorStructuralRoleMapping.ToCarrier(target.StructuralRole);
        var parameter = floor.LookupParameter(FloorStructuralRoleParameter);
        if (parameter is null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
        {
            _log.Warning(
                "forward apply: floor {Id} ({Floor}) carries no writable {Parameter}; its structural role '{Role}' will not reach the IFC export until the pset registry binds it",
                floor.Id.Value,
                target.SourceName,
                FloorStructuralRoleParameter,
                carried);
            return UpdateOutcome.NoOp;
        }

        if (string.Equals(parameter.AsString() ?? string.Empty, carried, StringComparison.Ordinal))
        {
            return UpdateOutcome.NoOp;
        }

        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            doc, FennoRaTransactionName.For(TransactionOp.Modify, "Floor", target.SourceName));
        transaction.Start();

        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);

        // The role and its native flag move in this one transaction.
        var applied = StampStructuralRole(floor, target);
        var status = transaction.Commit();
        // A commit that went through but did not write the carrier is still reported Failed, since
        // the role would not be on the floor.
        if (status != TransactionStatus.Committed || !applied)
        {
            _log.Warning(
                "forward apply: floor {Id} ({Floor}) structural-role write not committed (status={Status}, carried={Carried})",
                floor.Id.Value,
                target.SourceName,
                status,
                applied);
            return UpdateOutcome.Failed;
        }

        _log.Debug(
            "forward apply: floor ElementId={Id} ({Floor}) structural role set to '{Role}' in place",
            floor.Id.Value,
            target.SourceName,
            carried);
        return UpdateOutcome.Modified;
    }

    /// <summary>
    /// Stamps the DSL layer functions onto the floor's type, but only when the type is owned by
    /// FennoRa, holds only FennoRa layers, and has one layer per DSL layer.
    /// </summary>
    private void ApplyLayerFunctions(Document doc, Floor floor, CreateFloorCommand command)
    {
        if (command.Layers.Count == 0)
        {
            return;
        }

        try
        {
            var floorType = doc.GetElement(floor.GetTypeId()) as FloorType;
            var structure = floorType?.GetCompoundStructure();
            if (floorType is null || structure is null)
            {
                return;
            }

            // The stamp below mutates the type's compound structure, so a shared type would have
            // its siblings silently re-functioned.
            if (!RevitHostTypeProvenance.IsStampedByFennoRa(floorType))
            {
                _log.Debug(
                    "forward apply: floor {Floor} placed on shared type {Type}; skipping layer-function stamp (would re-function siblings)",
                    command.SourceName,
                    floorType.Name);
                return;
            }

            if (!RevitHostTypeProvenance.HoldsOnlyFennoRaLayers(floorType))
            {
                _log.Information(
                    "forward apply: floor {Floor} type {Type} holds a layer edit not yet learned; leaving its layer functions as set",
                    command.SourceName,
                    floorType.Name);
                return;
            }

            // Layers are matched by index, layer i of the type to layer i of the command, so the
            // counts must agree.
            if (structure.LayerCount != command.Layers.Count)
            {
                _log.Information(
                    "forward apply: floor {Floor} type {Type} has {Have} layer(s) but the DSL carries {Want}; skipping layer-function stamp (rebuild fell back to proportional scaling)",
                    command.SourceName,
                    floorType.Name,
                    structure.LayerCount,
                    command.Layers.Count);
                return;
            }

            var changed = false;

            for (var i = 0; i < command.Layers.Count; i++)
            {
                var desired = MaterialLayerFunctionMapping.TryMapFunction(command.Layers[i].Function);
                // A function with no Revit mapping leaves that layer's current function as it is.
                if (desired is null)
                {
                    continue;
                }

                var function = (MaterialFunctionAssignment)desired.Value;

                // A membrane layer carries no width, so a layer that already has one keeps its
                // function.
                if (function == MaterialFunctionAssignment.Membrane
                    && structure.GetLayerWidth(i) > 1e-9)
                {
                    continue;
                }

                if (structure.GetLayerFunction(i) != function)
                {
                    structure.SetLayerFunction(i, function);
                    changed = true;
                }
            }

            // The compound structure is written back only when at least one layer function
            // changed, so an unchanged type is not rewritten.
            if (changed)
            {
                RevitHostTypeProvenance.WriteInPlace(floorType, command, () =>
                {
                    floorType.SetCompoundStructure(structure);
                    return true;
                });
                _log.Debug(
                    "forward apply: stamped {Count} layer function(s) onto floor type {Type} ({Floor})",
                    command.Layers.Count,
                    floorType.Name,
                    command.SourceName);
            }
        }
        catch (System.Exception exception)
        {
            _log.Warning(exception, "forward apply: could not stamp layer functions for floor {Floor}; continuing", command.SourceName);
            _inapplicableIntents?.Report(new InapplicableIntent(
                command.SourceName,
                "structure",
                $"{command.Layers.Count} layer function(s)",
                "(not stamped)",
                "could not stamp layer functions onto floor type: " + exception.Message,
                "high",
                null,
                null,
                null));
        }
    }

    /// <summary>
    /// Reports a divergence between the planned compound width and the width the placed floor's
    /// type realizes.
    /// </summary>
    private void ReportThicknessOutcome(Document doc, Floor floor, CreateFloorCommand command)
    {
        var reader = new RevitPlacedHostTypeReader(doc);
        var reportedWidth = reader.TryGetCompoundWidthMeters(floor.Id.Value);
        // A command with no positive thickness plans zero width.
        var plannedMeters = command.ThicknessMeters > 0
            ? CompoundStructurePlan.BuildableWidthMeters(command.Layers, command.ThicknessMeters)
            : 0d;
        HostThicknessReport.Report(
            _inapplicableIntents, command.SourceName, "floor", plannedMeters, reportedWidth, 0.001, "thickness");
    }

    /// <summary>
    /// Retypes the floor to the command's compound structure in place, after reporting a
    /// structural role whose category a placed floor cannot reach.
    /// </summary>
    private UpdateOutcome RetypeFloorForLayers(
        Document doc,
        Floor floor,
        CreateFloorCommand target,
        CoreBoundaryPlan? lastWritten)
    {
        var current = doc.GetElement(floor.GetTypeId()) as FloorType;
        if (current is null)
        {
            // A floor whose type is not a FloorType is left untouched and counts as unchanged.
            return UpdateOutcome.NoOp;
        }

        ReportUnreachableRoleCategory(doc, current, target);

        return RevitHostTypeMinter.RetypeInPlace<FloorType>(
            floor, "Floor", current.IsFoundationSlab ? "Foundation" : string.Empty,
            target, lastWritten, _log, _inapplicableIntents, null, null);
    }

    /// <summary>
    /// Updates the floor <paramref name="elementId"/> in place towards <paramref name="target"/>:
    /// relevel, re-sketch, base offset, structural role and layer retype. Never throws for a
    /// Revit failure; that is reported for recreation.
    /// </summary>
    public UpdateResult UpdateFloor(long elementId, CreateFloorCommand target, UpdateContext context = default)
    {
        ArgumentNullException.ThrowIfNull(target);

        var doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring floor update {Id}", elementId);
            return UpdateOutcome.Deferred;
        }

        try
        {
            var element = doc.GetElement(new ElementId(elementId));
            if (element is null)
            {
                _log.Warning(
                    "forward apply: floor {Id} resolves to no element in the active document; reporting missing",
                    elementId);
                return UpdateOutcome.Missing;
            }

            if (element is not Floor floor)
            {
                _log.Error(
                    "forward apply: element {Id} is a {LiveType}, not a Floor — bound id reused; reporting wrong element type",
                    elementId,
                    element.GetType().Name);
                return UpdateOutcome.WrongElementType;
            }

            // A covering refusal is Failed, not NotApplicable, so the floor is neither rewritten
            // nor recreated.
            if (!RevitFlooringCovering.MayWrite(floor, target, _inapplicableIntents))
            {
                return UpdateOutcome.Failed;
            }

            var decision = FloorLevelPlan.DecideLevel(
                RevitCreatorSupport.LevelCandidatesOf(doc),
                target,
                RevitCreatorSupport.LevelIdOrNull(floor.LevelId),
                context,
                FennoRaWrittenLevel.FloorLevel.Read(floor));
            // Without a resolvable level nothing is written, not even the relevel, and the floor
            // is handed back for recreation.
            if (decision.DesiredLevelId is not { } desiredLevelId)
            {
                _log.Warning("forward apply: no Level for floor update {Id}; recreating", elementId);
                return UpdateOutcome.NotApplicable;
            }

            // The relevel runs first and commits on its own, so a later step that fails or asks
            // for recreation leaves the floor already on the new level.
            var releveled = RebindLevel(doc, floor, target, decision);
            var outcome = UpdateOnLiveLevel(doc, floor, elementId, target, context, desiredLevelId);
            if (outcome == UpdateOutcome.Modified || outcome == UpdateOutcome.NoOp)
            {
                // Geometry is verified on the floor re-read by id, after all in-place writes; if
                // the id no longer resolves to a Floor the update is Failed.
                if (doc.GetElement(new ElementId(elementId)) is not Floor updatedFloor
                    || !RevitFlooringCovering.VerifyGeometry(updatedFloor, target, _inapplicableIntents))
                {
                    return UpdateOutcome.Failed;
                }
            }

            // A NotApplicable result means the floor will be recreated, so its level is reported
            // by the create, not here.
            if (outcome != UpdateOutcome.NotApplicable)
            {
                ReportLevel(doc, elementId, target, decision);
            }

            // A relevel that committed turns an otherwise unchanged update into Modified, because
            // the floor's host level did change even though outline, offset, role and type did
            // not.
            return new UpdateResult(
                releveled && outcome == UpdateOutcome.NoOp ? UpdateOutcome.Modified : outcome,
                FloorLevelPlan.Held(decision),
                null,
                null,
                null,
                false,
                false);
        }
        catch (Exception ex)
        {
            _log.Warning(
                ex,
                "forward apply: in-place floor re-sketch failed for {Id} ({Floor}); recreating",
                elementId,
                target.SourceName);
            return UpdateOutcome.NotApplicable;
        }
    }

    private UpdateOutcome UpdateOnLiveLevel(
        Document doc, Floor floor, long elementId, CreateFloorCommand target,
        UpdateContext context, long desiredLevelId)
    {
        // The floor's current level sets the plane for the rebuilt loop, falling back to the
        // desired level, so the loop is compared in the same Z as the live sketch.
        var existingLevel = (doc.GetElement(floor.LevelId) as Level)
            ?? (doc.GetElement(new ElementId(desiredLevelId)) as Level);
        if (existingLevel is null)
        {
            _log.Warning("forward apply: no Level for floor update {Id}; recreating", elementId);
            return UpdateOutcome.NotApplicable;
        }

        // The level only sets the plane Z at which the boundary is built; the relevel moves the
        // floor onto whichever level is wanted.
        var loop = BuildLoop(
            target,
            RevitLevelElevation.ProjectFeet(existingLevel),
            doc.Application.ShortCurveTolerance,
            out var ringCollapsed);
        if (loop is null)
        {
            _log.Warning("forward apply: floor update {Id} boundary degenerate; recreating", elementId);
            return UpdateOutcome.NotApplicable;
        }

        var sketch = doc.GetElement(floor.SketchId) as Sketch;
        if (sketch is null)
        {
            _log.Warning(
                "forward apply: floor {Id} has no editable Sketch; recreating",
                elementId);
            return UpdateOutcome.NotApplicable;
        }

        // One outer ring is the only sketch this path may rewrite; a compound profile (holes)
        // would be silently flattened by a one-loop rewrite.
        var profile = RevitSketchRewrite.ReadProfileLoops(sketch);
        if (profile.Count != 1)
        {
            _log.Warning(
                "forward apply: floor {Id} sketch has {Loops} profile loop(s) (not 1); recreating",
                elementId, profile.Count);
            return UpdateOutcome.NotApplicable;
        }

        // A matching ring skips the sketch rewrite and its topology checks entirely; only offset,
        // role and type are then brought in line.
        if (BoundaryMatches(profile[0], loop))
        {
            return UpdateMatchedRing(doc, floor, elementId, target, context);
        }

        var footprint = BoundaryVerdict(floor, target, context);

        // A conflicting or unreadable boundary returns Failed, not NotApplicable, so the caller
        // keeps the native floor rather than recreating over an edit it cannot account for.
        if (footprint == FieldVerdict.Undecidable || footprint == FieldVerdict.Conflicted)
        {
            _log.Warning(
                "forward apply: floor {Id} outline or surface differs from the accepted last write or cannot be expressed; keeping the native floor",
                elementId);
            return UpdateOutcome.Failed;
        }

        // Only an edit that keeps the sketch topology is rewritten in place; anything else
        // recreates.
        if (!NativePreservationPlan.SketchRewritesInPlace(
            profile[0].Select(RevitCreatorSupport.ToPointXYZ).ToList(),
            true,
            RevitSketchRewrite.IsStraight(sketch),
            loop.Select(curve => RevitCreatorSupport.ToPointXYZ(curve.GetEndPoint(0))).ToList()))
        {
            _log.Debug(
                "forward apply: floor {Id} boundary changes sketch topology; recreating",
                elementId);
            return UpdateOutcome.NotApplicable;
        }

        if (ringCollapsed)
        {
            RevitCreatorSupport.ReportRingCleanup(_inapplicableIntents, target.SourceName, "floor");
        }

        // The build callback projects the loop into the sketch's own plane.
        RevitSketchRewrite.Rewrite(
            doc,
            floor.SketchId,
            planeZ => BuildLoop(target, planeZ, doc.Application.ShortCurveTolerance, out _),
            "Floor",
            target.SourceName);

        _log.Debug(
            "forward apply: re-sketched floor ElementId={Id} ({Floor}) in place",
            elementId, target.SourceName);

        // The floor is re-read by id after the rewrite, and the remaining steps run only if that
        // id still resolves to a Floor.
        if (doc.GetElement(new ElementId(elementId)) is Floor liveFloor)
        {
            var baseOffset = UpdateBaseOffsetInPlace(doc, liveFloor, target);
            // Each in-place step commits its own transaction, so returning here keeps the
            // committed re-sketch while skipping role and type.
            if (baseOffset == UpdateOutcome.NotApplicable || baseOffset == UpdateOutcome.Failed)
            {
                return baseOffset;
            }

            var structuralRole = UpdateStructuralRoleInPlace(doc, liveFloor, target);
            // UpdateStructuralRoleInPlace never returns NotApplicable; a missing carrier is NoOp,
            // so only Failed stops the chain.
            if (structuralRole == UpdateOutcome.Failed)
            {
                return structuralRole;
            }

            var retype = RetypeFloorForLayers(
                doc, liveFloor, target,
                LastWrittenBoundary(doc, target, context, liveFloor));
            if (retype == UpdateOutcome.NotApplicable || retype == UpdateOutcome.Failed)
            {
                return retype;
            }

            ReportThicknessOutcome(doc, liveFloor, target);
        }

        return UpdateOutcome.Modified;
    }

    /// <summary>
    /// An in-place update whose boundary already matches: only the base offset, structural role
    /// and layer retype are written. Modified when any of them changed the floor.
    /// </summary>
    private UpdateOutcome UpdateMatchedRing(
        Document doc,
        Floor floor,
        long elementId,
        CreateFloorCommand target,
        UpdateContext context)
    {
        var baseOffset = UpdateBaseOffsetInPlace(doc, floor, target);
        if (baseOffset == UpdateOutcome.NotApplicable || baseOffset == UpdateOutcome.Failed)
        {
            return baseOffset;
        }

        var structuralRole = UpdateStructuralRoleInPlace(doc, floor, target);
        if (structuralRole == UpdateOutcome.Failed)
        {
            return structuralRole;
        }

        var retype = RetypeFloorForLayers(
            doc, floor, target, LastWrittenBoundary(doc, target, context, floor));
        switch (retype)
        {
            case UpdateOutcome.Modified:
            case UpdateOutcome.NotApplicable:
            case UpdateOutcome.Failed:
                if (retype == UpdateOutcome.Modified
                    && doc.GetElement(new ElementId(elementId)) is Floor retypedFloor)
                {
                    // Re-read through the live host after the retype.
                    ReportThicknessOutcome(doc, retypedFloor, target);
                }

                return retype;

            default:
                // At this point each of baseOffset and structuralRole is NoOp or Modified, so this
                // yields NoOp only when neither changed anything, otherwise Modified.
                return baseOffset != UpdateOutcome.Modified && structuralRole != UpdateOutcome.Modified
                    ? baseOffset
                    : UpdateOutcome.Modified;
        }
    }

    /// <summary>
    /// Relevels a floor that already exists in its own transaction; returns whether the move
    /// committed.
    /// </summary>
    private bool RebindLevel(Document doc, Floor floor, CreateFloorCommand target, LevelConstraintDecision decision)
    {
        // Only a Set decision moves the floor; any other action keeps its current LevelId and
        // counts as no relevel.
        if (decision.Action != LevelConstraintAction.Rebind
            || decision.DesiredLevelId is not { } desiredLevelId)
        {
            return false;
        }

        var parameter = floor.get_Parameter(BuiltInParameter.LEVEL_PARAM);
        if (parameter is null || parameter.IsReadOnly)
        {
            return false;
        }

        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            doc, FennoRaTransactionName.For(TransactionOp.Modify, "Floor", target.SourceName));
        transaction.Start();

        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);

        parameter.Set(new ElementId(desiredLevelId));
        // The written level is recorded in the same transaction as the move, so the two commit or
        // roll back together.
        FennoRaWrittenLevel.FloorLevel.Settle(
            floor, new ElementId(desiredLevelId), decision.MissingLevelName != null);

        var status = transaction.Commit();
        if (status != TransactionStatus.Committed)
        {
            _log.Warning(
                "forward apply: floor {Id} ({Floor}) level move not committed (status={Status})",
                floor.Id.Value,
                target.SourceName,
                status);
            return false;
        }

        _log.Debug(
            "forward apply: floor ElementId={Id} ({Floor}) moved to level {Level} in place",
            floor.Id.Value,
            target.SourceName,
            desiredLevelId);
        return true;
    }

    // A host LevelId the constraint could not assert is surfaced; a clean pass clears a stale
    // divergence left by an earlier decline.
    private void ReportLevel(Document doc, long elementId, CreateFloorCommand target, LevelConstraintDecision decision)
    {
        // The level is read back after the relevel, so a move that did not commit shows up as a
        // divergence from the desired level.
        long? liveLevelId = doc.GetElement(new ElementId(elementId)) is Floor placedFloor
            ? RevitCreatorSupport.LevelIdOrNull(placedFloor.LevelId)
            : null;
        var divergence = LevelConstraintRebind.Divergence(
            target.SourceName,
            "floor",
            "level",
            "Level",
            decision,
            liveLevelId,
            LevelName(doc, decision.DesiredLevelId) ?? string.Empty,
            LevelName(doc, liveLevelId));
        if (divergence is not null)
        {
            _inapplicableIntents?.Report(divergence);
            return;
        }

        _inapplicableIntents?.ReportClean(target.SourceName, "level");
    }

    private static string? LevelName(Document doc, long? levelId)
    {
        return levelId is { } id
            ? (doc.GetElement(new ElementId(id)) as Level)?.Name
            : null;
    }

    /// <summary>
    /// True when a resynthesized boundary is geometrically the same ring as the live one — the
    /// idempotency predicate.
    /// </summary>
    private static bool BoundaryMatches(
        IReadOnlyList<XYZ> existingVertices,
        CurveLoop target)
    {
        // Each curve contributes only its start point, so a closed loop of four lines gives four
        // vertices, compared with the one-millimetre tolerance.
        var existing = existingVertices
            .Select(v => new RevitAddin.Core.PointXYZ(v.X, v.Y, v.Z))
            .ToList();
        var incoming = target
            .Select(curve => curve.GetEndPoint(0))
            .Select(p => new RevitAddin.Core.PointXYZ(p.X, p.Y, p.Z))
            .ToList();
        return RevitAddin.Core.FloorBoundaryIdempotency.PlanRingsMatch(
            existing, incoming, NoOpToleranceFeet);
    }

    // ---- internals ----

    /// <summary>Builds a planar closed CurveLoop at the level's elevation, or null if degenerate.</summary>
    private static CurveLoop? BuildLoop(
        CreateFloorCommand command,
        double levelElevationFeet,
        double shortCurveToleranceFeet,
        out bool collapsedNearDuplicate)
        => RevitCreatorSupport.BuildCleanedLoop(
            command.BoundaryMeters, levelElevationFeet, shortCurveToleranceFeet, out collapsedNearDuplicate);

    private static double Feet(double meters) => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

    private static double Meters(double feet) => feet * RevitLengthUnits.MetersPerFoot;

    /// <summary>The app's default floor type, else the first FloorType; Invalid if the model has none.</summary>
    private static ElementId ResolveFloorType(Document doc)
    {
        var defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType);
        if (defaultId != ElementId.InvalidElementId)
        {
            return defaultId;
        }

        // Returns InvalidElementId when the document holds no FloorType, which the create path
        // treats as a skip.
        return new FilteredElementCollector(doc).OfClass(typeof(FloorType)).FirstElementId();
    }

    /// <summary>
    /// Reports a structural role whose foundation category differs from the placed floor's type:
    /// a placed floor's category cannot change in place.
    /// </summary>
    private void ReportUnreachableRoleCategory(Document doc, FloorType current, CreateFloorCommand target)
    {
        if (string.IsNullOrEmpty(target.StructuralRole))
        {
            return;
        }

        bool wantedFoundation = FloorStructuralRoleMapping.ToNativeIntent(target.StructuralRole).Item2;
        if (wantedFoundation == current.IsFoundationSlab)
        {
            return;
        }

        // Without any foundation-slab type in the document there is no category to move to.
        if (wantedFoundation && !DocumentHasFoundationSlabType(doc))
        {
            return;
        }

        var wantedCategory = wantedFoundation ? "OST_StructuralFoundation" : "OST_Floors";
        _log.Warning(
            "forward apply: floor {Floor} role '{Role}' wants category {Wanted}, but a placed floor's category cannot change in place; the FennoRa_FloorStructuralRole carrier still round-trips it",
            target.SourceName, target.StructuralRole, wantedCategory);
        _inapplicableIntents?.Report(new InapplicableIntent(
            target.SourceName,
            "structural_role.category",
            target.StructuralRole!,
            current.IsFoundationSlab ? "OST_StructuralFoundation" : "OST_Floors",
            "Revit refuses a cross-category type change on a placed floor, so this slab keeps its " +
            "current category and the stock IFC exporter will derive IfcSlab.PredefinedType from it. " +
            "The FennoRa_FloorStructuralRole carrier is correct, so the DSL round trip is unaffected; " +
            "delete and re-create the slab to move it to " + wantedCategory + ".",
            "low",
            null,
            null,
            null));
    }

    /// <summary>True when the document has any foundation-slab FloorType.</summary>
    private static bool DocumentHasFoundationSlabType(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(FloorType))
            .Cast<FloorType>()
            .Any(t => t.IsFoundationSlab);

    /// <summary>
    /// The first foundation-slab type for a foundation role, else the document's default floor
    /// type.
    /// </summary>
    private static ElementId ResolveBaseFloorType(Document doc, CreateFloorCommand command)
    {
        // For a foundation role the first foundation-slab type in collector order is taken;
        // without one the ordinary default applies.
        if (FloorStructuralRoleMapping.ToNativeIntent(command.StructuralRole).Item2)
        {
            var foundation = new FilteredElementCollector(doc).OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .FirstOrDefault(t => t.IsFoundationSlab);
            if (foundation is not null)
            {
                return foundation.Id;
            }
        }

        return ResolveFloorType(doc);
    }

    /// <summary>
    /// Resolves the floor type for the command's thickness from the base type: keeps a matching
    /// type or mints a copy.
    /// </summary>
    private HostTypeChoice ResolveFloorTypeForThickness(
        Document doc,
        ElementId baseTypeId,
        CreateFloorCommand command,
        CoreBoundaryPlan? lastWritten)
    {
        var baseType = doc.GetElement(baseTypeId) as FloorType;
        if (baseType is null)
        {
            // A base id that is not a FloorType is kept unchanged and no type is minted.
            return HostTypeChoice.Kept(baseTypeId);
        }

        return RevitHostTypeMinter.ResolveForThickness<FloorType>(
            doc, baseType, "Floor", baseType.IsFoundationSlab ? "Foundation" : string.Empty,
            command, lastWritten, _log, _inapplicableIntents, null);
    }

    /// <summary>
    /// The last-written boundary for this command, checked against the live type of
    /// <paramref name="placedFloor"/> when given; null re-derives it.
    /// </summary>
    private static CoreBoundaryPlan? LastWrittenBoundary(
        Document doc,
        CreateFloorCommand target,
        UpdateContext context,
        Floor? placedFloor = null)
        => RevitAddin.Core.CoreBoundaryApplication.LastWrittenBoundary(
            target,
            context,
            RevitAddin.Core.CoreBoundaryYearLimits.TryParseYear(doc.Application.VersionNumber),
            RevitCompoundStructureRebuilder.OwnedLiveBoundaryOfTypeOf(
                doc, context, placedFloor, target.Layers));
}
