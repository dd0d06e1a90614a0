using Autodesk.Revit.DB;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Parameter = Autodesk.Revit.DB.Parameter;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Writing and reading one structural framing member as an update sees it.
///
/// A beam and a brace are both <see cref="FamilyInstance"/>s, so a designed beam and a
/// designed brace flow through here identically. Which of them a framing IS is read
/// from the structural type it has.
/// </summary>
internal sealed class RevitFramingUpdate
{
    private const string Noun = "Structural Framing";

    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _inapplicableIntents;

    public RevitFramingUpdate(ILogger log, IInapplicableIntentSink? inapplicableIntents)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>
    /// Reads the live framing that the pure apply/verify core reasons about. Returns
    /// <c>null</c> when the element is not a structural framing or has no symbol.
    /// </summary>
    public static FramingLive? ReadLive(Document doc, FamilyInstance framing)
    {
        // Only a member of the structural framing category is read at all.
        if (RevitTrackedFieldReader.CategoryOf(framing) != BuiltInCategory.OST_StructuralFraming)
            return null;
        var symbol = framing.Symbol;
        if (symbol is null) return null;

        // Read before the offset, because OffsetOf takes the live type stamp.
        var live = RevitPlacedTypeStamp.Live(framing, symbol);

        // The offset is computed once and shared by the centroid axis and the centroid-above-curve
        // value, so the two always agree.
        var offset = RevitFramingAxis.OffsetOf(framing, live);

        return new FramingLive(
            framing.Pinned,
            RevitFramingAxis.CentroidAxis(framing, offset),
            RoleOf(framing.StructuralType),
            ReferenceLevelIdOf(framing),
            RevitCreatorSupport.LevelCandidatesOf(doc),
            live,
            RevitFireRating.ReadOf(framing),
            offset.CentroidAboveCurveMeters,
            RevitFramingMaterial.Read(framing),
            RevitFramingUsage.Read(framing));
    }

    private static string Outcome(bool written) => written ? "written" : "refused";

    /// <summary>
    /// Writes the framing's changed fields in place, in the order the plan decides them: level,
    /// location line, type, material, fire rating and structural usage. The first refused write
    /// stops the later ones.
    /// </summary>
    public bool WriteInPlace(
        Document doc, FamilyInstance framing, IElementCommand target, UpdateContext context,
        IReadOnlyList<ElementField> fields)
    {
        var design = FramingDesign.Of(target)
            ?? throw new ArgumentException($"a {target.Kind} is not a beam or a brace", nameof(target));
        var subject = target.SourceName;
        var written = (!fields.Contains(ElementField.Level) || WriteLevel(doc, framing, design, subject))
            && (!fields.Contains(ElementField.Line) || WriteLine(doc, framing, design, subject))
            && (!fields.Contains(ElementField.Type) || Retype(doc, framing, design, target, context))
            && (!fields.Contains(ElementField.StructuralMaterial)
                || RevitFramingMaterial.Write(doc, framing, RevitFramingMaterial.StatedMaterial.Of(target, context.LastWritten),
                    _inapplicableIntents))
            && (!fields.Contains(ElementField.FireRating) || RevitFireRating.Write(framing, target, _inapplicableIntents!))
            && (!fields.Contains(ElementField.StructuralUsage) || RevitFramingUsage.Write(framing, target, _inapplicableIntents));
        _log.Debug("forward apply: {Kind} ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            target.Kind, framing.Id.Value, subject, string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)), Outcome(written));
        return written;
    }

    private static bool WriteLevel(
        Document doc, FamilyInstance framing, FramingDesign design, string subject)
    {
        var level = RevitCreatorSupport.ResolveNearestLevel(doc, design.LevelElevationMeters, design.LevelName);
        // With no resolvable level, nothing is opened or written.
        if (level is null)
            return false;

        using var transaction = RevitDocumentWriteGuard.NewTransaction(doc,
            RevitAddin.Core.FennoRaTransactionName.For(TransactionOp.Set, Noun, subject));
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);

        // When Hold fails, Commit is never called, and disposing the started transaction rolls it
        // back.
        return RevitFramingReferenceLevel.Hold(framing, level)
            && transaction.Commit() == TransactionStatus.Committed;
    }

