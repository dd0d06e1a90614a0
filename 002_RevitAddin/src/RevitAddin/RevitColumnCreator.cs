using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Serilog;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Column creation and modification, owning the kind -> placement-category mapping.
///
/// <para><b>Placement.</b> A column is placed at its BASE level, with the instance's
/// Base/Top Level and Offset parameters carrying the remaining height.</para>
///
/// <para><b>Column kind.</b> <c>kind=structural</c> prefers the Structural Columns
/// category and <c>kind=architectural</c> the Columns category. A column whose resolved
/// family sits in the other discipline's category is still placed, and the crossing is
/// reported as an inapplicable intent.</para>
/// </summary>
public sealed class RevitColumnCreator
{
    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    private Document? _activeDocument;
    // Noun for the transaction labels.
    private const string Noun = "Column";

    /// <summary>
    /// Reports a column whose resolved family sits in the other discipline's category
    /// than its authored kind; a column placed in its own category reports the kind clean.
    /// </summary>
    private void ReportCategoryCrossing(CreateColumnCommand command, FamilySymbol symbol,
        BuiltInCategory preferredCategory)
    {
        // A symbol with no category gives a null category, so it falls through to the clean report
        // rather than being flagged as a crossing.
        if (ResolvedCategoryOf(symbol) is { } placed && placed != preferredCategory)
        {
            var designKind = ColumnKindResolution.ToDslKind(command.ColumnKind);
            // The placed kind is taken as the opposite of the authored kind, not read from the
            // symbol's category. There are only two column categories, so a crossing can only land
            // in the other one.
            var placedKind = ColumnKindResolution.ToDslKind(Other(command.ColumnKind));
            // Naming either a family or a type counts as an authored identity. Only when neither
            // is named is the crossing blamed on the document lacking a family of the authored
            // kind.
            var authoredFamily = !command.Family.IsEmpty || !command.TypeName.IsEmpty;
            // With no family named, only the type name is shown, e.g. "W10x33" rather than " :
            // W10x33".
            var familyName = command.Family.IsEmpty
                ? command.TypeName.Value
                : command.Family.Value + " : " + command.TypeName.Value;
            var reason = authoredFamily
                ? $"The authored family '{familyName}' is a {placedKind} column family, " +
                  $"so the column was placed as {placedKind} even though the design says " +
                  $"kind={designKind}. Name a {designKind} column family, or " +
                  "change the column's kind in the design if the placed discipline is " +
                  "the intended one."
                : $"No {designKind} column family is loaded in this document, so " +
                  $"the column was placed as {placedKind}. " +
                  $"Load a {designKind} column family (Insert -> Load Family) and re-apply, " +
                  "or change the column's kind in the design if the placed discipline is " +
                  "the intended one.";
            _log.Warning(
                "forward apply: column {Column} authored kind={Authored} but resolved a {Placed} column family (authored_identity={AuthoredIdentity}); placed it as {Placed}",
                command.SourceName, designKind, placedKind, authoredFamily);
            _inapplicableIntents?.Report(new InapplicableIntent(
                command.SourceName, "kind", designKind, placedKind, reason, "high"));
            return;
        }
        _inapplicableIntents?.ReportClean(command.SourceName, "kind");
    }

