/*
 * Creates Revit ceilings from a CreateCeilingCommand and, for the rebuilder, reads and rewrites
 * existing ceilings in place. SetActiveDocument must be called first, because CreateCeiling reads
 * the stored document and gives up while it is null. CreateCeiling resolves a level and a base
 * ceiling type, builds a cleaned boundary loop at the level's elevation, then creates the ceiling,
 * sets its height offset, stamps provenance and fire rating inside one transaction. Structure and
 * thickness divergences go to the optional sink only after the commit succeeds. ReadLive and
 * WriteInPlace are the rebuilder's read and apply callbacks and share the same loop builder and
 * type minter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Writes a <see cref="CreateCeilingCommand"/> into the active document as a ceiling on the nearest resolved
/// level. No-op when no project is open.
/// </summary>
public sealed class RevitCeilingCreator
{
    private readonly ILogger _log;
    /// <summary>
    /// Optional sink for divergence reports; it may be null and is handed unchanged to every
    /// reporting call.
    /// </summary>
    private readonly IInapplicableIntentSink? _divergences;
    /// <summary>
    /// Copied into a local at the start of CreateCeiling, so replacing it mid-call does not change
    /// the document that call writes to.
    /// </summary>
    private Document? _activeDocument;
    private const string Noun = "Ceiling";

    public RevitCeilingCreator(ILogger log, IInapplicableIntentSink? divergences = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _divergences = divergences;
    }

    public void SetActiveDocument(Document? document) => _activeDocument = document;

    /// <summary>
    /// Returns the new ceiling's ElementId value, or null for every skip or failure; only a null
    /// command throws, and other exceptions are logged and turned into null.
    /// </summary>
    public long? CreateCeiling(CreateCeilingCommand command, UpdateContext context = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring ceiling {Name}", command.SourceName);
            return null;
        }

        // Picks the level nearest the command's elevation, also weighing its level name; null here
        // means the document has no usable level.
        var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.LevelElevationMeters, command.LevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping ceiling {Name}", command.SourceName);
            return null;
        }

        // InvalidElementId means the document has no default CeilingType and no CeilingType at
        // all.
        var typeId = ResolveCeilingType(doc);
        if (typeId == ElementId.InvalidElementId)
        {
            _log.Warning("forward apply: no CeilingType in document; skipping ceiling {Name}", command.SourceName);
            return null;
        }

        try
        {
            // The loop lies at the level's project elevation in feet; boundaryCleaned is true when
            // near-duplicate points were collapsed, which is still built but reported as a
            // divergence.
            var loop = BuildLoop(command.BoundaryMeters, RevitLevelElevation.ProjectFeet(level),
                doc.Application.ShortCurveTolerance, out var boundaryCleaned);
            if (loop is null)
            {
                _log.Warning("forward apply: ceiling {Name} boundary is degenerate; skipping", command.SourceName);
                return null;
            }
            if (boundaryCleaned)
                RevitCreatorSupport.ReportRingCleanup(_divergences, command.SourceName, "ceiling");

            var loops = new List<Autodesk.Revit.DB.CurveLoop> { loop };
            // Worked out before the transaction opens; element is null because no ceiling exists
            // yet, and the Revit year comes from the application's version number.
            var lastWritten = CoreBoundaryApplication.LastWrittenBoundary(command, context, CoreBoundaryYearLimits.TryParseYear(
                doc.Application.VersionNumber), RevitCompoundStructureRebuilder.OwnedLiveBoundaryOfTypeOf(
                doc, context, element: null, command.Layers));
            using var transaction = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName));
            transaction.Start();
            var failureOptions = transaction.GetFailureHandlingOptions();
            // Failures raised during creation are suppressed by the preprocessor, and
            // clear-after-rollback discards them if the transaction rolls back.
            failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
            failureOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureOptions);
            // May choose a type other than the base type to match the requested thickness; falls
            // back to keeping the base id when it does not resolve to a CeilingType.
            var hostType = ResolveCeilingTypeForThickness(doc, typeId, command, lastWritten);
            var built = Autodesk.Revit.DB.Ceiling.Create(doc, loops, hostType.TypeId, level.Id);
            var offsetParam = built.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            // Written only when the parameter is writable and stores a double, since Set needs
            // internal feet; for example 2.7 m becomes about 8.858 ft.
            if (offsetParam is { IsReadOnly: false } && offsetParam.StorageType == StorageType.Double)
                offsetParam.Set(Feet(command.HeightOffsetMeters));
            RevitHostTypeProvenance.StampAssignment(built, command);
            RevitFireRating.ApplyRequired(built, command, _divergences);
            var status = transaction.Commit();
            // An uncommitted status returns null before any divergence reports, so reports only
            // ever describe a ceiling that exists.
            if (status != TransactionStatus.Committed)
            {
                _log.Warning("forward apply: ceiling {Name} not committed (status={Status})", command.SourceName,
                    status);
                return null;
            }
            RevitHostTypeMinter.ReportPlacedStructure(doc, hostType, command, lastWritten, _divergences);
            ReportThicknessOutcome(doc, built, command);
            return built.Id.Value;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "forward apply: Ceiling.Create failed for {Name} (levelId={Level})",
                command.SourceName, level.Id.Value);
            return null;
        }
    }

    /// <summary>
    /// The rebuilder's read callback: the ceiling's live state as the rebuild compares it against
    /// <paramref name="target"/>. Public for <see cref="RevitFullRebuildRebuilder"/>'s build chain.
    /// </summary>
    public static CeilingLive? ReadLive(Document doc, Autodesk.Revit.DB.Ceiling ceiling, CreateCeilingCommand target,
        UpdateContext context)
    {
        var sketch = RevitSketchRewrite.SketchOf(ceiling);
        return new CeilingLive(
            Pinned: ceiling.Pinned,
            RingFeet: RevitSketchRewrite.ReadSingleLoop(sketch),
            SketchEditable: RevitSketchRewrite.IsEditable(doc, sketch),
            SketchStraight: RevitSketchRewrite.IsStraight(sketch),
            ShortCurveToleranceFeet: doc.Application.ShortCurveTolerance,
            LevelId: RevitCreatorSupport.LevelIdOrNull(ceiling.LevelId),
            Levels: RevitCreatorSupport.LevelCandidatesOf(doc),
            HeightOffsetMeters: RevitCeilingHeightOffsetReader.ReadMeters(ceiling),
            Type: RevitHostTypeMinter.TypeMatch(ceiling, target, context,
                RevitCreatorSupport.HostTypesOf(doc)),
            FireRatingHours: RevitFireRating.ReadOf(ceiling));
    }

    /// <summary>
    /// The rebuilder's apply callback: writes <paramref name="fields"/> onto <paramref name="ceiling"/> — level,
    /// its one sketch loop, height offset, host type, fire rating — with no delete. Returns whether every
    /// requested field was written; a refusal is the rebuild's cue for a full-rebuild fallback rather than a step
    /// failure. Public for <see cref="RevitFullRebuildRebuilder"/>'s build chain.
    /// </summary>
    public bool WriteInPlace(Document doc, Autodesk.Revit.DB.Ceiling ceiling, CreateCeilingCommand target,
        UpdateContext context, IReadOnlyList<ElementField> fields)
    {
        // The conditions short-circuit in order Level, Sketch, HeightOffset, Type, FireRating; a
        // field that was not requested counts as true, and the first refusal skips every later
        // write. For fields {Sketch, Type}, the level check passes, the boundary is rewritten, the
        // offset is skipped, and Retype decides the outcome.
        bool outcome = (!fields.Contains(ElementField.Level)
                || RevitInPlaceWrite.SetLevel(ceiling, BuiltInParameter.LEVEL_PARAM,
                    RevitCreatorSupport.ResolveNearestLevel(doc, target.LevelElevationMeters, target.LevelName),
                    Noun, target.SourceName))
            && (!fields.Contains(ElementField.Sketch) || RewriteBoundary(doc, ceiling, target))
            && (!fields.Contains(ElementField.HeightOffset)
                || RevitInPlaceWrite.SetLength(ceiling, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM,
                    target.HeightOffsetMeters, Noun, target.SourceName))
            && (!fields.Contains(ElementField.Type) || Retype(doc, ceiling, target, context))
            && (!fields.Contains(ElementField.FireRating) || RevitFireRating.Write(ceiling, target, _divergences));
        _log.Debug("forward apply: ceiling ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            ceiling.Id.Value, target.SourceName, string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            outcome ? "written" : "refused");
        return outcome;
    }

    private bool RewriteBoundary(Document doc, Autodesk.Revit.DB.Ceiling ceiling, CreateCeilingCommand target)
    {
        // Set by the loop builder only when Rewrite invokes it, so it is read after Rewrite
        // returns.
        var collapsedNearDuplicate = false;
        RevitSketchRewrite.Rewrite(doc, ceiling.SketchId,
            planeZ => BuildLoop(target.BoundaryMeters, planeZ, doc.Application.ShortCurveTolerance,
                out collapsedNearDuplicate),
            Noun, target.SourceName);
        if (collapsedNearDuplicate)
            RevitCreatorSupport.ReportRingCleanup(_divergences, target.SourceName, "ceiling");
        return true;
    }

    private bool Retype(Document doc, Autodesk.Revit.DB.Ceiling ceiling, CreateCeilingCommand target,
        UpdateContext context)
    {
        // Returns Modified when the ceiling was retyped and Recreated when it was rebuilt; both
        // count as a successful write below.
        var outcome = RevitHostTypeMinter.RetypeInPlace<CeilingType>(ceiling, Noun, string.Empty, target,
            RevitHostTypeMinter.LastWrittenBoundary(ceiling, target, context), _log, _divergences);
        // A thickness check follows only a Modified retype, while a Recreated outcome skips it.
        if (outcome == UpdateOutcome.Modified)
            ReportThicknessOutcome(doc, ceiling, target);
        return outcome == UpdateOutcome.Modified || outcome == UpdateOutcome.Recreated;
    }

    private void ReportThicknessOutcome(Document doc, Autodesk.Revit.DB.Ceiling ceiling,
        CreateCeilingCommand command)
    {
        // Reads the compound width actually placed on the ceiling, in meters, for comparison with
        // the requested width.
        var placed = new RevitPlacedHostTypeReader(doc).TryGetCompoundWidthMeters(ceiling.Id.Value);
        // A non-positive requested thickness gives a requested width of 0.0; otherwise the width
        // is derived from the command's layers and thickness.
        var requested = command.ThicknessMeters > 0
            ? CompoundStructurePlan.BuildableWidthMeters(command.Layers, command.ThicknessMeters)
            : 0.0;
        // Compared in meters with a 0.001 tolerance, so a gap of 1 mm or less is not reported.
        HostThicknessReport.Report(_divergences, command.SourceName, "ceiling", requested, placed, 0.001, "thickness");
    }

    private HostTypeChoice ResolveCeilingTypeForThickness(Document doc, ElementId baseTypeId,
        CreateCeilingCommand command, CoreBoundaryPlan? lastWritten) => doc.GetElement(baseTypeId) is CeilingType resolved
        ? RevitHostTypeMinter.ResolveForThickness(doc, resolved, Noun, string.Empty, command, lastWritten,
            _log, _divergences)
        : HostTypeChoice.Kept(baseTypeId);

    private static CurveLoop? BuildLoop(IReadOnlyList<PointXY> boundary, double levelElevationFeet,
        double shortCurveToleranceFeet, out bool collapsedNearDuplicate) =>
        RevitCreatorSupport.BuildCleanedLoop(boundary, levelElevationFeet, shortCurveToleranceFeet,
            out collapsedNearDuplicate);

    /// <summary>
    /// Converts meters into Revit's internal feet, for example 3.048 m to 10 ft.
    /// </summary>
    private static double Feet(double meters) => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

    /// <summary>Default CeilingType: the doc default if set, else the first CeilingType in the document.</summary>
    private static ElementId ResolveCeilingType(Document doc)
    {
        // The document's default ceiling type wins; the first CeilingType found by the collector
        // is the fallback, and the collector gives InvalidElementId when there is none.
        var def = doc.GetDefaultElementTypeId(ElementTypeGroup.CeilingType);
        if (def != ElementId.InvalidElementId)
            return def;

        return new FilteredElementCollector(doc)
            .OfClass(typeof(CeilingType))
            .FirstElementId();
    }
}
