/*
 * Places a framing member in Revit as a structural FamilyInstance of type Brace, using the
 * document handed in through SetActiveDocument. CreateMember checks the level and the axis first.
 * It then resolves a family symbol and, inside one transaction, mints and activates the size,
 * proves the section, places the instance and writes its ends, reference level, justification,
 * fire rating, usage and material. Every failing step maps to a CreateResult and, where an intent
 * sink exists, to a finding. Clean findings are reported only after a successful commit.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using Serilog;
using StructuralMaterialType = Autodesk.Revit.DB.Structure.StructuralMaterialType;

namespace RevitAddin;

/// <summary>
/// Creates a FramingMember as a Revit structural FamilyInstance (StructuralType.Brace),
/// table-resolving the authored family + "WxD" size carried by the command.
/// </summary>
public sealed class RevitMemberCreator
{
    private readonly ILogger _log;
    /// <summary>
    /// Optional sink; every report goes through ?. so a null sink silences findings without
    /// changing the results returned.
    /// </summary>
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    /// <summary>
    /// Stays null until SetActiveDocument is called, and CreateMember defers while it is null.
    /// </summary>
    private Document? _activeDocument;

    public RevitMemberCreator(
        ILogger log,
        IInapplicableIntentSink? inapplicableIntents = null)
    {
        // A null logger throws here rather than on first use.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    public void SetActiveDocument(Document document) => _activeDocument = document;

    public CreateResult CreateMember(
        CreateMemberCommand command,
        FramingZJustification justification,
        bool hasPreviousElement = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A missing document defers the member instead of failing it, so it can be retried once a
        // document is set.
        Document? doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring member {Member}", command.SourceName);
            return CreateResult.Deferred;
        }

        // No level is a hard failure: without one there is no elevation for the axis and no host
        // for the instance.
        Level? level = RevitCreatorSupport.ResolveNearestLevel(doc, command.LevelElevationMeters, command.LevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping member {Member}", command.SourceName);
            return CreateResult.Failed;
        }

        FramingDesign design = FramingDesign.Of(command);
        // The axis is built relative to the level's elevation, which is converted from project
        // feet and passed through Meters.
        ElementAxis? requestedAxis = design.Axis(
            RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)));
        // The requested kind is derived even when the axis is refused, so the curve finding can
        // still name what was asked for, using the arc point and ellipse data.
        AxisKind requestedKind = ElementAxis.RequestedKind(
            requestedAxis,
            command.PointOnArcMeters,
            command.EllipseMeters);
        if (requestedAxis is not { } span)
        {
            ReportCurveInapplicable(command, requestedKind, "the axis was refused before it reached Revit");
            _log.Warning("forward apply: zero-length member {Member}; skipping", command.SourceName);
            return CreateResult.Failed;
        }

        string subject = "member " + command.SourceName;
        // These locals are filled only by ResolveStructuralSymbol. On the ExactRectangle path they
        // keep these defaults, so no substitution or unloaded-family case can arise there.
        bool substituted = false;
        bool structuralFamilyUnloaded = false;
        RevitCreatorSupport.PendingSymbolMint? size = null;
        SymbolSizeSubstitution? substitution = null;
        FamilySymbol? type = design.RequiresAuthoredRectangle
            ? RevitFramingMaterial.ExactRectangle(doc, design, _log)
            : RevitCreatorSupport.ResolveStructuralSymbol(doc,
                BuiltInCategory.OST_StructuralFraming, command.Family.Value,
                command.TypeName.Value, command.CrossSectionWidthMeters,
                command.CrossSectionDepthMeters, _log, subject, out substituted,
                out structuralFamilyUnloaded, out size,
                out substitution,
                null, design.ISection, design.Material,
                requestedRectangle:
                    design.RequiresRectangularSection);
        // An unloaded authored family is checked before a null type, so it suspends for user input
        // rather than being deferred as a missing family.
        if (structuralFamilyUnloaded)
        {
            _log.Warning(
                "forward apply: authored structural family '{Family} : {Type}' not loaded for {Member}; suspending pending user input",
                command.Family.Value, command.TypeName.Value, command.SourceName);
            _inapplicableIntents?.Report(
                StructuralSymbolResolution.MissingFamilyIntent(
                    command.SourceName, command.Family, command.TypeName,
                    "(no structural family placed)"));
            return CreateResult.DeferredNeedsUserInput;
        }
        // A section-proof design also records a refusal tagged family_type_size when no symbol
        // resolves.
        if (type is null)
        {
            if (design.RequiresSectionProof)
                _inapplicableIntents?.Report(
                    StructuralSectionProof.FramingRefusal(
                        command.SourceName,
                        design,
                        "family_type_size"));
            _log.Warning("forward apply: no matching structural framing family; deferring member {Member}", command.SourceName);
            return CreateResult.DeferredMissingFamily;
        }

        RevitCreatorSupport.ReportArbitraryStructuralFamily(
            _inapplicableIntents,
            substituted,
            command.SourceName,
            "structural framing");

        // When section proof is required, the size report gets no sink; those designs are reported
        // through the proof's refusal or clean finding instead.
        var report = new RevitCreatorSupport.StructuralSizeReport(
            design.RequiresSectionProof
                ? null
                : _inapplicableIntents,
            command.SourceName,
            "structural framing",
            substitution,
            false);
        try
        {
            // Converting the curve inside the try sends any conversion error to the catch before a
            // transaction starts.
            Curve curve = RevitCreatorSupport.ToRevitCurve(span);
            FamilyInstance instance;
            using (Transaction t = RevitDocumentWriteGuard.NewTransaction(
                       doc,
                       FennoRaTransactionName.For(
                           TransactionOp.PlaceStructuralMember,
                           "Structural Member",
                           command.SourceName)))
            {
                t.Start();
                // The preprocessor handles failures raised during commit, and clearing after
                // rollback keeps a rolled-back attempt from leaving failure messages behind.
                FailureHandlingOptions options = t.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(
                    new RevitCreatorSupport.SuppressApplyFailures());
                options.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(options);
                // Minting and activating run inside the transaction because both modify the
                // document, and Revit only places instances of an active symbol.
                FamilySymbol placedType = RevitCreatorSupport
                    .MintAndActivate(
                        doc,
                        type,
                        size,
                        report,
                        _log,
                        subject);
                // The proof is checked against the live placed symbol. Rolling back undoes any
                // type minted just above, and InvalidateTypes runs on every failure path after
                // this point.
                if (design.RequiresSectionProof &&
                    !design.HoldsSection(
                        RevitFamilyParams.ToLiveSymbol(placedType)))
                {
                    t.RollBack();
                    RevitCreatorSupport.InvalidateTypes();
                    return CreateResult.HeldOutWith(
                        StructuralSectionProof.FramingRefusal(
                            command.SourceName,
                            design,
                            "create"));
                }
                instance = doc.Create.NewFamilyInstance(
                    curve, placedType, level,
                    StructuralType.Brace);
                // The ends to hold depend on whether an element precedes this one
                // (hasPreviousElement).
                RevitFramingAxis.HoldEnds(
                    instance,
                    FramingEndJoins.RequiredEnds(
                        command,
                        hasPreviousElement),
                    span);
                RevitFramingReferenceLevel.HoldOnCreate(
                    instance,
                    level,
                    command.SourceName,
                    _inapplicableIntents,
                    _log);
                // A non-null string is the failure reason. Returning from here without committing
                // lets disposal of the started transaction roll back the instance.
                string? placementFailure = RevitFramingAxis.PlaceSection(
                    instance,
                    justification,
                    span);
                if (placementFailure is not null)
                {
                    _inapplicableIntents?.Report(
                        FramingSectionAxis.PlacementFailedFinding(
                            command.SourceName,
                            placementFailure));
                    _log.Warning(
                        "forward apply: member {Member} not placed: {Reason}",
                        command.SourceName,
                        placementFailure);
                    RevitCreatorSupport.InvalidateTypes();
                    return CreateResult.Failed;
                }
                // Fire rating, usage and material are written in the same transaction, so they
                // commit or roll back together with the instance.
                RevitFireRating.ApplyRequired(
                    instance,
                    command,
                    _inapplicableIntents);
                RevitFramingUsage.Apply(
                    instance,
                    command,
                    _inapplicableIntents);
                RevitFramingMaterial.Place(
                    doc,
                    instance,
                    placedType,
                    RevitFramingMaterial.StatedMaterial.Of(command),
                    _inapplicableIntents,
                    _log);
                TransactionStatus status = t.Commit();
                // A commit that ends in any other status, for example a rollback caused by
                // failures, fails the member. The rollback description becomes the curve finding's
                // reason.
                if (status != TransactionStatus.Committed)
                {
                    ReportCurveInapplicable(
                        command,
                        requestedKind,
                        RevitCreatorSupport.DescribeRollback(t, status));
                    _log.Warning(
                        "forward apply: member {Member} not committed (status={Status})",
                        command.SourceName, status);
                    RevitCreatorSupport.InvalidateTypes();
                    return CreateResult.Failed;
                }
            }
            // These clean reports run only after a committed placement, so a failed attempt never
            // reports them.
            _inapplicableIntents?.ReportClean(
                command.SourceName,
                "family_type");
            _inapplicableIntents?.ReportClean(
                command.SourceName,
                "location_line");
            _inapplicableIntents?.ReportClean(
                command.SourceName,
                "z_justification");
            if (design.RequiresSectionProof)
                _inapplicableIntents?.ReportClean(
                    command.SourceName,
                    "family_type_size");
            return CreateResult.Ok(instance.Id.Value);
        }
        catch (Exception ex)
        {
            ReportCurveInapplicable(command, requestedKind, ex.Message);
            _log.Error(ex, "forward apply: member creation failed for {Member}", command.SourceName);
            RevitCreatorSupport.InvalidateTypes();
            return CreateResult.Failed;
        }
    }

    /// <summary>
    /// Used for axis refusal, an uncommitted transaction and exceptions, but not for a failed
    /// section placement or a section-proof refusal. The finding is dropped when the translator
    /// returns null.
    /// </summary>
    private void ReportCurveInapplicable(
        CreateMemberCommand command,
        AxisKind axisKind,
        string hostReason)
    {
        InapplicableIntent? intent = ForwardTranslator.MemberCurveInapplicableIntent(
            command,
            axisKind,
            hostReason);
        if (intent is not null)
            _inapplicableIntents?.Report(intent);
    }
}
