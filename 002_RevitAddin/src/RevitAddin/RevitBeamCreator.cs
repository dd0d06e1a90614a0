/*
 * Turns a CreateBeamCommand into a structural framing FamilyInstance in the document last passed
 * to SetActiveDocument, and returns a CreateResult saying whether the beam was placed, deferred,
 * held out or failed. CreateBeam resolves a level and an axis, then chooses a framing symbol: the
 * exact match, the command's own family, or a library or backup symbol. Inside one transaction it
 * mints that symbol, places the instance and applies the reference level, end holds, section
 * placement, fire rating, usage and material. Intents that cannot be honoured go to the optional
 * sink; if SetActiveDocument was never called, every beam is deferred.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using Serilog;
using System;
using System.Linq;
using System.Text.Json;

namespace RevitAddin;

/// <summary>Creates structural framing beams in the active document.</summary>
public sealed class RevitBeamCreator
{
    private readonly ILogger _log;
    /// <summary>
    /// Optional; every report goes through ?., so a null sink silently drops findings.
    /// </summary>
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    /// <summary>
    /// Stays null until SetActiveDocument binds a document; CreateBeam then returns Deferred
    /// instead of Failed.
    /// </summary>
    private Document? _activeDocument;
    public RevitBeamCreator(ILogger log, IInapplicableIntentSink? inapplicableIntents = null)
    { _log = log ?? throw new ArgumentNullException(nameof(log)); _inapplicableIntents = inapplicableIntents; }

    /// <summary>The document of the forward apply currently running.</summary>
    public void SetActiveDocument(Document? document) => _activeDocument = document;

    public CreateResult CreateBeam(CreateBeamCommand command, FramingZJustification justification, bool hasPreviousElement = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        var doc = _activeDocument;  // the document this forward apply bound its service to
        if (doc is null) { _log.Warning("forward apply: no active document; deferring beam {Beam}", command.SourceName); return CreateResult.Deferred; }

        // Unlike a missing document, a null level is final, so the beam is Failed rather than
        // Deferred.
        var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.LevelElevationMeters, command.LevelName);
        if (level is null) { _log.Warning("forward apply: no Level in document; skipping beam {Beam}", command.SourceName); return CreateResult.Failed; }
        // The level's project elevation is read in feet and converted to meters, so the axis is
        // built in the same meter units as the command.
        var axis = FramingDesign.Of(command).Axis(RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)));
        // The kind is computed before the null test so the curve-inapplicable record can name the
        // requested kind even when no axis was built.
        var axisKind = ElementAxis.RequestedKind(axis, command.PointOnArcMeters, command.EllipseMeters);
        if (axis is not { } resolved)
        { ReportCurveInapplicable(command, axisKind, "the axis was refused before it reached Revit"); _log.Warning("forward apply: zero-length beam {Beam}; skipping", command.SourceName); return CreateResult.Failed; }

        var entity = "beam " + command.SourceName;
        // These locals are initialised because the ?? below skips ResolveStructuralSymbol when an
        // exact symbol exists, leaving the out values unassigned; in that case they stay false and
        // null.
        var exact = RevitFramingMaterial.ExactSymbol(doc, command, _log);
        var backupUsed = false;
        var librariesExhausted = false;
        RevitCreatorSupport.PendingSymbolMint? pendingSymbol = default;
        SymbolSizeSubstitution? substitution = default;
        var resolvedSymbol = exact ?? RevitCreatorSupport.ResolveStructuralSymbol(
            doc, BuiltInCategory.OST_StructuralFraming, command.Family.Value, command.TypeName.Value,
            command.CrossSectionWidthMeters, command.CrossSectionDepthMeters, _log, entity,
            out backupUsed, out librariesExhausted, out pendingSymbol, out substitution,
            requestedISection: command.ISection,
            material: RevitFramingMaterial.ChoiceMaterialOf(command));
        // An own-family symbol replaces any resolved one and clears the substitution, pending mint
        // and backup flag, so no later report describes the discarded choice.
        if (RevitFramingMaterial.OwnFamilyInsteadOf(doc, command, substitution, _log) is { } owned)
        {
            substitution = null;
            pendingSymbol = null;
            backupUsed = false;
            resolvedSymbol = owned;
        }
        // The own-family override does not reset this flag, and it is tested before the
        // null-symbol check, so an exhausted library search suspends the beam whatever symbol was
        // resolved.
        if (librariesExhausted) // suspend, pending the user's answer
        {
            _log.Warning("forward apply: authored structural family '{Family} : {Type}' not loaded for {Beam}; suspending pending user input", command.Family.Value, command.TypeName.Value, command.SourceName);
            // Decide receives whether a family of that name is already loaded and a default
            // outcome; Wait files whichever intent it picks and returns its result.
            return Wait(LibraryFamilyMiss.Decide(command, FamilyInProject(doc, command.Family),
                (CreateResult.DeferredNeedsUserInput, StructuralSymbolResolution.MissingFamilyIntent(
                    command.SourceName, command.Family, command.TypeName, "(no structural family placed)"))));
        }

        if (resolvedSymbol is null)
        {
            // A refusal from the typed I-section proof outranks deferral and is returned as held
            // out.
            if (StructuralSectionProof.UntypedISectionRefusal(command.SourceName, command.Family, command.TypeName, command.ISection, actual: null, "create") is { } refused) return CreateResult.HeldOutWith(refused);
            _log.Warning("forward apply: no structural framing family loaded; deferring beam {Beam}", command.SourceName);
            // Nothing was resolved here, so familyInProject is passed as false and the default
            // outcome carries no intent.
            return Wait(LibraryFamilyMiss.Decide(command, familyInProject: false,
                (CreateResult.DeferredMissingFamily, null)));
        }

        RevitCreatorSupport.ReportArbitraryStructuralFamily(_inapplicableIntents, backupUsed, command.SourceName, "structural framing");
        var sizeReport = new RevitCreatorSupport.StructuralSizeReport(_inapplicableIntents, command.SourceName, "structural framing", substitution, false);

        try
        {
            var curve = RevitCreatorSupport.ToRevitCurve(resolved);
            FamilyInstance instance;
            using (var trans = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Create, "Beam", command.SourceName)))
            {
                trans.Start();
                var failureOptions = trans.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
                failureOptions.SetClearAfterRollback(true);
                trans.SetFailureHandlingOptions(failureOptions);

                // Minting changes the document, so it must happen inside the started transaction;
                // an early return below leaves the using block without Commit, and disposing the
                // started transaction rolls back the minted symbol.
                var symbol = RevitCreatorSupport.MintAndActivate(doc, resolvedSymbol, pendingSymbol, sizeReport, _log, entity);
                // The authored symbol must carry the authored typed I-section.
                if (command.ISection is not null &&
                    StructuralSectionProof.UntypedISectionRefusal(command.SourceName, command.Family, command.TypeName, command.ISection, RevitFamilyParams.ToSymbolInfo(symbol), "create") is { } refused) return CreateResult.HeldOutWith(refused);
                // The instance is hosted on the resolved level and runs along the converted axis
                // curve.
                instance = doc.Create.NewFamilyInstance(curve, symbol, level, StructuralType.Beam);

                RevitFramingReferenceLevel.HoldOnCreate(instance, level, command.SourceName, _inapplicableIntents, _log);
                // Which ends are held depends on hasPreviousElement, so the same command can hold
                // different ends when another element precedes it.
                RevitFramingAxis.HoldEnds(instance, FramingEndJoins.RequiredEnds(command, hasPreviousElement), resolved);
                // A refusal here leaves without Commit, so the whole placement, including the
                // minted symbol, is rolled back.
                if (RevitFramingAxis.PlaceSection(instance, justification, resolved) is { } sectionAxisRefusal)
                {
                    _inapplicableIntents?.Report(FramingSectionAxis.PlacementFailedFinding(command.SourceName, sectionAxisRefusal));
                    _log.Warning("forward apply: beam {Beam} not placed: {Reason}", command.SourceName, sectionAxisRefusal);
                    // InvalidateTypes runs on every failure exit after the transaction began:
                    // here, after a failed commit and in the catch.
                    RevitCreatorSupport.InvalidateTypes();
                    return CreateResult.Failed;
                }
                RevitFireRating.ApplyRequired(instance, command, _inapplicableIntents);
                RevitFramingUsage.Apply(instance, command, _inapplicableIntents);
                RevitFramingMaterial.Place(doc, instance, symbol, RevitFramingMaterial.StatedMaterial.Of(command), _inapplicableIntents, _log);

                // Failures raised during commit go through the preprocessor installed above and
                // can end in a status other than Committed.
                var status = trans.Commit();
                if (status != TransactionStatus.Committed) { ReportCurveInapplicable(command, axisKind, RevitCreatorSupport.DescribeRollback(trans, status)); _log.Warning("forward apply: beam {Beam} not committed (status={Status})", command.SourceName, status); RevitCreatorSupport.InvalidateTypes(); return CreateResult.Failed; }
            }
            // Clean records are filed only after a successful commit, so a rolled-back beam never
            // reports its type, location line or justification as honoured.
            _inapplicableIntents?.ReportClean(command.SourceName, "family_type");
            _inapplicableIntents?.ReportClean(command.SourceName, "location_line");
            _inapplicableIntents?.ReportClean(command.SourceName, "z_justification");
            return CreateResult.Ok(instance.Id.Value);
        }
        catch (Exception ex)
        {
            // Any exception, including one from curve conversion or placement, is filed as a
            // curve-inapplicable finding with the exception message as the host's reason.
            ReportCurveInapplicable(command, axisKind, ex.Message);
            _log.Error(ex, "forward apply: beam creation failed for {Beam}", command.SourceName);
            RevitCreatorSupport.InvalidateTypes();
            return CreateResult.Failed;
        }
    }

    private CreateResult Wait((CreateResult Result, InapplicableIntent? Intent) decided)
    {
        if (decided.Intent is not null) _inapplicableIntents?.Report(decided.Intent);
        return decided.Result;
    }

    /// <summary>
    /// An empty name is never found; otherwise the family name must equal a loaded symbol's family
    /// name exactly, using ordinal string comparison.
    /// </summary>
    private static bool FamilyInProject(Document doc, RevitName family)
        => !family.IsEmpty && RevitCreatorSupport.FamilySymbolsOf(doc).Any(symbol => symbol.Family.Name == family.Value);

    /// <summary>Files the curve-inapplicable record when the host refused the placement. No-op when fine.</summary>
    private void ReportCurveInapplicable(CreateBeamCommand command, AxisKind axisKind, string hostReason)
    {
        // A null intent means the failure is not curve-related, so nothing is filed.
        if (ForwardTranslator.BeamCurveInapplicableIntent(command, axisKind, hostReason) is { } intent)
            _inapplicableIntents?.Report(intent);
    }
}
