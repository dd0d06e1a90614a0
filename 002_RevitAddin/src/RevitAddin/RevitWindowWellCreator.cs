/*
 * Creates a window well as a Revit floor pad, reads a live pad's state back, and rewrites a pad in
 * place. CreateWindowWell works on the document last passed to SetActiveDocument. It resolves the
 * nearest level and a floor type, then builds a closed corner loop at the level's project-foot
 * elevation through BuildPadLoop. It then creates the floor and sets its height offset inside one
 * transaction. Every failure after the null-command check is logged and returns null instead of
 * throwing. ReadLive and WriteInPlace take the document as a parameter, and WriteInPlace reuses
 * BuildPadLoop through RewritePad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

public sealed class RevitWindowWellCreator : IWindowWellCreator
{
    private readonly ILogger _log;
    /// <summary>
    /// Null until SetActiveDocument supplies a document; while it is null, creation is deferred by
    /// returning null, and passing null again disables creation.
    /// </summary>
    private Document? _activeDocument;
    /// <summary>
    /// Shared by the transaction name and by the in-place write helpers, so created and rewritten
    /// pads are labelled the same way.
    /// </summary>
    private const string Noun = "Window Well";

    public RevitWindowWellCreator(ILogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public void SetActiveDocument(Document? document)
    {
        _activeDocument = document;
    }

    public long? CreateWindowWell(CreateWindowWellCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Read once into a local, so the rest of the call uses one document even if
        // SetActiveDocument replaces the field meanwhile.
        var document = _activeDocument;
        if (document is null)
        {
            _log.Warning("forward apply: no active document; deferring window well {Well}", command.SourceName);
            return null;
        }
        var level = RevitCreatorSupport.ResolveNearestLevel(document, command.LevelElevationMeters, command.LevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping window well {Well}", command.SourceName);
            return null;
        }
        var floorType = ResolveFloorType(document);
        // ResolveFloorType yields InvalidElementId only when there is neither a default floor type
        // nor any FloorType in the document.
        if (floorType == ElementId.InvalidElementId)
        {
            _log.Warning("forward apply: no FloorType in document; skipping window well {Well}", command.SourceName);
            return null;
        }
        try
        {
            // The loop is built before the transaction starts, so a degenerate footprint is
            // refused without opening a transaction.
            var loop = BuildPadLoop(command, RevitLevelElevation.ProjectFeet(level));
            if (loop is null)
            {
                _log.Warning("forward apply: window well {Well} pad is degenerate; skipping", command.SourceName);
                return null;
            }
            using var transaction = RevitDocumentWriteGuard.NewTransaction(
                document,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName));
            transaction.Start();
            var options = transaction.GetFailureHandlingOptions();
            // Installed before Floor.Create so that failures raised while creating the pad or
            // setting its offset pass through this preprocessor.
            options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);
            var pad = Floor.Create(document, new List<CurveLoop> { loop }, floorType, level.Id);
            // The height parameter may be missing or not settable; in that case the pad keeps its
            // default offset and the transaction still commits.
            var heightParameter = RevitCreatorSupport.SettableHeightAboveLevel(pad);
            heightParameter?.Set(RevitCreatorSupport.Feet(command.FloorTopOffsetMeters));
            // Any status other than Committed returns null, so callers never receive the id of a
            // pad that is not in the document.
            var status = transaction.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning("forward apply: window well {Well} not committed (status={Status})", command.SourceName, status);
                return null;
            }
            return pad.Id.Value;
        }
        catch (Exception ex)
        {
            // Exceptions from building, creating or committing are logged and swallowed, and the
            // method returns null.
            _log.Error(ex, "forward apply: window well creation failed for {Well}", command.SourceName);
            return null;
        }
    }

    /// Observe a live pad for the Revit-visible edit detector.
    public static WindowWellLive ReadLive(Document doc, Floor pad)
    {
        var sketch = RevitSketchRewrite.SketchOf(pad);
        var pinned = pad.Pinned;
        var corners = RevitSketchRewrite.ReadSingleLoop(sketch);
        var sketchEditable = RevitSketchRewrite.IsEditable(doc, sketch);
        var planar = RevitSketchRewrite.IsStraight(sketch);
        var levelId = RevitCreatorSupport.LevelIdOrNull(pad.LevelId);
        var candidates = RevitCreatorSupport.LevelCandidatesOf(doc);
        var offsetParameter = pad.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
        // Null when the parameter is missing or not stored as a double; otherwise the internal
        // feet value is converted to meters.
        double? topOffset = offsetParameter is { StorageType: StorageType.Double }
            ? RevitCreatorSupport.Meters(offsetParameter.AsDouble())
            : null;
        return new(pinned, corners, sketchEditable, planar, levelId, candidates, topOffset);
    }

    /// Apply an in-place rewrite of a live pad from the detected target; `false` when any
    /// requested field could not be written.
    public bool WriteInPlace(Document doc, Floor pad, CreateWindowWellCommand target, IReadOnlyList<ElementField> fields)
    {
        // Level is written first, and if it is refused, Footprint and HeightOffset are not attempted. A
        // field not listed counts as written, so an empty list returns true.
        var written = fields.Contains(ElementField.Level)
                      && !RevitInPlaceWrite.SetLevel(pad, BuiltInParameter.LEVEL_PARAM,
                          RevitCreatorSupport.ResolveNearestLevel(doc, target.LevelElevationMeters, target.LevelName),
                          Noun, target.SourceName)
            ? false
            : (!fields.Contains(ElementField.Footprint) || RewritePad(doc, pad, target))
              && (!fields.Contains(ElementField.HeightOffset)
                  || RevitInPlaceWrite.SetLength(pad, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM,
                      target.FloorTopOffsetMeters, Noun, target.SourceName));
        // Logged once per call with the requested field names, whether the outcome is written or
        // refused.
        _log.Debug(
            "forward apply: window well pad ElementId={Id} ({Well}) {Fields} in place: {Outcome}",
            pad.Id.Value,
            target.SourceName,
            string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            written ? "written" : "refused");
        return written;
    }

    private static bool RewritePad(Document doc, Floor pad, CreateWindowWellCommand target)
    {
        // The callback receives the sketch's plane elevation, so the footprint is rebuilt at the
        // pad's existing plane rather than at the target level. The footprint counts as written
        // once Rewrite returns.
        RevitSketchRewrite.Rewrite(doc, pad.SketchId, planeZ => BuildPadLoop(target, planeZ), Noun, target.SourceName);
        return true;
    }

    /// Build the pad's curve loop at the supplied project-foot plane elevation.
    /// Returns `null` when any two consecutive corners coincide.
    private static CurveLoop? BuildPadLoop(CreateWindowWellCommand command, double zFeet)
    {
        // X and Y are converted from meters to feet, and every corner gets the same zFeet, so the
        // loop is flat.
        var corners = command.PadCornersMeters()
            .Select(corner => new XYZ(
                RevitCreatorSupport.Feet(corner.X),
                RevitCreatorSupport.Feet(corner.Y),
                zFeet))
            .ToList();
        // Refuse the loop when consecutive corners coincide, including the wrap from
        // the last corner back to the first.
        if (corners.Where((corner, i) => corner.IsAlmostEqualTo(corners[(i + 1) % corners.Count])).Any())
        {
            // With four corners, index 3 is compared with index 0 because (3+1)%4 is 0. A single
            // coincident pair refuses the whole loop.
            return null;
        }
        var loop = new CurveLoop();
        for (var i = 0; i < corners.Count; i++)
        {
            // The modulo closes the loop: with four corners, i=3 draws the edge from corner 3 back
            // to corner 0, giving four edges. An empty corner list returns an empty loop.
            loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Count]));
        }
        return loop;
    }

    private static ElementId ResolveFloorType(Document doc)
    {
        var defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType);
        if (defaultId != ElementId.InvalidElementId)
        {
            return defaultId;
        }
        // Fallback when the document has no default floor type: the first FloorType the collector
        // finds, or InvalidElementId when there is none.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(FloorType))
            .FirstElementId();
    }
}