    private static bool WriteLine(
        Document doc, FamilyInstance framing, FramingDesign design, string subject)
    {
        // A design with no level or no geometry simply has no line to write.
        var level = RevitCreatorSupport.ResolveNearestLevel(doc, design.LevelElevationMeters, design.LevelName);
        // The level's project-feet elevation goes to the design in meters. A null axis from the
        // design, or no curve for it, yields false without calling the line writer.
        return level is not null && design.Axis(RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level))) is { } dimensioned
            && RevitFramingAxis.CurveFor(framing, dimensioned) is { } axis
            && RevitLocationLine.Write(doc, framing, axis, LocationLineRule.Joined, Noun, subject);
    }

    /// <summary>
    /// Changes the framing to the type the design names, and honours the stated
    /// material on whichever type is placed.
    /// </summary>
    private bool Retype(
        Document doc, FamilyInstance framing, FramingDesign design, IElementCommand target,
        UpdateContext written)
    {
        var subject = target.SourceName;
        var context = $"structural framing {subject}";

        var beamTarget = target as CreateBeamCommand;
        var stated = RevitFramingMaterial.StatedMaterial.Of(target, written.LastWritten);
        // Captured before any type change, so the material step compares against what the member
        // had before the retype.
        var before = RevitFramingMaterial.MaterialOf(framing);
        void HonourMaterial(FamilySymbol placed) =>
            RevitFramingMaterial.Retype(doc, framing, placed, stated, before, _inapplicableIntents, _log);

        // A beam command that resolves to an exact symbol is changed to that symbol.
        if (beamTarget is not null)
        {
            // An exact symbol from a beam command wins outright, and the generic resolution is
            // never run for it.
            var exactSymbol = RevitFramingMaterial.ExactSymbol(doc, beamTarget, _log);
            if (exactSymbol is not null)
                return RevitInPlaceWrite.ChangeType(doc, framing, () => exactSymbol, Noun, subject, HonourMaterial);
        }

        // A beam that owns its type keeps its own family instead of the generic candidate.
        var resolution = Resolve(doc, design, context,
            beamTarget is null ? design.Material : RevitFramingMaterial.ChoiceMaterialOf(beamTarget));
        if (beamTarget is not null)
        {
            // Checked after Resolve so the beam's own family can see the generic candidate's size
            // substitution.
            var own = RevitFramingMaterial.OwnFamilyInsteadOf(doc, beamTarget, resolution?.SizeSubstitution, _log);
            if (own is not null)
                return RevitInPlaceWrite.ChangeType(doc, framing, () => own, Noun, subject, HonourMaterial);
        }

        // Null here means the family is missing (see Resolve), not that the symbol is unresolved.
        if (resolution is null)
            return ReportMissingFamily(design, subject);

        var symbol = resolution.Symbol;
        if (symbol is null)
        {
            // With no symbol, a section refusal takes precedence over the missing-family report,
            // so the member gets exactly one finding.
            if (ReportUnprovenSection(design, subject, null))
                return false;

            return ReportMissingFamily(design, subject);
        }

        var transmuted = RevitInPlaceWrite.ChangeType(doc, framing, () =>
        {
            var report = new RevitCreatorSupport.StructuralSizeReport(
                design.RequiresSectionProof ? null : _inapplicableIntents,
                subject, "structural framing", resolution.SizeSubstitution);
            var applied = RevitCreatorSupport.MintAndActivate(
                doc, symbol, resolution.PendingMint, report, _log, context);
            // A section that fails its rule withholds the minted symbol from the type change.
            if (ReportUnprovenSection(design, subject, applied))
                return null;

            return applied;
        }, Noun, subject, HonourMaterial);

        // Clean is reported only for proof-required designs and only after the change went
        // through.
        if (transmuted && design.RequiresSectionProof)
            _inapplicableIntents?.ReportClean(subject, "family_type_size");
        return transmuted;
    }

    /// <summary>
    /// Reports that the authored family is not loaded, and returns false: the type is
    /// left as it is.
    /// </summary>
    private bool ReportMissingFamily(FramingDesign design, string subject)
    {
        _log.Warning(
            "forward apply: authored structural family '{Family} : {Type}' not loaded for {Name}; its type is left as it is",
            design.Family.Value, design.TypeName.Value, subject);
        _inapplicableIntents?.Report(StructuralSymbolResolution.MissingFamilyIntent(
            subject, design.Family, design.TypeName,
            placed: "(the structural family it has)"));

        return false;
    }

    /// <summary>
    /// The one refusal method both section rules go through, with one report call site,
    /// so a member makes at most a single report. Returns whether a refusal was reported.
    /// </summary>
    private bool ReportUnprovenSection(FramingDesign design, string subject, FamilySymbol? placed)
    {
        // RequiresSectionProof picks the rule. An untyped beam that also requires proof is judged
        // by the proof rule alone.
        var finding = design.RequiresSectionProof
            ? MemberSectionRefusal(design, subject, placed)
            : BeamSectionRefusal(design, subject, placed);
        if (finding is null)
            return false;

        _inapplicableIntents?.Report(finding);
        return true;
    }

    /// <summary>
    /// The refusal for a design that requires section proof: none when the placed
    /// symbol holds the designed section.
    /// </summary>
    private static InapplicableIntent? MemberSectionRefusal(FramingDesign design, string subject, FamilySymbol? placed)
    {
        if (placed is not null && design.HoldsSection(RevitFamilyParams.ToLiveSymbol(placed)))
            return null;

        return StructuralSectionProof.FramingRefusal(subject, design, "family_type_size");
    }

    /// <summary>
    /// The refusal for an untyped beam with an I-section: only a beam whose design names
    /// neither family nor type is checked.
    /// </summary>
    private static InapplicableIntent? BeamSectionRefusal(FramingDesign design, string subject, FamilySymbol? placed)
    {
        // A braced member, a typed design or one without an I-section never gets this refusal.
        if (design.Role != FramingRole.Beam || design.ISection is null
            || !design.Family.IsEmpty || !design.TypeName.IsEmpty)
            return null;

        return StructuralSectionProof.UntypedISectionRefusal(
            subject,
            design.Family,
            design.TypeName,
            design.ISection,
            placed is null ? null : RevitFamilyParams.ToSymbolInfo(placed),
            "family_type_size");
    }

    private RevitFramingUpdate.ResolvedSymbol? Resolve(
        Document doc, FramingDesign design, string context, FramingMaterial material)
    {
        // An authored rectangle bypasses generic resolution. It never reports a missing family, so
        // a failed match reaches the caller as a null symbol.
        if (design.RequiresAuthoredRectangle)
            return new ResolvedSymbol(
                RevitFramingMaterial.ExactRectangle(doc, design, _log), PendingMint: null, SizeSubstitution: null);

        var symbol = RevitCreatorSupport.ResolveStructuralSymbol(doc, BuiltInCategory.OST_StructuralFraming,
            design.Family.Value, design.TypeName.Value, design.WidthMeters, design.DepthMeters, _log, context,
            out _, out var familyMissing, out var pendingMint, out var substitution,
            null, design.ISection, material, null, design.RequiresRectangularSection);
        // A missing family and an unresolved symbol are kept apart: the first gives null, the
        // second a record with a null Symbol.
        return familyMissing ? null : new ResolvedSymbol(symbol, pendingMint, substitution);
    }

    /// <summary>The symbol a write resolves to, with its pending mint and any size
    /// substitution riding it.</summary>
    private sealed record ResolvedSymbol(
        FamilySymbol? Symbol, RevitCreatorSupport.PendingSymbolMint? PendingMint, SymbolSizeSubstitution? SizeSubstitution);

    /// <summary>
    /// Any structural type other than beam or brace reads as a column here. The usage role below
    /// yields null for those instead.
    /// </summary>
    private static FramingRole RoleOf(StructuralType type) => type switch
    {
        StructuralType.Beam => FramingRole.Beam,
        StructuralType.Brace => FramingRole.Brace,
        _ => FramingRole.Column
    };

    /// <summary>
    /// The level the member sits on, by id -- an <see cref="ElementId"/> is the identity,
    /// so the level is <i>resolved</i> from it, never parsed out of a rendered string.
    /// </summary>
    private static long? ReferenceLevelIdOf(FamilyInstance framing)
    {
        var parameter = framing.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
        // Storage other than ElementId yields null rather than a misread id.
        return parameter?.StorageType == StorageType.ElementId
            ? RevitCreatorSupport.LevelIdOrNull(parameter.AsElementId())
            : null;
    }
}

