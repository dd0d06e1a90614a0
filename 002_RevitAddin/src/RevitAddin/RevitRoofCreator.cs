using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Creates and updates roofs from a <see cref="CreateRoofCommand"/>: a footprint <c>RoofBase</c>
/// (a <c>FootPrintRoof</c>) on the nearest Level, over the command's cleaned boundary
/// (metres → feet), with per-edge slopes, base offset and host type; and writes a placed roof's
/// owned fields in place.
/// </summary>
public sealed class RevitRoofCreator
{
    public RevitRoofCreator(ILogger log, IInapplicableIntentSink? divergences = null)
    {
        // A null logger fails at construction, while the divergence sink may be null and every
        // report is then skipped.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _divergences = divergences;
    }

    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _divergences;

    // The document new roofs are created in.
    private Autodesk.Revit.DB.Document? _activeDocument;

    public void SetActiveDocument(Autodesk.Revit.DB.Document document)
    {
        _activeDocument = document;
    }

    /// <summary>Creates the roof (a <c>FootPrintRoof</c>) from the boundary; returns its ElementId
    /// (<c>Id.Value</c>; 64-bit under Revit 2026), or null when there is no Level, no RoofType, or the
    /// boundary can't form a poly-loop.</summary>
    public long? CreateRoof(CreateRoofCommand command, UpdateContext context = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var doc = _activeDocument;
        // Without a document the roof is deferred, not reported as inapplicable.
        if (doc is null) { _log.Warning("forward apply: no active document; deferring roof {Roof}", command.SourceName); return null; }
        var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.LevelElevationMeters, command.LevelName);
        if (level is null) { _log.Warning("forward apply: no Level in document; skipping roof {Roof}", command.SourceName); return null; }
        // A framed roof takes the system Sloped Glazing type (its own curtain system, not the
        // basic compound-structure solid); an ordinary roof any basic roof system.
        var roofType = command.SlopedGlazing is null ? ResolveRoofType(doc)
            : RevitCreatorSupport.HostTypesOf(doc).All(typeof(RoofType)).OfType<RoofType>().FirstOrDefault(RevitRoofGlazing.IsGlazing);
        if (roofType is null)
        {
            // Only a framed roof reports the missing type as a divergence; a plain roof only logs
            // it.
            if (command.SlopedGlazing is not null)
            {
                _log.Warning("forward apply: noSlopedGlazingRoofType; the native Sloped Glazing system roof type is missing for {Roof}", command.SourceName);
                _divergences?.Report(new InapplicableIntent(command.SourceName, "family_type.sloped_glazing",
                    "framed sloped glazing", "missing system roof type",
                    "The project is missing a native Sloped Glazing system roof type to duplicate.",
                    "high", Missing: "sloped_glazing_roof_type"));
                return null;
            }
            _log.Warning("forward apply: no RoofType in document; skipping roof {Roof}", command.SourceName);
            return null;
        }

