using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using Serilog;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace RevitAddin;

/// <summary>
/// Forward apply for elevators: creates the design's elevator as a
/// placed FamilyInstance, reads a placed elevator back for comparison and
/// writes its drifted fields in place.
/// Static resolution (<see cref="Choose"/>, <see cref="ResolveSymbol"/>) takes a
/// <see cref="CreateElevatorCommand"/>, so creation, reading and in-place writing
/// resolve the symbol through the same code.
/// </summary>
public sealed class RevitElevatorCreator(
    Serilog.ILogger log,
    IInapplicableIntentSink? inapplicableIntents = null)
{
    private const string Noun = "Elevator";
    private readonly ILogger _log = log ?? throw new ArgumentNullException(nameof(log));
    private readonly IInapplicableIntentSink? _inapplicableIntents = inapplicableIntents;
    private Document? _activeDocument;

    /// <summary>The host document batched lines create against.</summary>
    public void SetActiveDocument(Document document) => _activeDocument = document;

    /// <summary>
    /// Creates one elevator: a placed FamilyInstance of the authority's resolved
    /// symbol at the design's base level and origin.
    /// Commits its own transaction; returns the outcome.
    /// </summary>
    public CreateResult CreateElevator(CreateElevatorCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The document is read once here, so a later SetActiveDocument call does not change the
        // document this creation uses.
        Document? doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning(
                "forward apply: no active document; deferring elevator {Elevator}",
                command.SourceName);
            return CreateResult.Deferred;
        }

        // A null level means the document has no Level at all. The nearest-level lookup otherwise
        // always returns one.
        Level? level = RevitCreatorSupport.ResolveNearestLevel(
            doc, command.BaseElevationMeters, command.BaseLevelName);
        if (level is null)
        {
            _log.Warning(
                "forward apply: no Level in document; skipping elevator {Elevator}",
                command.SourceName);
            return CreateResult.Failed;
        }

        if (string.IsNullOrWhiteSpace(command.FamilyTypeName.Value)
            && !command.Family.IsEmpty)
        {
            // Only a family named and no type: resolution goes on, and a
            // family with several types is reported as ambiguous below.
        }
        else if (string.IsNullOrWhiteSpace(command.FamilyTypeName.Value))
        {
            // Neither a type nor a family is named, so there is nothing to resolve or load. The
            // outcome waits for the design to supply a value rather than for the user.
            _log.Warning(
                "forward apply: no elevator family_type is set on {Elevator}; " +
                "reporting cannot-apply and suspending until the design names " +
                "one — a family load cannot supply it",
                command.SourceName);
            _inapplicableIntents?.Report(
                ElevatorSymbolResolution.MissingFamilyIntent(command));
            return CreateResult.DeferredNeedsAuthoredValue;
        }

        // Ambiguity is checked before any symbol lookup, so a family with several types is never
        // placed with a default type.
        ComponentSymbolChoice<CategorizedSymbol> choice = Choose(doc, command);
        if (choice.AmbiguousTypes.Count > 0)
        {
            // Several loaded types and no name — the type decides its
            // geometry, so guessing one places the wrong elevator
            // confidently. Report the types so the check can refuse with
            // the named choice rather than leaving a silent gap.
            _log.Warning(
                "forward apply: family '{FamilyName}' has several types and {Elevator} " +
                "names none; suspending pending user input",
                command.Family.Value, command.SourceName);
            _inapplicableIntents?.Report(
                ComponentSymbolResolution.AmbiguousFamilyTypesIntent(
                    command.SourceName, command.Family, choice.AmbiguousTypes));
            return CreateResult.DeferredNeedsUserInput;
        }

        FamilySymbol? symbol = SymbolOf(doc, choice);
        if (symbol is null)
        {
            // No symbol resolves: tell the resolution whether the named
            // family is loaded at all, so the outcome says what is missing.
            bool familyLoaded = !command.Family.IsEmpty
                && RevitCreatorSupport.FamilySymbolsOf(doc)
                    .Any(s => s.Family.Name == command.Family.Value);
            (CreateResult result, InapplicableIntent? intent) =
                ElevatorSymbolResolution.Missing(command, familyLoaded);
            _log.Warning(
                "forward apply: no elevator family resolves '{Requested}' for {Elevator}; " +
                "reporting cannot-apply and suspending pending user input",
                LibraryFamilyLoading.Requested(command), command.SourceName);
            if (intent is not null)
            {
                _inapplicableIntents?.Report(intent);
            }

            return result;
        }

        PointXYZ origin = StructuralPlacement.Point(
            command.OriginXMeters, command.OriginYMeters, command.OriginZMeters);
        XYZ location = new(origin.X, origin.Y, origin.Z);

        try
        {
            FamilyInstance instance;
            using (Transaction tx = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName)))
            {
                tx.Start();
                // Suppression is scoped to this transaction.
                FailureHandlingOptions failOptions = tx.GetFailureHandlingOptions();
                // Apply failures are suppressed only for this transaction, and
                // clear-after-rollback drops any failures of a rolled-back commit instead of
                // posting them.
                failOptions.SetFailuresPreprocessor(
                    new RevitCreatorSupport.SuppressApplyFailures(null));
                failOptions.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(failOptions);

                // Revit will not place an inactive symbol, so it is activated inside the same
                // transaction as the placement.
                if (!symbol.IsActive)
                {
                    RevitNativePreservation.Activate(symbol);
                }

                instance = doc.Create.NewFamilyInstance(
                    location, symbol, level, StructuralType.NonStructural);

                // Failures can roll the commit back. A non-committed status is then treated as
                // Failed even though NewFamilyInstance returned an instance.
                TransactionStatus status = tx.Commit();
                if (status != TransactionStatus.Committed)
                {
                    _log.Warning(
                        "forward apply: elevator {Elevator} not committed (status={Status})",
                        command.SourceName, status);
                    return CreateResult.Failed;
                }
            }

            // This is reached only after a committed placement, and it clears any earlier
            // family_type cannot-apply finding for this source.
            _inapplicableIntents?.ReportClean(command.SourceName, "family_type");

            return CreateResult.Ok(instance.Id.Value);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the placement inside the transaction, becomes
            // Failed. The uncommitted transaction is rolled back when it is disposed.
            _log.Error(ex,
                "forward apply: elevator placement failed for {Elevator} (type={Type})",
                command.SourceName, LibraryFamilyLoading.Requested(command));
            return CreateResult.Failed;
        }
    }

    /// <summary>
    /// Reads the live state of a placed elevator for field comparison: pin,
    /// placement, category, level and its candidates, symbol, plus whether
    /// the type carries the target's own values.
    /// </summary>
    public static ElevatorLive ReadLive(
        Document doc, FamilyInstance cab, CreateElevatorCommand target)
    {
        LiveSymbol symbol = RevitFamilyParams.ToLiveSymbol(cab.Symbol);
        // One type count feeds both the hold check and the returned record, so the two never
        // disagree.
        int types = RevitFamilyCreator.DesignTypeCountOf(doc, cab.Symbol.Family);
        return new ElevatorLive(
            cab.Pinned,
            RevitPointPlacement.Read(cab),
            RevitPointPlacement.CategoryKindOf(cab),
            RevitCreatorSupport.LevelIdOrNull(cab.LevelId),
            RevitCreatorSupport.LevelCandidatesOf(doc),
            symbol,
            RevitFamilyCreator.DesignTypeInPlace(
                cab,
                ElevatorSymbolResolution.Holds(symbol, target, types),
                () => ResolveSymbol(doc, target)),
            types);
    }

    /// <summary>
    /// Writes a placed elevator's drifted fields in place: the level, the
    /// type, and the placement. Stops at the first refused write.
    /// </summary>
    public bool WriteInPlace(
        Document doc, FamilyInstance cab, CreateElevatorCommand target,
        IReadOnlyList<ElementField> fields)
    {
        // The && chain writes level, then type, then placement. A refused write skips every later
        // one, and a level that does not resolve is passed on as null. Placement has no field
        // guard here: MoveTo receives the whole field list.
        bool written =
            (!fields.Contains(ElementField.Level) ||
                RevitInPlaceWrite.SetLevel(
                    cab, BuiltInParameter.FAMILY_LEVEL_PARAM,
                    RevitCreatorSupport.ResolveNearestLevel(
                        doc, target.BaseElevationMeters, target.BaseLevelName),
                    Noun, target.SourceName)) &&
            (!fields.Contains(ElementField.Type) ||
                RevitInPlaceWrite.ChangeType(
                    doc, cab, () => ResolveSymbol(doc, target),
                    Noun, target.SourceName)) &&
            RevitPointPlacement.MoveTo(
                doc, cab, DesignPlacement.Of(target),
                fields, Noun, target.SourceName);
        _log.Debug(
            "forward apply: elevator ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            cab.Id.Value, target.SourceName,
            string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            written ? "written" : "refused");
        return written;
    }

    private static ComponentSymbolChoice<CategorizedSymbol> Choose(
        Document doc, CreateElevatorCommand command) =>
        HostTypeResolution.Choose(
            command.Authority, string.Empty, RevitFamilyCreator.LoadedTypesOf(doc),
            named => ElevatorSymbolResolution.Resolve(command, named));

    /// <summary>
    /// Creation, reading and in-place writing all go through this one resolver, so each of them
    /// lands on the same symbol for a given command.
    /// </summary>
    private static FamilySymbol? ResolveSymbol(Document doc, CreateElevatorCommand command) =>
        SymbolOf(doc, Choose(doc, command));

    private static FamilySymbol? SymbolOf(
        Document doc, ComponentSymbolChoice<CategorizedSymbol> choice) =>
        RevitFamilyCreator.SymbolOf(doc, choice);
}