/// <summary>
/// The structural usage a beam or brace is declared as, read and written through
/// Revit's structural usage parameter.
/// </summary>
internal static class RevitFramingUsage
{
    /// <summary>Live structural usage as the seam's name; null when this framing
    /// declares none the seam speaks.</summary>
    public static StructuralFramingUsage? Read(FamilyInstance framing)
    {
        var parameter = Carrier(framing);
        // Only an integer value that is present counts. A native usage with no seam name reads as
        // null, the same as none declared.
        return parameter?.StorageType is StorageType.Integer && parameter.HasValue
            ? (StructuralInstanceUsage)parameter.AsInteger() switch
            {
                StructuralInstanceUsage.Girder => StructuralFramingUsage.Girder,
                StructuralInstanceUsage.Joist => StructuralFramingUsage.Joist,
                StructuralInstanceUsage.Purlin => StructuralFramingUsage.Purlin,
                StructuralInstanceUsage.HorizontalBracing => StructuralFramingUsage.HorizontalBracing,
                StructuralInstanceUsage.Brace => StructuralFramingUsage.VerticalBracing,
                StructuralInstanceUsage.KickerBracing => StructuralFramingUsage.KickerBracing,
                StructuralInstanceUsage.Other => StructuralFramingUsage.Other,
                _ => (StructuralFramingUsage?)null,
            }
            : null;
    }