        CurveArray? footprint = null;
        try
        {
            // Only a framed roof gets the group. It spans the roof transaction and the later
            // construction transaction, and Assimilate merges them into one undo step. An early
            // return or exception disposes it without assimilating.
            using var group = command.SlopedGlazing is null ? null
                : RevitDocumentWriteGuard.NewTransactionGroup(doc,
                    FennoRaTransactionName.For(TransactionOp.Create, "Framed roof", command.SourceName));
            group?.Start();
            // strip the exact 3-D closing vertex before the tolerance cleanup; a collapsed non-adjacent
            // near-diagonal is then reported, never fragmented. Check the ORIGINAL feet points.
            IReadOnlyList<PointXY> rawRingFeet = BoundaryRing.WithoutExactClosingDuplicate(
                RevitCreatorSupport.ToFeetPoints(command.BoundaryMeters), doc.Application.ShortCurveTolerance);
            // Null means the cleaned ring has too few distinct vertices to bound a roof, and the
            // create is skipped.
            CleanedRing? cleaned = BoundaryRing.Clean(rawRingFeet, doc.Application.ShortCurveTolerance);
            if (cleaned is null) { _log.Warning("forward apply: roof {Roof} boundary is degenerate; skipping", command.SourceName); return null; }
            // The cleanup still went ahead; the collapse is only reported.
            if (cleaned.CollapsedNearDuplicate) RevitCreatorSupport.ReportRingCleanup(_divergences, command.SourceName, "roof");
            footprint = BuildFootprint(doc, cleaned.Vertices);
            var lastWrittenBoundary = CoreBoundaryApplication.LastWrittenBoundary(
                command, context, CoreBoundaryYearLimits.TryParseYear(doc.Application.VersionNumber),
                RevitCompoundStructureRebuilder.OwnedLiveBoundaryOfTypeOf(doc, context, element: null, command.Layers));
            using var transaction = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, "Roof", command.SourceName));
            transaction.Start();
            var transactionOptions = transaction.GetFailureHandlingOptions();
            // The failures preprocessor handles Revit warnings during the create. Clearing after
            // rollback keeps a failed create's messages from lingering.
            transactionOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
            transactionOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(transactionOptions);
            var choice = command.SlopedGlazing is null
                ? ResolveMintedRoofType(doc, roofType, command, lastWrittenBoundary)
                : HostTypeChoice.Adopted(RevitRoofGlazing.Resolve(doc, command).Id);
            // Falls back to the resolved base type when the chosen id is not a RoofType in this
            // document.
            var typeInTransaction = doc.GetElement(choice.TypeId) as RoofType ?? roofType;
            // A framed roof adopts the system Sloped Glazing sketch type — its OWN compound
            // structure, so FootPrintRoof creation builds the real pane/frame curtain system. A basic
            // compound-structure type builds an ordinary solid. (ADR 0022.)
            var sketchType = command.SlopedGlazing is not null
                ? RevitRoofGlazing.ResolveSketchType(doc)
                : (IsBasicRoofType(typeInTransaction) ? typeInTransaction : roofType);
            ModelCurveArray mapping = new();
            // The mapping holds one model curve per footprint curve in footprint order, so its
            // index is a CLEANED edge index. ApplyEdgeSlopes converts original indices into it.
            FootPrintRoof roof = doc.Create.NewFootPrintRoof(footprint, level, sketchType, out mapping);
            // Regenerates the new roof before its per-line slopes, offsets and parameters are
            // written.
            doc.Regenerate();
            ApplyEdgeSlopes(roof, mapping, command, cleaned.KeptIndices, rawRingFeet.Count);
            SetBaseOffset(doc, roof, command, context);
            // The structure type applies as an immediate roof change: the minted basic compound type,
            // or the matched named type's own layered construction.
            if (command.SlopedGlazing is null && sketchType.Id != typeInTransaction.Id
                && !TryRetypeOntoNamedType(roof, typeInTransaction, command))
                choice = HostTypeChoice.Kept(sketchType.Id);
            // Only basic roofs are stamped here; a framed roof is stamped in
            // ApplyGlazingConstruction after its type change.
            if (command.SlopedGlazing is null) RevitHostTypeProvenance.StampAssignment(roof, command);
            RevitFireRating.ApplyRequired(roof, command, _divergences);
            var status = transaction.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning("forward apply: roof {Roof} not committed (status={Status})", command.SourceName, status);
                return null;
            }

            // The frame is merged after the layered construction settles (ADR 0022).
            if (command.SlopedGlazing is not null)
                ApplyGlazingConstruction(roof, typeInTransaction, command);

            group?.Assimilate();
            RevitHostTypeMinter.ReportPlacedStructure(doc, choice, command, lastWrittenBoundary, _divergences);
            ReportThicknessOutcome(doc, roof, command);
            return roof.Id.Value;
        }
        catch (Exception ex)
        {
            // The minted framed type was created and saved in its own transaction before the roof;
            // when the roof verb fails it would survive as an orphan — purge it.
            if (command.SlopedGlazing is not null) RevitCreatorSupport.InvalidateTypes();
            // level and roofType are non-null here because the try is entered only after both
            // checks.
            string paramName = (ex is Autodesk.Revit.Exceptions.ArgumentException argEx) ? (argEx.ParamName ?? "(null)") : "(n/a)";
            // NaN when the exception came before BuildFootprint or the footprint is empty.
            double z0 = footprint is { Size: > 0 } ? footprint[0].GetEndPoint(0).Z : double.NaN;
            int levelPlanViews = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Count(v => !v.IsTemplate && v.GenLevel is not null && v.GenLevel.Id == level.Id);
            _log.Error(ex, "forward apply: NewFootPrintRoof failed for {Roof} exType={ExType} paramName={Param} level={Level}(#{LevelId}) roofType={Type}(#{TypeId}/{Family}) footprintEdges={Edges} footprintZ={FootZ} levelPlanViews={Plans} activeView={View}({ViewType})",
                command.SourceName, ex.GetType().FullName, paramName, level.Name, level.Id.Value,
                roofType.Name, roofType.Id.Value, roofType.FamilyName, footprint?.Size ?? 0, z0, levelPlanViews,
                doc.ActiveView?.Name ?? "(none)", doc.ActiveView?.ViewType);
            _divergences?.Report(new InapplicableIntent(command.SourceName, "geometry", "footprint roof", "(create failed)", $"could not create footprint roof: {ex.Message}", "high"));
            return null;
        }
    }

    private static void SetBaseOffset(Autodesk.Revit.DB.Document doc, FootPrintRoof roof, CreateRoofCommand command, UpdateContext context)
    {
        long? replacedId = context.ReplacedElementId;
        // The current offset is read only when this create replaces an existing RoofBase whose
        // offset parameter stores a double. Otherwise it is null.
        double? currentBase = replacedId is { } existingId
            ? (double?)(doc.GetElement(new ElementId(existingId)) is RoofBase existing
                && existing.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM) is { StorageType: StorageType.Double } baseParam
                    ? baseParam.AsDouble() : null)
            : null;
        // An unanswered base offset does not erase an existing offset (ADR 0020).
        var baseFeet = command.RetainedBaseOffsetFeet(currentBase)
            ?? RevitCreatorSupport.Feet(command.BaseOffsetMeters);
        // A zero offset leaves the new roof's default offset untouched.
        if (baseFeet == 0.0) return;
        if (roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM) is { IsReadOnly: false, StorageType: StorageType.Double } offsetParam)
            offsetParam.Set(baseFeet);
    }

    private HostTypeChoice ResolveMintedRoofType(Autodesk.Revit.DB.Document doc, RoofType baseRoofType,
        CreateRoofCommand command, CoreBoundaryPlan? lastWritten)
    {
        // Roofs carry no type-mark policy.
        return RevitHostTypeMinter.ResolveForThickness(doc, baseRoofType, "Roof", string.Empty,
            command, lastWritten, _log, _divergences);
    }

    /// <summary>Changes the roof onto a MATCHED named type whose own layered construction carries the
    /// requested thickness (ADR 0025). A refused change keeps the base type and is reported.</summary>
    private bool TryRetypeOntoNamedType(RoofBase roof, RoofType named, CreateRoofCommand command)
    {
        try
        {
            roof.ChangeTypeId(named.Id);
            return true;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException exception)
        {
            _log.Warning(exception, "forward apply: roof {Roof} could not take its type {Type}; it keeps the base type",
                command.SourceName, named.Name);
            _divergences?.Report(new InapplicableIntent(command.SourceName, "family_type",
                named.Name, roof.Name,
                $"Revit refused placing the roof on {named.Name}: {exception.Message}",
                "high"));
            return false;
        }
    }

    /// <summary>The Revit roof's CURRENT state for the update diff (ADR 0020).</summary>
    public static RoofLive ReadLive(Autodesk.Revit.DB.Document doc, RoofBase roof, CreateRoofCommand target,
        UpdateContext context)
    {
        var pinned = roof.Pinned;
        IReadOnlyList<PointXYZ>? ring = roof is FootPrintRoof fp
            ? RevitSketchRewrite.ReadSingleLoop(RevitSketchRewrite.SketchOf(fp))
            : null;
        var tolerance = doc.Application.ShortCurveTolerance;
        var level = RevitCreatorSupport.LevelIdOrNull(BaseLevelId(roof));
        var levelCandidates = RevitCreatorSupport.LevelCandidatesOf(doc);

        var baseParam = roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
        double? baseOffset = baseParam is { StorageType: StorageType.Double }
            ? RevitCreatorSupport.Meters(baseParam.AsDouble())
            : null;
        var glazingType = GlazingTypeMatch(roof, target, context);
        var fireRating = RevitFireRating.ReadOf(roof);
        // Per-edge record, falling back to the last-written command for legacy records without
        // per-edge fields — the non-local-first reconciliation chain for roofs (ADR 0020 discipline).
        var plateOffsets = ReadPlateOffsets(doc, roof, target);
        // Fall back to the last-written command only when the target's edges give no exact
        // correspondence. The slope and station reads below follow the same chain.
        plateOffsets ??= ((context.LastWritten as CreateRoofCommand) is { } written
            ? ReadPlateOffsets(doc, roof, written) : null);
        var slopedEdges = ReadSlopedEdges(doc, roof, target);
        slopedEdges ??= ((context.LastWritten as CreateRoofCommand) is { } writtenForSlopes
            ? ReadSlopedEdges(doc, roof, writtenForSlopes) : null);
        var glazingStations = RevitRoofGlazing.ReadStations(roof, target);
        glazingStations ??= ((context.LastWritten as CreateRoofCommand) is { } writtenStations
            ? RevitRoofGlazing.ReadStations(roof, writtenStations) : null);
        return new RoofLive(pinned, ring, tolerance, level, levelCandidates, baseOffset, glazingType,
            fireRating, plateOffsets, slopedEdges, glazingStations);
    }

    /// <summary>Writes the roof's owned fields IN PLACE (ADR 0020): level reassignment, base offset,
    /// per-edge slopes and plate offsets, retype, glazing grid, fire rating.</summary>
    public bool WriteInPlace(Autodesk.Revit.DB.Document doc, RoofBase roof, CreateRoofCommand target,
        UpdateContext context, IReadOnlyList<ElementField> fields)
    {
        // A reshape throws instead of returning false; the caller's plan is expected to have
        // routed it to a rebuild.
        if (fields.Contains(ElementField.Reshape))
            throw new InvalidOperationException(
                $"roof '{target.SourceName}': a footprint roof's sketch cannot be edited in place; the update plan rebuilds it");
        // The && chain short-circuits, so the first refused field stops the later ones from being
        // attempted.
        var ok = (!fields.Contains(ElementField.LevelId)
                  || RevitInPlaceWrite.SetLevel(roof, BuiltInParameter.ROOF_CONSTRAINT_LEVEL_PARAM,
                      RevitCreatorSupport.ResolveNearestLevel(doc, target.LevelElevationMeters, target.LevelName),
                      "Roof", target.SourceName)) &&
                 (!fields.Contains(ElementField.BaseOffset)
                  || RevitInPlaceWrite.SetLength(roof, BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM,
                      target.BaseOffsetMeters, "Roof", target.SourceName)) &&
                 (!fields.Any(f => f == ElementField.RoofPlateOffsets || f == ElementField.RoofSlopedEdges)
                  || WriteEdges(doc, roof, target, fields.Contains(ElementField.RoofSlopedEdges),
                      fields.Contains(ElementField.RoofPlateOffsets))) &&
                 (!fields.Contains(ElementField.RoofType) || Retype(doc, roof, target, context)) &&
                 (!fields.Contains(ElementField.GlazingGrid) || WriteGlazingGrid(doc, roof, target)) &&
                 (!fields.Contains(ElementField.FireRating) || RevitFireRating.Write(roof, target, _divergences));
        _log.Write(ok ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Warning,
            "forward apply: roof ElementId={Id} ({Roof}) {Fields} in place: {Outcome}",
            roof.Id.Value, target.SourceName, string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            ok ? "written" : "refused");
        return ok;
    }

    // The roof's base level from its level parameter; falls back to the element's LevelId when the
    // parameter is missing or invalid.
    private static ElementId? BaseLevelId(RoofBase roof)
    {
        var level = roof.get_Parameter(BuiltInParameter.ROOF_CONSTRAINT_LEVEL_PARAM)?.AsElementId();
        // A missing or invalid parameter value falls back to the element's LevelId.
        return level is not null && level != ElementId.InvalidElementId ? level : roof.LevelId;
    }

    private void ReportThicknessOutcome(Autodesk.Revit.DB.Document doc, RoofBase roof, CreateRoofCommand command)
    {
        var actual = new RevitPlacedHostTypeReader(doc).TryGetCompoundWidthMeters(roof.Id.Value);
        // With no requested thickness, 0 is passed as the requested width.
        var requested = command.ThicknessMeters > 0
            ? CompoundStructurePlan.BuildableWidthMeters(command.Layers, command.ThicknessMeters) : 0;
        HostThicknessReport.Report(_divergences, command.SourceName, "roof", requested, actual,
            0.001, "thickness");
    }

    /// <summary>Reassigns the roof's edge-slopes to line up with
    /// <paramref name="command"/>'s <see cref="CreateRoofCommand.EdgeSlopes"/>. Sketch lines correspond to
    /// the BOUNDARY's edges by position in the ORIGINAL boundary ring — but the SHORT tolerance cleanup drops degenerate
    /// segments, so the mapping returned by <c>doc.Create.NewFootPrintRoof</c> places each KEPT line by its
    /// ORIGINAL edge index. <paramref name="keptIndices"/> carries, for each kept line (in mapping's order),
    /// the original edge index it was created from; <paramref name="originalVertexCount"/> is the ring size
    /// BEFORE cleanup. Edge-slopes addressed to REMOVED edges are reported as
    /// divergences rather than silently dropping their slope. A slope value of 0.0 is degenerate (vertical
    /// run) — skips with a warning. Never throws on a degenerate value.</summary>
    private void ApplyEdgeSlopes(FootPrintRoof roof, ModelCurveArray mapping, CreateRoofCommand command,
        IReadOnlyList<int> keptIndices, int originalVertexCount)
    {
        foreach (var spec in command.EdgeSlopes)
        {
            if (!spec.DefinesSlope) continue;
            // A closed ring has as many edges as vertices, so valid indices run from 0 to
            // originalVertexCount - 1 of the ring before cleanup.
            if (spec.EdgeIndex < 0 || spec.EdgeIndex >= originalVertexCount)
            {
                _log.Warning("forward apply: roof {Roof} edge_index={Index} out of range (boundary edges={Count}); skipping",
                    command.SourceName, spec.EdgeIndex, originalVertexCount);
                continue;
            }

            // For example, with 5 original vertices where edge 2 was dropped, original edge 3 maps
            // to mapping index 2 and edge 2 yields null.
            var realigned = BoundaryRing.RemapEdgeIndex(spec.EdgeIndex, keptIndices, originalVertexCount);
            if (realigned is null)
            {
                _log.Warning("forward apply: roof {Roof} edge_index={Index} was removed by ShortCurveTolerance cleanup; slope not applied",
                    command.SourceName, spec.EdgeIndex);
                _divergences?.Report(new InapplicableIntent(
                    command.SourceName, "slope", $"edge[{spec.EdgeIndex}] rise/run",
                    "(edge removed by ShortCurveTolerance cleanup)",
                    "the sloped edge was shorter than Revit's ShortCurveTolerance and was removed; slope not applied (see #588)",
                    "low"));
                continue;
            }

            var curveIndex = realigned.Value;
            // Guards against a remapped index beyond the curves the roof was actually created
            // with.
            if (curveIndex < 0 || curveIndex >= mapping.Size)
            {
                _log.Warning("forward apply: roof {Roof} realigned edge_index={Index} out of range (mapping.Size={Size}); skipping",
                    command.SourceName, curveIndex, mapping.Size);
                continue;
            }

            // A zero ratio is rejected before any line is touched, so the edge keeps its
            // non-sloped default.
            if (spec.SlopeRatio == 0.0)
            {
                _log.Warning("forward apply: roof {Roof} edge_index={Index} has DefinesSlope=true but SlopeRatio=0 (degenerate); reporting divergence",
                    command.SourceName, spec.EdgeIndex);
                _divergences?.Report(new InapplicableIntent(
                    command.SourceName, "slope", $"edge[{spec.EdgeIndex}] rise/run",
                    "0.0 (degenerate)",
                    "edge slope is zero-run (vertical or invalid); slope not applied",
                    "high"));
                continue;
            }

            var line = mapping[curveIndex];
            roof.set_DefinesSlope(line, true);
            roof.set_SlopeAngle(line, spec.SlopeRatio);
            // A zero plate offset is not written, leaving the line at its creation default.
            if (spec.PlateOffsetFromBaseMeters != 0)
                roof.set_Offset(line, RevitCreatorSupport.Feet(spec.PlateOffsetFromBaseMeters));
        }
    }

    private static CurveArray BuildFootprint(Autodesk.Revit.DB.Document doc, IReadOnlyList<PointXY> cleanedRingFeet)
    {
        var array = doc.Application.Create.NewCurveArray();
        for (var i = 0; i < cleanedRingFeet.Count; i++)
        {
            var v = cleanedRingFeet[i];
            // The modulo wraps the last vertex back to the first, so n vertices give n lines. For
            // 4 vertices the last line runs v3 → v0.
            var next = cleanedRingFeet[(i + 1) % cleanedRingFeet.Count];
            // The footprint is flat at Z 0, and the base offset is set on the roof afterwards.
            array.Append(Line.CreateBound(new XYZ(v.X, v.Y, 0), new XYZ(next.X, next.Y, 0)));
        }

        return array;
    }

    private static RoofType? ResolveRoofType(Autodesk.Revit.DB.Document doc)
    {
        // The project's default roof type first when it is basic; otherwise the first basic roof
        // type the collector finds.
        var defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.TypeRoof);
        // The project default is used only when it is basic; a non-basic default falls through to
        // the first basic type found.
        if (defaultId != ElementId.InvalidElementId
            && doc.GetElement(defaultId) is RoofType defaultType && IsBasicRoofType(defaultType))
            return defaultType;
        return new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>()
            .FirstOrDefault(IsBasicRoofType);
    }

    // A roof type counts as basic when it has a measurable compound thickness.
    private static bool IsBasicRoofType(RoofType roofType) =>
        RevitHostTypeMinter.HasMeasurableThickness(roofType);

    /// <summary>Puts the committed roof onto its framed glazing type in its own transaction, stamps the
    /// type assignment and then settles the glazing (ADR 0022). Throws when Revit does not commit the
    /// type change.</summary>
    private static void ApplyGlazingConstruction(FootPrintRoof roof, RoofType type, CreateRoofCommand command)
    {
        using var transaction = RevitDocumentWriteGuard.NewTransaction(roof.Document,
            FennoRaTransactionName.For(TransactionOp.Update, "Roof construction", command.SourceName));
        transaction.Start();
        // A type CHANGE rebuilds the roof's profile and model curves; its structural detail is
        // suppressed so the change is not rolled back.
        RevitInPlaceWrite.Suppress(transaction);
        roof.ChangeTypeId(type.Id);
        RevitHostTypeProvenance.StampAssignment(roof, command);
        // This throw reaches CreateRoof's catch, which reports a create failure and returns null
        // even though the roof transaction already committed.
        if (transaction.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit did not commit the roof construction.");

        // Merged AFTER the layered construction settles (ADR 0022).
        RevitRoofGlazing.SettleCommittedRoof(roof, command);
    }

    /// <summary>Applies the roof's host-TYPE change in place: basic roofs change through the shared
    /// retype; framed roofs move onto the system type in one transaction, first dropping a measured
    /// grid the new target no longer uses. Returns <c>true</c> when the type is applied.</summary>
    private bool Retype(Autodesk.Revit.DB.Document doc, RoofBase roof, CreateRoofCommand target,
        UpdateContext context)
    {
        if (target.SlopedGlazing is not null)
        {
            using var transaction = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Update, "Roof", target.SourceName));
            transaction.Start();
            // A type CHANGE rebuilds the roof's profile and model curves; escalating the inner
            // structural detail to errors would roll it back as "not committed".
            RevitInPlaceWrite.Suppress(transaction);
            // Moving off a measured grid first puts the roof on a variant of the target with no
            // U/V spacing. It then regenerates so CurtainGrids reflects that interim type, and
            // deletes the grid lines still on the roof before the final retype.
            if (!target.UsesMeasuredGlazingGrid
                && context.LastWritten is CreateRoofCommand { UsesMeasuredGlazingGrid: true } measuredGrid
                && roof is FootPrintRoof oldMeasuredRoof)
            {
                roof.ChangeTypeId(RevitRoofGlazing
                    .Resolve(doc, target, target.SlopedGlazing with { USpacingMeters = null, VSpacingMeters = null })
                    .Id);
                doc.Regenerate();
                var obsoleteGridLines = oldMeasuredRoof.CurtainGrids.Cast<CurtainGrid>()
                    .SelectMany(grid => grid.GetUGridLineIds().Concat(grid.GetVGridLineIds()))
                    .Distinct().ToArray();
                if (obsoleteGridLines.Length > 0) doc.Delete(obsoleteGridLines);
            }
            roof.ChangeTypeId(RevitRoofGlazing.Resolve(doc, target).Id);
            if (transaction.Commit() != TransactionStatus.Committed) return false;
            RevitRoofGlazing.SettleCommittedRoof((FootPrintRoof)roof, target);
            return true;
        }

        var outcome = RevitHostTypeMinter.RetypeInPlace(roof, "Roof", string.Empty, target,
            RevitHostTypeMinter.LastWrittenBoundary(roof, target, context),
            _log, _divergences, structureBase: ResolveRoofType(doc));
        // The thickness is reported only when the type actually changed.
        if (outcome == UpdateOutcome.Updated) ReportThicknessOutcome(doc, roof, target);
        // Unchanged counts as applied because the roof already carries the type.
        return outcome is UpdateOutcome.Updated or UpdateOutcome.Unchanged;
    }

    /// <summary>3-state type match: a plain roof delegates to the shared helper over ALL the
    /// document's roof types; framed roofs match the FRAME shape (ADR 0022).</summary>
    private static FieldMatch GlazingTypeMatch(RoofBase roof, CreateRoofCommand target, UpdateContext context)
    {
        // Plain target and plain last write: the shared match over all the document's host types.
        if (target.SlopedGlazing is null
            && (context.LastWritten as CreateRoofCommand)?.SlopedGlazing is null)
            return RevitHostTypeMinter.TypeMatch(roof, target, context,
                RevitCreatorSupport.HostTypesOf(roof.Document));
        // Plain target on a roof that is not on a glazing type: the same shared match.
        if (target.SlopedGlazing is null && !RevitRoofGlazing.IsGlazing(roof.RoofType))
            return RevitHostTypeMinter.TypeMatch(roof, target, context,
                RevitCreatorSupport.HostTypesOf(roof.Document));
        // A basic roof last written as a basic roof differs from a framed target whenever its own
        // type match is known.
        if (!RevitRoofGlazing.IsGlazing(roof.RoofType)
            && context.LastWritten is CreateRoofCommand { SlopedGlazing: null } basicWrite)
        {
            var basicMatch = RevitHostTypeMinter.TypeMatch(roof, basicWrite, context,
                RevitCreatorSupport.HostTypesOf(roof.Document));
            // Unknown from the basic match falls through to the frame checks instead of returning
            // Differs.
            if (basicMatch is FieldMatch.Matches or FieldMatch.Differs)
                return FieldMatch.Differs;
        }
        if (RevitRoofGlazing.FrameHolds(roof, target)) return FieldMatch.Matches;
        // When Revit does not show the last write and that write's frame does not hold either, the
        // state is unknown.
        if (!context.RevitShowsLastWrite
            && (context.LastWritten is not CreateRoofCommand written
                || !RevitRoofGlazing.FrameHolds(roof, written)))
            return FieldMatch.Unknown;
        // Revit shows the last write, or that write's frame still holds, so a frame that does not
        // hold for the target is a real difference.
        return FieldMatch.Differs;
    }

    /// <summary>Applies the roof's glazing grid as one committed edit, then requires the committed roof
    /// to carry its physical glazing volumes. <c>false</c> when the roof is not a footprint roof or the
    /// edit is not committed.</summary>
    private static bool WriteGlazingGrid(Autodesk.Revit.DB.Document document, RoofBase roof, CreateRoofCommand command)
    {
        // A roof that is not a footprint roof cannot carry the grid and is refused.
        if (roof is not FootPrintRoof footprint) return false;
        using var transaction = RevitDocumentWriteGuard.NewTransaction(document,
            FennoRaTransactionName.For(TransactionOp.Update, "Roof grid", command.SourceName));
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        RevitRoofGlazing.ApplyGrid(footprint, command);
        if (transaction.Commit() != TransactionStatus.Committed) return false;
        // Physical volumes are checked only after commit, on the settled roof.
        RevitRoofGlazing.RequirePhysicalVolumes(footprint, command);
        return true;
    }

    /// <summary>Reads the roof's PER-EDGE plate offsets as (original boundary edge index, offset from
    /// base metres) pairs via the sketch lines matched to the boundary (ADR 0020); only sloped lines
    /// report. <c>null</c> when the correspondence isn't exact.</summary>
    internal static IReadOnlyList<RoofEdgePlateOffset>? ReadPlateOffsets(Autodesk.Revit.DB.Document doc, RoofBase roof,
        CreateRoofCommand target)
    {
        if (roof is not FootPrintRoof footprint) return null;
        // Returns null, not a partial list, when any edge the target addresses has no matching
        // line.
        if (DesignEdgeLines(doc, footprint, target) is not { } lines
            || RoofPlateOffsets.Of(target).Any(edge => !lines.ContainsKey(edge.EdgeIndex)))
            return null;
        return lines
            .Where(line => footprint.get_DefinesSlope(line.Value))
            .Select(line => new RoofEdgePlateOffset(line.Key, RevitCreatorSupport.Meters(footprint.get_Offset(line.Value))))
            .OrderBy(edge => edge.EdgeIndex)
            .ToList();
    }

    private static bool SetPlateOffsets(Autodesk.Revit.DB.Document doc, FootPrintRoof footprint, CreateRoofCommand target)
    {
        if (DesignEdgeLines(doc, footprint, target) is not { } lines) return false;
        var edges = RoofPlateOffsets.Of(target);
        // Every target edge is checked before any offset is written, so a refusal leaves no
        // partial offsets.
        if (edges.Any(edge => !lines.TryGetValue(edge.EdgeIndex, out var line) || !footprint.get_DefinesSlope(line)))
            return false;
        foreach (var edge in edges)
            footprint.set_Offset(lines[edge.EdgeIndex], RevitCreatorSupport.Feet(edge.OffsetMeters));
        return true;
    }

    /// <summary>Maps each sketch line back to the original boundary edge it lies on (so stored
    /// per-edge values address the same intents). <c>null</c> when the roof has more than one
    /// profile; boundary edges without a matching line are left out.</summary>
    private static Dictionary<int, ModelCurve>? DesignEdgeLines(Autodesk.Revit.DB.Document doc, FootPrintRoof roof, CreateRoofCommand target)
    {
        var profiles = roof.GetProfiles();
        // Per-edge indices only address a single loop, so a roof with several profiles has no
        // correspondence.
        if (profiles.Size != 1) return null;
        var lines = profiles[0].Cast<ModelCurve>().ToList();
        var segments = lines.Select(line =>
            (Plan(line.GeometryCurve.GetEndPoint(0)), Plan(line.GeometryCurve.GetEndPoint(1)))).ToArray();
        var ring = BoundaryRing.WithoutExactClosingDuplicate(
            RevitCreatorSupport.ToFeetPoints(target.BoundaryMeters), doc.Application.ShortCurveTolerance);
        // 0.003280839895013123 is 1 mm in feet (0.001 / 0.3048), the match tolerance between
        // sketch-line endpoints and boundary vertices.
        var matches = RoofPlateOffsets.MatchEdges(ring, segments, 0.003280839895013123);
        return Enumerable.Range(0, matches.Length).Where(edge => matches[edge].HasValue)
            .ToDictionary(edge => edge, edge => lines[matches[edge]!.Value]);
    }

    private static PointXY Plan(XYZ point) => new(point.X, point.Y);

    /// <summary>The sketch lines carrying their own roof slope — the CHANGE-STATE primitive for
    /// per-edge slopes (ADR 0020). <c>null</c> when the line↔ring correspondence isn't exact.</summary>
    internal static IReadOnlyList<RoofSlopedEdge>? ReadSlopedEdges(Autodesk.Revit.DB.Document doc, RoofBase roof,
        CreateRoofCommand target)
    {
        if (roof is not FootPrintRoof footprint) return null;
        if (EveryLineOnOneDesignEdge(doc, footprint, target) is not { } lines) return null;
        return lines
            .Where(line => footprint.get_DefinesSlope(line.Value))
            .Select(line => new RoofSlopedEdge(line.Key, footprint.get_SlopeAngle(line.Value)))
            .OrderBy(edge => edge.EdgeIndex)
            .ToList();
    }

    /// <summary>Switches the roof's line-based per-edge data — <paramref name="slopes"/> and/or
    /// <paramref name="plateOffsets"/>, independently — as ONE transaction (ADR 0020). <c>false</c>
    /// (write refused) when the correspondence isn't exact.</summary>
    private static bool WriteEdges(Autodesk.Revit.DB.Document doc, RoofBase roof, CreateRoofCommand target,
        bool slopes, bool plateOffsets)
    {
        if (roof is not FootPrintRoof footprint) return false;
        using var transaction = RevitDocumentWriteGuard.NewTransaction(doc,
            FennoRaTransactionName.For(TransactionOp.Update, "Roof", target.SourceName));
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        // Slopes are written before plate offsets because SetPlateOffsets refuses any edge whose
        // line does not define a slope. A failure in either step stops the rest, and the rollback
        // undoes whatever the first step already changed.
        if ((slopes && !SetSlopedEdges(doc, footprint, target, plateOffsets))
            || (plateOffsets && !SetPlateOffsets(doc, footprint, target)))
        {
            transaction.RollBack();
            return false;
        }

        return transaction.Commit() == TransactionStatus.Committed;
    }

    /// <summary>Sets each sketch line's slope independently: wanted edges take their slope; an
    /// unwanted sloped edge loses its slope, its plate offset reset first when the offsets are being
    /// written. <c>false</c> when the correspondence isn't exact.</summary>
    private static bool SetSlopedEdges(Autodesk.Revit.DB.Document doc, FootPrintRoof footprint,
        CreateRoofCommand target, bool plateOffsets)
    {
        if (EveryLineOnOneDesignEdge(doc, footprint, target) is not { } lines) return false;
        var want = RoofSlopedEdges.Of(target).ToDictionary(edge => edge.EdgeIndex, edge => edge.RiseRun);
        foreach (var line in lines)
        {
            if (want.TryGetValue(line.Key, out var slope))
            {
                footprint.set_DefinesSlope(line.Value, true);
                footprint.set_SlopeAngle(line.Value, slope);
            }
            else if (footprint.get_DefinesSlope(line.Value))
            {
                // The offset is zeroed while the line still defines a slope, and only when offsets
                // are part of this write.
                if (plateOffsets) footprint.set_Offset(line.Value, 0);
                footprint.set_DefinesSlope(line.Value, false);
            }
        }

        return true;
    }

    /// <summary>Exact correspondence per line: every sketch line maps injectively onto one
    /// boundary edge and every line is covered. <c>null</c> otherwise.</summary>
    private static Dictionary<int, ModelCurve>? EveryLineOnOneDesignEdge(Autodesk.Revit.DB.Document doc, FootPrintRoof footprint, CreateRoofCommand target)
    {
        var lines = DesignEdgeLines(doc, footprint, target);
        // Exact means one dictionary entry per line in the single profile and no sketch line
        // claimed by two boundary edges.
        return lines is not null
            && lines.Count == footprint.GetProfiles()[0].Size
            && lines.Values.Select(line => line.Id).Distinct().Count() == lines.Count
            ? lines
            : null;
    }
}