    /// <summary>Wires the shared logger the column creator reports missing families and partial writes through.</summary>
    public RevitColumnCreator(ILogger log, IInapplicableIntentSink? inapplicableIntents = null)
    {
        // The logger is required. The sink is optional; when it is null, every finding is dropped
        // and only the log records it.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>Sets the document columns are created in.</summary>
    public void SetActiveDocument(Document document)
    {
        _activeDocument = document;
    }

    /// <summary>Renders the column and returns <see cref="CreateResult.Failed"/> when creation fails.</summary>
    public CreateResult CreateColumn(CreateColumnCommand command,
        Func<long, bool>? ownsLiveElement = null)
    {
        ArgumentNullException.ThrowIfNull(command);

        // Having no document yet is a deferral, not a failure, so the command can be retried once
        // a document is set.
        if (_activeDocument is not { } document)
        {
            _log.Warning("forward apply: no active document; deferring column {Column}", command.SourceName);
            return CreateResult.Deferred;
        }

        // A column is level-hosted: base at the level nearest its base elevation,
        // top at the level nearest its top elevation.
        var baseLevel = RevitCreatorSupport.ResolveNearestLevel(
            document, command.BaseElevationMeters, command.BaseLevelName);
        var topLevel = RevitCreatorSupport.ResolveNearestLevel(
            document, command.TopElevationMeters, command.TopLevelName);
        // Either level missing fails the column before any transaction is opened, so nothing is
        // written.
        if (baseLevel is null || topLevel is null)
        {
            _log.Warning("forward apply: no Level in document; skipping column {Column}", command.SourceName);
            return CreateResult.Failed;
        }

        var preferredCategory = CategoryFor(command.ColumnKind);
        var context = "column " + command.SourceName;
        var symbol = ResolveColumnSymbol(
            document, command, context,
            out var usedBlindFallback, out var resolvedKindDiverges,
            out var pendingMint, out var sizeSubstitution);
        // A resolved family whose kind diverges from the authored one is handled like no family at
        // all. An untyped I-section refusal takes precedence over the missing-family path.
        if (resolvedKindDiverges || symbol is null)
        {
            var sectionRefusal = StructuralSectionProof.UntypedISectionRefusal(
                command.SourceName, command.Family, command.TypeName, command.ISection,
                null, "create");
            if (sectionRefusal is not null)
                return CreateResult.HeldOutWith(sectionRefusal);
            return MissingFamily(document, command, resolvedKindDiverges);
        }
        RevitCreatorSupport.ReportArbitraryStructuralFamily(
            _inapplicableIntents, usedBlindFallback, command.SourceName, "column");
        var sizeReport = new RevitCreatorSupport.StructuralSizeReport(
            _inapplicableIntents, command.SourceName, "column",
            sizeSubstitution, true);
        // Kind findings are reported before placement. A later section refusal rolls back the
        // column but not this report.
        ReportCategoryCrossing(command, symbol, preferredCategory);
        var structuralType = StructuralTypeFor(symbol);
        _log.Debug("forward apply: column {Column} resolved {Family} : {Type} (category={Category}, structural_type={StructuralType})",
            command.SourceName, symbol.Family?.Name ?? "(none)", symbol.Name,
            symbol.Category?.Name ?? "(none)", structuralType);

        // Column footprint: the authored XY at the base level's elevation (project feet).
        var point = StructuralPlacement.PointAtLevel(
            command.LocationXMeters, command.LocationYMeters, RevitLevelElevation.ProjectFeet(baseLevel));
        var columnXyz = new XYZ(point.X, point.Y, point.Z);

        try
        {
            // The id function reads state set once the instance exists, so it is
            // passed lazily, not by value.
            long? createdColumnId = null;
            // Before NewFamilyInstance the id reads null. Failures are preprocessed at commit, by
            // which time the id is set, so joins involving the new column count as owned.
            var joinPolicy = RevitAddin.Core.JoinFailurePolicy.OwnedOrBeingCreated(
                ownsLiveElement ?? (static _ => false), () => createdColumnId);
            var joinSuppressor = RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(joinPolicy);
            FamilyInstance created;
            using (var columnTransaction = RevitDocumentWriteGuard.NewTransaction(document,
                RevitAddin.Core.FennoRaTransactionName.For(RevitAddin.Core.TransactionOp.Create, Noun, command.SourceName)))
            {
                columnTransaction.Start();
                var options = columnTransaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(joinSuppressor);
                // Failures are cleared after a rollback rather than posted, so a refused or failed
                // placement leaves no pending failure behind.
                options.SetClearAfterRollback(true);
                columnTransaction.SetFailureHandlingOptions(options);
                // The mint, if one is pending, runs inside this transaction, so a rollback
                // discards the minted type together with the column.
                var placedSymbol = RevitCreatorSupport.MintAndActivate(
                    document, symbol, pendingMint, in sizeReport, _log, context);
                // The instance is created on the base level only. The top level and both offsets
                // are set afterwards through parameters.
                created = document.Create.NewFamilyInstance(columnXyz, placedSymbol, baseLevel, structuralType);
                createdColumnId = created.Id.Value;
                RevitColumnSectionProof.SizeInstance(created, command);

                // Authored rotation about the column's own vertical axis.
                if (command.RotationZRadians != 0d)
                {
                    // The rotation axis is a unit-length vertical line through the insertion
                    // point, so the column spins in place without moving.
                    var axis = Line.CreateBound(columnXyz, columnXyz + XYZ.BasisZ);
                    ElementTransformUtils.RotateElement(document, created.Id, axis, command.RotationZRadians);
                }

                // Host the column on its base and top levels and carry the residual
                // vertical span in the instance's offset parameters.
                SetLevelParameter(created, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, baseLevel.Id);
                // Missing or read-only level and offset parameters are skipped silently here,
                // unlike the in-place path, where a missing offset fails the write.
                SetLevelParameter(created, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, topLevel.Id);
                SetOffsetParameter(created, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, command.BaseOffsetMeters);
                SetOffsetParameter(created, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, command.TopOffsetMeters);
                // The same offsets carried on the shared IFC carrier parameters.
                foreach (var write in RevitAddin.Core.ColumnIfcCarrierPlan.Writes(command.BaseOffsetMeters,
                    SharedParameterStamping.Read(created, "FennoRa_ColumnBaseOffset",
                        StorageType.Double), command.TopOffsetMeters,
                    SharedParameterStamping.Read(created, "FennoRa_ColumnTopOffset",
                        StorageType.Double)))
                    SharedParameterStamping.Write(created, write);

                // Fire rating and material are written inside the same transaction, so a section
                // refusal undoes them as well.
                RevitFireRating.ApplyRequired(created, command, _inapplicableIntents);
                RevitFramingMaterial.Place(document, created, placedSymbol,
                    RevitFramingMaterial.StatedMaterial.Of(command), _inapplicableIntents, _log);

                // The placed section must measure as authored; otherwise the placement
                // is rolled back rather than left committed.
                var sectionRefusal = RevitColumnSectionProof.CreateRefusal(
                    document, created, command, _inapplicableIntents);
                if (sectionRefusal is not null)
                {
                    // The names are read before the rollback, because the placed type may have
                    // been minted in this transaction and not survive it.
                    var familyName = placedSymbol.Family.Name;
                    var typeName = placedSymbol.Name;
                    columnTransaction.RollBack();
                    RevitCreatorSupport.InvalidateTypes();
                    _log.Warning("forward apply: column {Column} refused: '{Family} : {Type}' measured {Actual}, not {Requested}",
                        command.SourceName, familyName, typeName, sectionRefusal.Actual, sectionRefusal.Requested);
                    return CreateResult.HeldOutWith(sectionRefusal);
                }
                // A commit that does not reach Committed is treated as a join failure involving
                // elements this apply does not own. It is reported and returns Failed.
                var placementStatus = columnTransaction.Commit();
                if (placementStatus != TransactionStatus.Committed)
                {
                    joinSuppressor.ReportUnownedJoin(_inapplicableIntents, command.SourceName, "column", JoinBlockedOperation.Create);
                    _log.Warning("forward apply: column {Column} not committed (status={Status}; unowned elements at the join: {Unowned})",
                        command.SourceName, placementStatus,
                        string.Join(",", joinSuppressor.LastUnownedJoinElementIds));
                    RevitCreatorSupport.InvalidateTypes();
                    return CreateResult.Failed;
                }
            }
            // Family-type and join findings are cleared only after a successful commit, never on a
            // refused or failed placement.
            _inapplicableIntents?.ReportClean(command.SourceName, "family_type");
            _inapplicableIntents?.ReportClean(command.SourceName, "join");
            return CreateResult.Ok(created.Id.Value);
        }
        catch (Exception failureReport)
        {
            // Any exception maps to Failed. The using block has already disposed the transaction,
            // which rolls back an uncommitted one.
            _log.Error(failureReport, "forward apply: column creation failed for {Column}", command.SourceName);
            RevitCreatorSupport.InvalidateTypes();
            return CreateResult.Failed;
        }
    }

    /// <summary>
    /// The identity one column reads back as (<see cref="ColumnLive"/>): placement,
    /// kind, base and top levels, and base and top offsets. Null when the column's
    /// category is not a column category or it has no symbol.
    /// </summary>
    public static ColumnLive? ReadLive(Document doc, FamilyInstance column)
    {
        var kind = KindOf(column);
        var symbol = column.Symbol;
        // Null is returned when the category is not a column category or the symbol is missing.
        // Callers treat that as "not a column".
        if (kind is null || symbol is null) return null;

        return new ColumnLive(
            column.Pinned,
            RevitPointPlacement.Read(column),
            kind.Value,
            LevelIdOf(column, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM),
            LevelIdOf(column, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM),
            RevitCreatorSupport.LevelCandidatesOf(doc),
            OffsetMetersOf(column, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM),
            OffsetMetersOf(column, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM),
            RevitPlacedTypeStamp.Live(column, symbol),
            RevitFireRating.ReadOf(column),
            kind == ColumnKind.Structural ? RevitFramingMaterial.Read(column) : null);
    }

    /// <summary>
    /// Reconciliation: re-applies the levels, offsets, type, material, placement and fire
    /// rating of a column in place, so a matched column is never torn down and recreated.
    /// Returns false as soon as one write group fails.
    /// </summary>
    public bool WriteInPlace(
        Document doc,
        FamilyInstance column,
        CreateColumnCommand target,
        UpdateContext context,
        IReadOnlyList<ElementField> fields)
    {
        // The groups short-circuit in this order, and the first false stops the rest. Groups that
        // already committed their own transactions are not undone here. The section check runs
        // last, after any retype has changed the symbol.
        var written = RevitInPlaceWrite.SetLevels(column, LevelWrites(doc, target, fields),
                Noun, target.SourceName)
            && WriteOffsets(doc, column, target, fields)
            && (!fields.Contains(ElementField.FamilyType) || Retype(doc, column, target, context))
            && (!fields.Contains(ElementField.FramingMaterial)
                || RevitFramingMaterial.Write(doc, column, RevitFramingMaterial.StatedMaterial.Of(target, context.LastWritten),
                    _inapplicableIntents))
            && RevitPointPlacement.MoveTo(
                doc, column, DesignPlacement.Of(target), fields, Noun, target.SourceName)
            && (!fields.Contains(ElementField.FireRating)
                || RevitFireRating.Write(column, target, _inapplicableIntents))
            // A material-only write leaves the section alone.
            && ((fields is { Count: 1 } && fields[0] == ElementField.FramingMaterial)
                || VerifySection(doc, column, target,
                    resizeInstance: fields.Contains(ElementField.FamilyType)));
        _log.Debug("forward apply: column ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            column.Id.Value, target.SourceName, string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)), written ? "written" : "refused");
        return written;
    }

    /// <summary>
    /// The measured section of the (already retyped) column must become the authored one,
    /// in its own transaction. The instance is optionally resized and the verdict re-read;
    /// a refusal rolls this transaction back.
    /// </summary>
    private bool VerifySection(Document doc, FamilyInstance column, CreateColumnCommand target, bool resizeInstance)
    {
        // When no section size is authored (both dimensions zero or negative), there is nothing to
        // measure, so the check passes without a transaction.
        if (target.EffectiveSectionWidthMeters <= 0 && target.EffectiveSectionDepthMeters <= 0) return true;
        using var transaction = RevitDocumentWriteGuard.NewTransaction(doc, RevitAddin.Core.FennoRaTransactionName.For(RevitAddin.Core.TransactionOp.VerifyColumnSection, "Verify column section", target.SourceName));
        transaction.Start();
        // The instance is resized only when the type was just changed. Otherwise the existing
        // instance size is measured as it stands.
        if (resizeInstance) RevitColumnSectionProof.SizeInstance(column, target);
        if (RevitColumnSectionProof.Verify(doc, column, target, _inapplicableIntents))
            return transaction.Commit() == TransactionStatus.Committed;
        transaction.RollBack();
        return false;
    }

    /// <summary>
    /// Every column level write as (parameter, hosting level) pairs, base first.
    /// </summary>
    private static List<(BuiltInParameter which, Level? level)> LevelWrites(
        Document doc, CreateColumnCommand target, IReadOnlyList<ElementField> fields)
    {
        var writes = new List<(BuiltInParameter, Level?)>(2);
        if (fields.Contains(ElementField.BaseLevel))
            writes.Add((BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, RevitCreatorSupport.ResolveNearestLevel(doc,
                target.BaseElevationMeters, target.BaseLevelName)));
        if (fields.Contains(ElementField.TopLevel))
            writes.Add((BuiltInParameter.FAMILY_TOP_LEVEL_PARAM,
                RevitCreatorSupport.ResolveNearestLevel(doc, target.TopElevationMeters, target.TopLevelName)));
        return writes;
    }

    /// <summary>The two offset parameters a changed elevation drags, rewritten from this target.</summary>
    private static bool WriteOffsets(
        Document doc, FamilyInstance column, CreateColumnCommand target, IReadOnlyList<ElementField> fields)
    {
        double? baseOffset = fields.Contains(ElementField.BaseOffset) ? target.BaseOffsetMeters : null;
        double? topOffset = fields.Contains(ElementField.TopOffset) ? target.TopOffsetMeters : null;
        // When neither offset is requested, no transaction is opened at all.
        if (baseOffset is null && topOffset is null) return true;
        var transaction = RevitDocumentWriteGuard.NewTransaction(doc, RevitAddin.Core.FennoRaTransactionName.For(RevitAddin.Core.TransactionOp.ReconcileColumn, Noun, target.SourceName));
        try
        {
            transaction.Start();
            RevitInPlaceWrite.Suppress(transaction);
            // A failed base offset skips the top offset. The mirrored carrier values are still
            // written, but the transaction is not committed.
            var ok = SetOffset(column, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, baseOffset)
                && SetOffset(column, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, topOffset);
            // Mirror the offsets onto the shared IFC carrier parameters.
            foreach (var write in RevitAddin.Core.ColumnIfcCarrierPlan.Writes(baseOffset,
                SharedParameterStamping.Read(column, "FennoRa_ColumnBaseOffset",
                    StorageType.Double), topOffset,
                SharedParameterStamping.Read(column, "FennoRa_ColumnTopOffset",
                    StorageType.Double)))
                SharedParameterStamping.Write(column, write);
            // When the offsets fail or the commit is not reached, disposal in the finally block
            // rolls the started transaction back.
            return ok && transaction.Commit() == TransactionStatus.Committed;
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>Sets one offset in meters; true when there is nothing to write, false when the parameter is missing or read-only.</summary>
    private static bool SetOffset(FamilyInstance column, BuiltInParameter which, double? meters)
    {
        // A null offset means the field was not requested, so it counts as success.
        if (meters is not { } value) return true;
        Parameter? parameter = column.get_Parameter(which);
        if (parameter is null || parameter.IsReadOnly) return false;
        // Revit stores lengths internally in feet, so meters are converted before the set.
        return parameter.Set(RevitLengthUnits.ToFeet(value));
    }

    /// <summary>
    /// The retype granule of the in-place write: the instance is re-symboled to the
    /// target family/type, resolved the same way as at creation.
    /// </summary>
    private bool Retype(Document doc, FamilyInstance column, CreateColumnCommand target, UpdateContext written)
    {
        ElementId? before = RevitFramingMaterial.MaterialOf(column);
        // The material is captured before the retype so the stamp can compare the new type against
        // what the column carried before.
        Action<FamilySymbol> stamp = placed => RevitFramingMaterial.Retype(
            doc, column, placed, RevitFramingMaterial.StatedMaterial.Of(target, written.LastWritten),
            before, _inapplicableIntents, _log);
        var context = "column " + target.SourceName;
        var symbol = ResolveColumnSymbol(
            doc, target, context,
            out _, out var diverged, out var pendingMint, out var sizeSubstitution);
        if (diverged || symbol is null)
        {
            var sectionRefusal = StructuralSectionProof.UntypedISectionRefusal(target.SourceName, target.Family, target.TypeName, target.ISection, null, "family_type_size");
            if (sectionRefusal is not null)
            {
                _inapplicableIntents?.Report(sectionRefusal);
                return false;
            }
            ReportMissingFamily(target);
            return false;
        }
        var sizeReport = new RevitCreatorSupport.StructuralSizeReport(_inapplicableIntents,
            target.SourceName, "column", sizeSubstitution, true);
        // Minting is passed as a function, so a new type is created only when ChangeType actually
        // performs the change.
        return RevitInPlaceWrite.ChangeType(doc, column,
            () => RevitCreatorSupport.MintAndActivate(doc, symbol, pendingMint, in sizeReport, _log, context),
            Noun, target.SourceName, stamp, false, null);
    }

    /// <summary>Resolves the column symbol per command: round columns first, then the exact symbol, then the structural ladder; an own-family symbol wins.</summary>
    private FamilySymbol? ResolveColumnSymbol(
        Document doc, CreateColumnCommand command, string mintContext,
        out bool usedBlindFallback, out bool diverged,
        out RevitCreatorSupport.PendingSymbolMint? pendingMint, out SymbolSizeSubstitution? sizeSubstitution)
    {
        usedBlindFallback = false;
        diverged = false;
        pendingMint = null;
        sizeSubstitution = null;
        // Round columns short-circuit the rest of the resolution. When a mint is needed, candidate
        // bases are drawn only from Structural Columns symbols, whatever the authored kind.
        if (RevitFramingMaterial.ResolveRoundColumn(doc, command, _log) is { } roundResolution)
        {
            if (!roundResolution.MintRequired)
                return roundResolution.Symbol;
            var frameworkBases = RevitCreatorSupport.FamilySymbolsOf(doc)
                .Where(candidate => candidate.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns)
                .ToArray();
            return RevitCreatorSupport.ResolveMintPlan(roundResolution.Symbol, frameworkBases,
                command.EffectiveSectionWidthMeters, command.EffectiveSectionDepthMeters, _log,
                mintContext, out pendingMint, out sizeSubstitution);
        }
        var preferred = CategoryFor(command.ColumnKind);
        var otherKind = CategoryFor(Other(command.ColumnKind));
        var resolved = RevitFramingMaterial.ExactSymbol(doc, command, _log);
        // The structural ladder runs only when no exact symbol matched. The other kind's category
        // is passed as a fallback, which is the source of the crossings reported later.
        if (resolved is null)
        {
            resolved = RevitCreatorSupport.ResolveStructuralSymbol(doc,
                preferred, command.Family.Value, command.TypeName.Value,
                command.EffectiveSectionWidthMeters, command.EffectiveSectionDepthMeters, _log, mintContext,
                out usedBlindFallback, out diverged, out pendingMint, out sizeSubstitution,
                otherKind, command.ISection, RevitFramingMaterial.ChoiceMaterialOf(command));
        }
        var symbol = resolved;
        // An own-family symbol replaces whatever the ladder chose and drops its blind-fallback
        // flag, pending mint and size substitution. The diverged flag is kept as the ladder set
        // it.
        var ownFamilySymbol = RevitFramingMaterial.OwnFamilyInsteadOf(doc, command, sizeSubstitution, _log);
        if (ownFamilySymbol is not null)
        {
            symbol = ownFamilySymbol;
            usedBlindFallback = false;
            pendingMint = null;
            sizeSubstitution = null;
        }
        return symbol;
    }

    /// <summary>
    /// No column family could be placed: decides between deferring for a missing family and
    /// deferring for user input, reporting the finding when there is one.
    /// </summary>
    private CreateResult MissingFamily(
        Document doc, CreateColumnCommand command, bool authoredIdentityMissing)
    {
        _log.Warning(
            "forward apply: no column family to place '{Family} : {Type}' for {Column}; deferring",
            command.Family.Value, command.TypeName.Value, command.SourceName);
        // The family counts as loaded only when the authored identity is missing, a family is
        // named, and some loaded symbol's family name matches it exactly.
        var familyLoaded = authoredIdentityMissing && !command.Family.IsEmpty
            && RevitCreatorSupport.FamilySymbolsOf(doc).Any(symbol => symbol.Family.Name == command.Family.Value);
        // The pair passed in is the default outcome. A missing authored identity needs user input
        // and carries a finding; otherwise the column defers for a missing family with no finding.
        var (result, finding) = LibraryFamilyMiss.Decide(command, familyLoaded,
            authoredIdentityMissing
                ? (CreateResult.DeferredNeedsUserInput, MissingFamilyFinding(command))
                : (CreateResult.DeferredMissingFamily, (InapplicableIntent?)null));
        if (finding is not null)
            _inapplicableIntents?.Report(finding);
        return result;
    }

    /// <summary>Reports an authored column family that is not loaded during an in-place retype.</summary>
    private void ReportMissingFamily(CreateColumnCommand command)
    {
        _log.Warning(
            "forward apply: authored column family '{Family} : {Type}' not loaded for {Column}; suspending pending user input",
            command.Family.Value, command.TypeName.Value, command.SourceName);
        _inapplicableIntents?.Report(MissingFamilyFinding(command));
    }

    /// <summary>The finding for an authored column family that is not loaded.</summary>
    private static InapplicableIntent MissingFamilyFinding(CreateColumnCommand command) =>
        new InapplicableIntent(
            command.SourceName, "family_type",
            command.Family.IsEmpty ? command.TypeName.Value : command.Family.Value + " : " + command.TypeName.Value,
            "(no column family placed)",
            StructuralSymbolResolution.MissingFamilyReason(command.Family.Value, command.TypeName.Value),
            "high");

    /// <summary>The column kind of a placed column by its category; null for any other category.</summary>
    private static ColumnKind? KindOf(FamilyInstance column) =>
        RevitTrackedFieldReader.CategoryOf(column) switch
        {
            BuiltInCategory.OST_StructuralColumns => ColumnKind.Structural,
            BuiltInCategory.OST_Columns => ColumnKind.Architectural,
            _ => null,
        };

    /// <summary>The level id a level parameter holds, or null.</summary>
    private static long? LevelIdOf(FamilyInstance column, BuiltInParameter which)
    {
        var parameter = column.get_Parameter(which);
        // The storage type is checked before reading, so a parameter of another type yields null
        // instead of a wrong value.
        if (parameter is null || parameter.StorageType != StorageType.ElementId)
            return null;
        return RevitCreatorSupport.LevelIdOrNull(parameter.AsElementId());
    }

    /// <summary>An offset parameter in meters, or null.</summary>
    private static double? OffsetMetersOf(FamilyInstance column, BuiltInParameter which)
    {
        var parameter = column.get_Parameter(which);
        if (parameter is null || parameter.StorageType != StorageType.Double)
            return null;
        return RevitLengthUnits.ToMeters(parameter.AsDouble());
    }

    /// <summary>Structural columns place as structural columns; everything else as non-structural.</summary>
    private static StructuralType StructuralTypeFor(FamilySymbol symbol) =>
        ResolvedCategoryOf(symbol) == BuiltInCategory.OST_StructuralColumns
            ? StructuralType.Column
            : StructuralType.NonStructural;

    private static BuiltInCategory? ResolvedCategoryOf(FamilySymbol symbol) =>
        symbol.Category is { } category ? (BuiltInCategory)category.Id.Value : null;

    /// <summary>
    /// Every kind other than Architectural maps to Structural Columns.
    /// </summary>
    private static BuiltInCategory CategoryFor(ColumnKind kind) =>
        kind == ColumnKind.Architectural
            ? BuiltInCategory.OST_Columns
            : BuiltInCategory.OST_StructuralColumns;

    private static ColumnKind Other(ColumnKind kind) =>
        kind == ColumnKind.Architectural ? ColumnKind.Structural : ColumnKind.Architectural;

    private static void SetLevelParameter(FamilyInstance instance, BuiltInParameter which, ElementId levelId)
    {
        var parameter = instance.get_Parameter(which);
        if (parameter is not null && !parameter.IsReadOnly)
            parameter.Set(levelId);
    }

    private static void SetOffsetParameter(FamilyInstance instance, BuiltInParameter which, double meters)
    {
        var parameter = instance.get_Parameter(which);
        if (parameter is not null && !parameter.IsReadOnly)
            parameter.Set(UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters));
    }
}