    /// <summary>
    /// Forward apply: write the declared usage inside the CALLER's transaction. Returns
    /// false when the usage does not belong to the member's role or Revit refused it --
    /// the caller owns the transaction.
    /// </summary>
    public static bool Apply(FamilyInstance framing, IElementCommand command, IInapplicableIntentSink? findings)
    {
        // A command that declares no usage succeeds with nothing written and nothing reported.
        if (FramingUsage.Of(command) is not { } wanted)
            return true;

        // A member already holding the usage is reported clean without a write, even when its
        // parameter is read-only.
        if (Read(framing) == wanted)
        {
            findings?.ReportClean(command.SourceName, "structural_usage");
            return true;
        }

        // The steps run in order and stop at the first failure. The read-back at the end catches a
        // value Revit accepted but did not keep.
        var applied = RoleOf(framing.StructuralType) is { } role
            && FramingUsage.BelongsTo(role, wanted)
            && Carrier(framing) is { IsReadOnly: false } parameter
            && parameter.Set((int)Native(wanted))
            && Read(framing) == wanted;

        if (applied)
            findings?.ReportClean(command.SourceName, "structural_usage");
        else
            findings?.Report(FramingUsage.WriteFailedFinding(command.SourceName, wanted));

        return applied;
    }

    /// <summary>Writes the declared usage in its own transaction.</summary>
    public static bool Write(FamilyInstance framing, IElementCommand target, IInapplicableIntentSink? findings)
    {
        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            framing.Document, FennoRaTransactionName.For(TransactionOp.Set, "Structural Usage", target.SourceName));
        // A transaction that fails to start returns false with no finding reported.
        if (transaction.Start() != TransactionStatus.Started)
            return false;

        RevitInPlaceWrite.Suppress(transaction);
        // Apply returns true when no usage is declared, so that case still commits. A false result
        // leaves the transaction uncommitted.
        return Apply(framing, target, findings)
            && transaction.Commit() == TransactionStatus.Committed;
    }

    /// <summary>The reverse read's usage slot; also reports whether the member's
    /// structural type still matches the designed kind.</summary>
    public static void ReadField(
        Element element, string key, string sourceName, string designKind,
        IElementCommand? lastWritten, Func<bool> observesRevitsValue,
        List<ChangedField> fields, IInapplicableIntentSink? findings)
    {
        if (element is not FamilyInstance framing
            || FramingUsage.RoleOf(designKind) is not { } wantsRole)
            return;

        var roleAction = RoleOf(framing.StructuralType);
        // Clean is reported only when the type is beam or brace and the kinds agree.
        if (FramingUsage.KindChangedFinding(sourceName, wantsRole, roleAction) is { } divergence)
            findings?.Report(divergence);
        else if (roleAction is not null)
            findings?.ReportClean(sourceName, "structural_type");

        // The callback runs only when the last write declared no usage.
        var held = FramingUsage.Of(lastWritten) is not null || observesRevitsValue();

        if (FramingUsage.ReverseField(key, Read(framing), roleAction, wantsRole, lastWritten, held)
            is { } truth)
            fields.Add(truth);
    }

    /// <summary>The framing's structural usage parameter.</summary>
    private static Parameter? Carrier(FamilyInstance framing) =>
        framing.get_Parameter(BuiltInParameter.INSTANCE_STRUCT_USAGE_PARAM);

    /// <summary>The beam/brace role of a live framing, from the structural type Revit
    /// already computed; null for any other type.</summary>
    private static FramingRole? RoleOf(StructuralType type) => type switch
    {
        StructuralType.Beam => FramingRole.Beam,
        StructuralType.Brace => FramingRole.Brace,
        _ => null,
    };

    /// <summary>
    /// The exact inverse of Read's mapping, so a written usage reads back as itself.
    /// VerticalBracing maps to the native Brace.
    /// </summary>
    private static StructuralInstanceUsage Native(StructuralFramingUsage usage) => usage switch
    {
        StructuralFramingUsage.Girder => StructuralInstanceUsage.Girder,
        StructuralFramingUsage.Joist => StructuralInstanceUsage.Joist,
        StructuralFramingUsage.Purlin => StructuralInstanceUsage.Purlin,
        StructuralFramingUsage.HorizontalBracing => StructuralInstanceUsage.HorizontalBracing,
        StructuralFramingUsage.VerticalBracing => StructuralInstanceUsage.Brace,
        StructuralFramingUsage.KickerBracing => StructuralInstanceUsage.KickerBracing,
        StructuralFramingUsage.Other => StructuralInstanceUsage.Other,
        _ => throw new ArgumentOutOfRangeException(nameof(usage), usage, "name the native usage"),
    };
}
