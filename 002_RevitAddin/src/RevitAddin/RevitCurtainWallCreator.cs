using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using WallType = Autodesk.Revit.DB.WallType;
using CurtainGridLine = Autodesk.Revit.DB.CurtainGridLine;
using Line = Autodesk.Revit.DB.Line;
using WallKind = Autodesk.Revit.DB.WallKind;
using WallFunction = Autodesk.Revit.DB.WallFunction;
using CurtainGridLayout = RevitAddin.Core.CurtainGridLayout;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Creates a <see cref="Wall"/> hosted by a CURTAIN <see cref="WallType"/> — a curtain wall — and
/// rewrites an existing one in place. The curtain type is resolved or duplicated from the command
/// (function, empty panels, framing, grid layout); the wall then receives its explicit grid, grid
/// instance parameters, per-cell panel overrides and panel facets. Every stated intent Revit does not
/// hold is reported to the inapplicable-intent sink.
/// </summary>
public sealed class RevitCurtainWallCreator
{
    private readonly Serilog.ILogger _log;
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    /// <summary>
    /// The owed panel state and the staged profiles hold one pass's state, so an instance applies
    /// one command at a time.
    /// </summary>
    private Document? _activeDocument;

    public RevitCurtainWallCreator(Serilog.ILogger log, IInapplicableIntentSink? inapplicableIntents = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // May be null; every report and clean notice is then skipped.
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>
    /// Null is allowed; CreateCurtainWall then returns null until a document is set.
    /// </summary>
    public void SetActiveDocument(Document? document) => _activeDocument = document;

    /// <summary>The noun this creator names in its transactions and in-place writes.</summary>
    private const string Noun = "Curtain Wall";

    /// <summary>The field ids this class's type settling reports.</summary>
    private const string CurtainPanelField = "family_type.curtain_panel";
    private const string PanelTypeField = "family_type.panel_type";

    /// <summary>
    /// The Empty System Panel's owed settling — the type, plus whether THIS pass created it. Only a
    /// created type is changed; a reused one is left as it is.
    /// </summary>
    private (WallType Type, bool Created)? _emptyPanelsOwed;

    /// <summary>The field the mullion size shorthand reports under.</summary>
    private const string MullionSizeField = "family_type.mullion_width";

    /// <summary>The panel-level fields this class reports under.</summary>
    private const string PanelOverridesField = "panel_overrides";
    private const string PanelFacetsField = "panel_facets";

    /// <summary>
    /// The thickness, in metres, given to a solid panel type duplicated from a type that is not
    /// itself the "Solid" panel.
    /// </summary>
    private const double DefaultSolidPanelThicknessMeters = 0.05;

    /// <summary>
    /// The mullion profile families this pass STAGED before the transaction opens, keyed by profile
    /// family name: the staged file's path, or the reason staging was refused. A staged family is
    /// loaded (and removed from here) when its mullion type is minted; whatever is left is discarded.
    /// </summary>
    private Dictionary<string, (string? Path, string? Refused)> _stagedProfiles = new(StringComparer.Ordinal);

    /// <summary>The curtain type whose stated panel type is settled once the wall's cells exist
    /// (see <c>SettlePanelType</c>).</summary>
    private WallType? _panelTypeOwed;

    /// <summary>
    /// Apply <paramref name="command"/> and return the element id value of the created Curtain Wall.
    /// The host level is RESOLVED, not invented (see RevitCreatorSupport.ResolveNearestLevel), and any
    /// Revit-side failure becomes a clean skip (null), never a crash.
    /// </summary>
    public long? CreateCurtainWall(CreateCurtainWallCommand command, Action<long>? onSubElementCreated = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A non-null qualification result skips the command before any document work.
        if (CurtainWallQualification.Observe(command, _inapplicableIntents) is not null) return null;

        var doc = _activeDocument;
        if (doc == null) { _log.Warning("forward apply: no active document; deferring curtain wall {CurtainWall}", command.SourceName); return null; }

        if (ForwardTranslator.CurtainWallCurveInapplicableIntent(
            command,
            "Lanlafen AI did not place this curved curtain wall") is { } curveIntent)
        {
            _log.Warning("forward apply: curtain wall {CurtainWall} cannot be placed: {Reason}",
                command.SourceName, curveIntent.Reason);
            _inapplicableIntents?.Report(curveIntent);
            return null;
        }

        var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.BaseElevationMeters, command.BaseLevelName);
        if (level == null) { _log.Warning("forward apply: no Level in document; skipping curtain wall {CurtainWall}", command.SourceName); return null; }

        // Both ends sit at the level's elevation in feet. The base offset is applied separately
        // and is not baked into the points.
        var profileElevation = RevitLevelElevation.ProjectFeet(level);

        var typeId = FirstCurtainWallTypeId(doc);
        if (typeId == ElementId.InvalidElementId) { _log.Warning("forward apply: no curtain WallType in document; skipping curtain wall {CurtainWall}", command.SourceName); return null; }

        var heightFeet = RevitCreatorSupport.Feet(command.HeightMeters);
        if (heightFeet <= 0) { _log.Warning("forward apply: non-positive height ({Height} m); skipping curtain wall {CurtainWall}", command.HeightMeters, command.SourceName); return null; }

        var start = new XYZ(RevitCreatorSupport.Feet(command.StartXMeters), RevitCreatorSupport.Feet(command.StartYMeters), profileElevation);
        var end   = new XYZ(RevitCreatorSupport.Feet(command.EndXMeters),   RevitCreatorSupport.Feet(command.EndYMeters),   profileElevation);
        // IsAlmostEqualTo compares within Revit's tolerance, so a very short axis also counts as
        // zero-length.
        if (start.IsAlmostEqualTo(end)) { _log.Warning("forward apply: degenerate (zero-length) curtain wall {CurtainWall}; skipping", command.SourceName); return null; }

        try
        {
            // Mullion profile families are STAGED first: the staging must not run inside the
            // transaction.
            StageProfileFamilies(doc, command);

            Wall wall;
            IReadOnlyList<long> createdFacetIds;
            using (var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Apply, Noun, command.SourceName)))
            {
                tx.Start();
                var fho = tx.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
                // Roll back harmful host creation failures completely when the commit does not go through.
                fho.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(fho);

                // This call permits the base type's panel types before resolution. The next call
                // permits those of the resolved type, which may be a duplicate or a different
                // same-name type.
                PermitReferencedPanelTypes(doc, command, typeId);

                var createdTypeId = ResolveOrCreateCurtainType(doc, typeId, command);
                PermitReferencedPanelTypes(doc, command, createdTypeId);

                // Settled before the wall exists, so its panels are planned here rather than by
                // settling a finished wall.
                SettleEmptyPanelsBeforeTheWall(doc, command);

                var profileLoop = RevitCreatorSupport.BuildElevationProfileLoop(
                    command.ElevationProfile, start, end, command.BaseOffsetMeters);
                // A stated elevation profile builds a sketched wall shaped by that profile.
                // Otherwise the straight axis and heightFeet are used.
                if (profileLoop is not null)
                {
                    wall = RevitCreatorSupport.CreateProfiledWall(
                        doc, profileLoop, command.ElevationProfile, createdTypeId, level.Id,
                        command.BaseOffsetMeters, null);
                }
                else
                {
                    // The shared CurtainWallGeometry.Axis: the same curve the in-place line writer uses.
                    var axis = CurtainWallGeometry.Axis(command, RevitCreatorSupport.Meters(start.Z));
                    // Thrown inside the transaction, so the outer catch returns null and nothing
                    // is kept.
                    if (axis is null) throw new InvalidOperationException("The curtain host has no valid bounded location curve.");

                    var revitCurve = RevitCreatorSupport.ToRevitCurve(axis.Value);
                    wall = Wall.Create(doc, revitCurve, createdTypeId, level.Id, heightFeet,
                        RevitCreatorSupport.Feet(command.BaseOffsetMeters), flip: false, structural: false);
                }

                // Held at BOTH ends: joins are disallowed so the curtain wall's ends stay square.
                HoldEndsSquare(wall);

                // Replace empty cells and settle the panel type in the same wall-create transaction.
                SettleEmptyPanels(doc, command);
                SettlePanelType(doc, wall, command);

                // An explicit grid is placed line by line once the wall exists. On a curved wall a grid
                // that does not reach Revit rolls the whole wall back; on a straight one the wall is kept.
                if (CurtainWallGeometry.UsesExplicitGrid(command))
                {
                    try
                    {
                        // Regenerated so the new wall's curtain grid exists before lines are added
                        // to it.
                        doc.Regenerate();
                        var appliedGrid = ApplyExplicitGrid(doc, wall, command, start, end);
                        if (command.LocationCurveIsCurved && !appliedGrid)
                        {
                            throw new InvalidOperationException(
                                "The exact curved curtain grid did not reach Revit; the host transaction is rolled back.");
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                    {
                        // The rethrow leaves the transaction uncommitted, so disposal rolls the
                        // curved wall back and the outer catch returns null. A straight wall only
                        // reports the grid.
                        if (command.LocationCurveIsCurved) throw;
                        _log.Warning(ex,
                            "forward apply: curtain wall {CurtainWall} measured grid threw; the wall is kept",
                            command.SourceName);
                        ReportGridNotApplied(
                            command,
                            "Revit threw while applying the measured grid: " + ex.Message);
                    }
                }

                // Grid instance parameters after the Revit-created grid lines exist.
                ApplyGridInstanceParameters(wall, command);
                // Overrides come after the explicit grid and the grid parameters, so cell indices
                // are taken from the final grid.
                ApplyPanelOverrides(doc, wall, command);
                createdFacetIds = ApplyPanelFacets(doc, wall, command).Created;

                var status = tx.Commit();
                if (status != TransactionStatus.Committed)
                {
                    _log.Warning("forward apply: curtain wall {CurtainWall} not committed (status={Status})",
                        command.SourceName, status);
                    ReportRevitRefusal(command, RevitCreatorSupport.DescribeRollback(tx, status));
                    return null;
                }
            }

            // Facet ids are reported only after a successful commit; a rolled-back pass reports
            // none.
            foreach (var facetId in createdFacetIds)
                onSubElementCreated?.Invoke(facetId);

            return wall.Id.Value;
        }
        catch (Exception ex)
        {
            // Every exception ends here, including those thrown inside the transaction. That
            // transaction was disposed uncommitted, so nothing of this wall is kept.
            _log.Error(ex, "forward apply: curtain wall creation failed for {CurtainWall}", command.SourceName);
            return null;
        }
        finally
        {
            // Whatever staged profile family this pass did not load is discarded.
            DiscardStagedProfiles();
        }
    }

    private void ReportRevitRefusal(CreateCurtainWallCommand command, string rollback)
    {
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            "family_type",
            Requested: "the curtain wall as the design states it",
            Actual: "(no curtain wall placed)",
            Reason: $"Revit did not build it: {rollback}",
            Severity: "high"));
    }

    /// <summary>
    /// The live state of a curtain wall, or null when <paramref name="wall"/> is not hosted by a
    /// curtain type.
    /// </summary>
    public static CurtainWallLive? ReadLive(Document doc, Wall wall)
    {
        var type = wall.WallType;
        if (type == null || type.Kind != WallKind.Curtain) return null;

        return new CurtainWallLive(
            wall.Pinned,
            LocationLineRule.InPlan(RevitLocationLine.Read(wall)),
            RevitCreatorSupport.LevelIdOrNull(wall.LevelId),
            RevitCreatorSupport.LevelCandidatesOf(doc),
            LengthMetersOf(wall, BuiltInParameter.WALL_BASE_OFFSET),
            LengthMetersOf(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM),
            wall.SketchId != ElementId.InvalidElementId,
            ReadType(doc, type, wall),
            RevitCurtainGridStations.Read(wall),
            ReadPanelFacetDigest(doc, wall));
    }

    /// <summary>
    /// Writes the changed <paramref name="fields"/> of <paramref name="target"/> onto an existing
    /// curtain wall, stopping at the first field Revit refuses.
    /// </summary>
    public bool WriteInPlace(
        Document doc,
        Wall wall,
        CreateCurtainWallCommand target,
        IReadOnlyList<ElementField> fields,
        Action<long>? onSubElementCreated = null,
        Action<IReadOnlyCollection<long>>? onSubElementsDeleted = null)
    {
        if (CurtainWallQualification.Observe(target, _inapplicableIntents) is not null) return false;

        var name = target.SourceName;
        // Panel facets stand on the host's line, level and base offset, so a moved host rewrites them.
        var rewriteFacets = fields.Contains(ElementField.PanelFacets)
            || (target.PanelFacets is { Count: > 0 }
                && (fields.Contains(ElementField.LocationLine)
                    || fields.Contains(ElementField.BaseLevel)
                    || fields.Contains(ElementField.BaseOffset)));

        // The && chain stops at the first refusal, and any later fields stay unwritten. Level,
        // line and offset are written before the type, overrides and facets that stand on them.
        var written =
            (!fields.Contains(ElementField.BaseLevel)
                || RevitInPlaceWrite.SetLevel(wall, BuiltInParameter.WALL_BASE_CONSTRAINT,
                    RevitCreatorSupport.ResolveNearestLevel(doc, target.BaseElevationMeters, target.BaseLevelName), Noun, name))
            && (!fields.Contains(ElementField.LocationLine) || WriteLine(doc, wall, target))
            && (!fields.Contains(ElementField.BaseOffset)
                || RevitInPlaceWrite.SetLength(wall, BuiltInParameter.WALL_BASE_OFFSET, target.BaseOffsetMeters, Noun, name))
            && (!fields.Contains(ElementField.UnconnectedHeight)
                || RevitInPlaceWrite.SetLength(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM, target.HeightMeters, Noun, name))
            && (!fields.Contains(ElementField.FamilyType) || Retype(doc, wall, target))
            && (!fields.Contains(ElementField.PanelOverrides) || WritePanelOverridesInPlace(doc, wall, target))
            && (!rewriteFacets || WritePanelFacetsInPlace(doc, wall, target, onSubElementCreated, onSubElementsDeleted));

        _log.Debug("forward apply: curtain wall ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            wall.Id.Value, name, string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            written ? "written" : "refused");
        return written;
    }

    private static bool WriteLine(Document doc, Wall wall, CreateCurtainWallCommand target)
    {
        var current = RevitLocationLine.Read(wall);
        // The wall keeps its current elevation. With no readable location line, the axis is built
        // at elevation 0.
        var elevationFeet = current.HasValue ? current.Value.StartFeet.Z : 0d;
        var axis = CurtainWallGeometry.Axis(target, RevitCreatorSupport.Meters(elevationFeet));
        if (axis is not { } line) return false;
        return RevitLocationLine.Write(doc, wall, line, LocationLineRule.Joined, Noun, target.SourceName);
    }

    private bool Retype(Document doc, Wall wall, CreateCurtainWallCommand target)
    {
        // Staging runs before RetypeStaged opens its transaction. The finally deletes whatever was
        // staged but not loaded, even when the retype throws.
        StageProfileFamilies(doc, target);
        try
        {
            return RetypeStaged(doc, wall, target);
        }
        finally
        {
            DiscardStagedProfiles();
        }
    }

    private bool RetypeStaged(Document doc, Wall wall, CreateCurtainWallCommand target)
    {
        using var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Edit, Noun, target.SourceName));
        tx.Start();
        RevitInPlaceWrite.Suppress(tx);

        var baseTypeId = FirstCurtainWallTypeId(doc);
        // Panel types of the base type and the wall's current type are permitted before
        // resolution. Those of the resolved type are permitted after it.
        PermitReferencedPanelTypes(doc, target, baseTypeId, wall.GetTypeId());
        var typeId = ResolveOrCreateCurtainType(doc, baseTypeId, target);
        PermitReferencedPanelTypes(doc, target, typeId);

        // A retype that would change the wall's kind replaces the element rather than retyping it.
        if (doc.GetElement(typeId) is not WallType type
            || WallKindRetype.WouldReplaceElement(wall.WallType.Kind.ToString(), type.Kind.ToString()))
        {
            // Returning without Commit lets disposal roll the transaction back, undoing any type
            // this call duplicated.
            return false;
        }

        SettleEmptyPanelsBeforeTheWall(doc, target);
        // ChangeTypeId is called only when the type differs, so an unchanged wall is not retyped.
        if (wall.GetTypeId() != typeId) wall.ChangeTypeId(typeId);
        SettleEmptyPanels(doc, target);
        SettlePanelType(doc, wall, target);
        ApplyGridInstanceParameters(wall, target);

        // The type check comes first, so Commit is never called when the change did not hold, and
        // disposal rolls the edit back.
        return wall.GetTypeId() == typeId && tx.Commit() == TransactionStatus.Committed;
    }

    /// <summary>A DOUBLE length parameter's value in metres, or null.</summary>
    private static double? LengthMetersOf(Wall wall, BuiltInParameter which)
    {
        var parameter = wall.get_Parameter(which);
        if (parameter == null || parameter.StorageType != StorageType.Double) return null;
        return RevitCreatorSupport.Meters(parameter.AsDouble());
    }

    // — Grid layout --------------------------------------------------------------------------------

    private void ApplyGridLayout(WallType type, CreateCurtainWallCommand command)
    {
        // An explicit grid is placed line by line once the wall exists (ApplyExplicitGrid), so the
        // type carries no layout of its own.
        if (CurtainWallGeometry.UsesExplicitGrid(command))
        {
            // Only the two layouts are written. Spacing and adjust parameters keep what the
            // duplicated type held.
            TrySetInt(type, BuiltInParameter.SPACING_LAYOUT_1, 0);
            TrySetInt(type, BuiltInParameter.SPACING_LAYOUT_2, 0);
            return;
        }

        SetGridDirection(type,
            command.ULayout,
            command.UValue,
            BuiltInParameter.SPACING_LAYOUT_1,
            BuiltInParameter.SPACING_LENGTH_1);
        SetGridDirection(type,
            command.VLayout,
            command.VValue,
            BuiltInParameter.SPACING_LAYOUT_2,
            BuiltInParameter.SPACING_LENGTH_2);
        SetAdjustForMullionSize(type, command.UAdjustForMullionSize, BuiltInParameter.CURTAINGRID_ADJUST_BORDER_1);
        SetAdjustForMullionSize(type, command.VAdjustForMullionSize, BuiltInParameter.CURTAINGRID_ADJUST_BORDER_2);
    }

    /// <summary>
    /// Writes the per-wall grid parameters — cell counts, justification (unless grid overrides are
    /// stated) and angles — onto a straight curtain wall. A curved wall keeps its explicit grid.
    /// </summary>
    private void ApplyGridInstanceParameters(Wall wall, CreateCurtainWallCommand command)
    {
        if (command.LocationCurveIsCurved) return;

        SetGridCellCount(wall, command.ULayout, command.UValue,
            BuiltInParameter.SPACING_NUM_DIVISIONS_1);
        SetGridCellCount(wall, command.VLayout, command.VValue,
            BuiltInParameter.SPACING_NUM_DIVISIONS_2);

        if (command.GridOverrides is null)
        {
            SetGridJustification(wall, command.UJustification,
                BuiltInParameter.SPACING_JUSTIFICATION_1);
            SetGridJustification(wall, command.VJustification,
                BuiltInParameter.SPACING_JUSTIFICATION_2);
        }

        ApplyGridAngles(wall, command);
    }

    private bool WritePanelOverridesInPlace(Document doc, Wall wall, CreateCurtainWallCommand target)
    {
        using var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Edit, Noun, target.SourceName));
        tx.Start();
        RevitInPlaceWrite.Suppress(tx);
        ApplyPanelOverrides(doc, wall, target);
        return tx.Commit() == TransactionStatus.Committed;
    }

    private bool WritePanelFacetsInPlace(
        Document doc,
        Wall wall,
        CreateCurtainWallCommand target,
        Action<long>? onSubElementCreated = null,
        Action<IReadOnlyCollection<long>>? onSubElementsDeleted = null)
    {
        IReadOnlyList<long> deleted;
        IReadOnlyList<long> created;
        using (var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Edit, Noun, target.SourceName)))
        {
            tx.Start();
            RevitInPlaceWrite.Suppress(tx);
            (deleted, created) = ApplyPanelFacets(doc, wall, target);
            // On a failed commit no callback runs, so callers never hear of ids that were rolled
            // back.
            if (tx.Commit() != TransactionStatus.Committed) return false;
        }

        if (deleted.Count > 0) onSubElementsDeleted?.Invoke(deleted);
        foreach (var facetId in created)
            onSubElementCreated?.Invoke(facetId);
        return true;
    }

    private void SetGridJustification(Wall wall, string dslJustification, BuiltInParameter justificationParam)
    {
        if (CurtainGridLayout.ClassifyAlign(dslJustification) is { } align)
            TrySetInt(wall, justificationParam, (int)ToRevitAlign(align));
    }

    /// <summary>The cell count is written only for a count layout with a positive value.</summary>
    private void SetGridCellCount(Wall wall, string dslLayout, double dslValue, BuiltInParameter numberParam)
    {
        var layout = CurtainGridLayout.ClassifyLayout(dslLayout);
        // A distance layout, or a count of 0 or less, writes nothing and leaves the wall's current
        // count.
        if (!layout.HasValue || CurtainGridLayout.IsDistanceLayout(layout.Value) || dslValue <= 0) return;
        // Math.Round uses banker's rounding by default: 3.6 gives 4, 2.5 gives 2 and 3.5 gives 4.
        TrySetInt(wall, numberParam, (int)Math.Round(dslValue));
    }

    /// <summary>The layout, plus the spacing when a distance layout states a positive value.</summary>
    private void SetGridDirection(WallType type, string dslLayout, double dslValue,
        BuiltInParameter layoutParam, BuiltInParameter lengthParam)
    {
        var layout = CurtainGridLayout.ClassifyLayout(dslLayout);
        if (!layout.HasValue) return;

        TrySetInt(type, layoutParam, (int)ToRevitLayout(layout.Value));
        // A count layout puts no spacing on the type; its count is written per wall by
        // SetGridCellCount.
        if (dslValue > 0 && CurtainGridLayout.IsDistanceLayout(layout.Value))
            TrySetDouble(type, lengthParam, RevitCreatorSupport.Feet(dslValue));
    }

    /// <summary>
    /// Any layout other than fixed distance or fixed count maps to maximum spacing.
    /// </summary>
    private static SpacingRuleLayout ToRevitLayout(CurtainSpacingLayout layout) => layout switch
    {
        CurtainSpacingLayout.FixedDistance => SpacingRuleLayout.FixedDistance,
        CurtainSpacingLayout.FixedCount => SpacingRuleLayout.FixedNumber,
        _ => SpacingRuleLayout.MaximumSpacing,
    };

    /// <summary>
    /// Any alignment other than beginning or center maps to end.
    /// </summary>
    private static CurtainGridAlignType ToRevitAlign(CurtainGridAlign align) => align switch
    {
        CurtainGridAlign.Beginning => CurtainGridAlignType.Beginning,
        CurtainGridAlign.Center => CurtainGridAlignType.Center,
        _ => CurtainGridAlignType.End,
    };

    private void TrySetInt(Element element, BuiltInParameter which, int value)
    {
        var parameter = element.get_Parameter(which);
        // A missing or read-only parameter is logged and skipped, never thrown, so one absent grid
        // parameter does not abort the wall.
        if (parameter == null)
        {
            _log.Warning("forward apply: curtain grid parameter {Param} does not exist on {Kind} '{Name}' (id {Id}) — the authored value {Value} was DROPPED (it belongs on the element that carries the parameter)",
                which, element.GetType().Name, element.Name, element.Id.Value, value);
            return;
        }
        if (parameter.IsReadOnly)
        {
            _log.Warning("forward apply: curtain grid parameter {Param} is read-only on {Kind} '{Name}' (id {Id}) — the authored value {Value} was DROPPED",
                which, element.GetType().Name, element.Name, element.Id.Value, value);
            return;
        }
        parameter.Set(value);
    }

    private void TrySetDouble(Element element, BuiltInParameter which, double value)
    {
        var parameter = element.get_Parameter(which);
        if (parameter != null && !parameter.IsReadOnly)
        {
            parameter.Set(value);
            return;
        }
        _log.Warning("forward apply: curtain grid parameter {Param} is absent or read-only on {Kind} '{Name}' (id {Id}) — the authored spacing {Value} ft was DROPPED",
            which, element.GetType().Name, element.Name, element.Id.Value, value);
    }

    // — Layout helpers -----------------------------------------------------------------------------

    /// <summary>First <see cref="WallType"/> with a CURTAIN <see cref="WallKind"/> (a measured-grid
    /// type only when nothing else is loaded), or <see cref="ElementId.InvalidElementId"/> if the
    /// document has none loaded.</summary>
    private static ElementId FirstCurtainWallTypeId(Document doc)
    {
        var curtainTypes = RevitCreatorSupport.WallTypesOf(doc)
            .Where(t => t.Kind == WallKind.Curtain)
            .ToList();
        // The suffix test is ordinal and case-sensitive. A type ending in " Measured Grid" is
        // chosen only when every curtain type carries that suffix.
        var type = curtainTypes.FirstOrDefault(x => !x.Name.EndsWith(" Measured Grid", StringComparison.Ordinal))
             ?? curtainTypes.FirstOrDefault();
        return type?.Id ?? ElementId.InvalidElementId;
    }

    private ElementId ResolveOrCreateCurtainType(Document doc, ElementId baseTypeId, CreateCurtainWallCommand command)
    {
        // Carried state from a prior pass would settle a panel this pass never planned.
        _panelTypeOwed = null;

        // When the base id is not a WallType it is returned unchanged, and no curtain type is
        // looked up or duplicated.
        if (doc.GetElement(baseTypeId) is not WallType baseType) return baseTypeId;

        var dslName = CurtainWallTypeResolution.DslTypeName(command);
        var sameTypeExists = FindCurtainWallTypeByName(doc, dslName);
        var sameTypeLive = sameTypeExists is null ? null : ReadType(doc, sameTypeExists);

        // One pure function decides the type's name and what is stamped on it. Existing same-name
        // types are reused only when they already hold what the command states.
        var framing = CurtainFramingRequest.Of(command);
        var gridType = CurtainGridTypeRequest.Of(command);
        var plan = CurtainWallTypeResolution.Plan(
            dslName, sameTypeLive?.Function, sameTypeLive?.EmptyPanels ?? false,
            command.Function, command.EmptyPanels,
            framing.HeldBy(sameTypeLive?.Framing), framing.Suffix,
            gridType.HeldBy(sameTypeLive), gridType.Suffix);
        var typeName = plan.TypeName;

        // The planned type is revalidated against the live type: a same-name type that no longer
        // holds the grid is left untouched rather than silently reused.
        var typeExists = string.Equals(typeName, dslName, StringComparison.Ordinal)
            ? sameTypeExists
            : FindCurtainWallTypeByName(doc, typeName);
        // Throwing here rolls back the whole wall. An existing type that lost the grid is neither
        // reused nor rewritten.
        if (typeExists is not null && !gridType.HeldBy(ReadType(doc, typeExists)))
        {
            throw new InvalidOperationException(
                $"Curtain type '{typeName}' no longer holds the requested grid; it was left unchanged.");
        }
        var created = typeExists is null;

        if (typeExists is null)
        {
            try
            {
                // A suffixed type is duplicated from the same-name type when one exists, and from
                // the base otherwise, so it starts from that type's settings.
                typeExists = (WallType)((sameTypeExists ?? baseType).Duplicate(typeName));
                RevitCreatorSupport.RegisterWallType(doc, typeExists);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                // Revit's refusal of the duplicate becomes an InvalidOperationException, which
                // aborts the whole apply.
                throw new InvalidOperationException(
                    $"Curtain type '{typeName}' cannot be duplicated; existing types were left unchanged.", ex);
            }
        }

        ApplyFunction(typeExists, plan, created, command);

        // Framing and grid layout are written only on a type this pass created, so edits to an
        // existing type survive a re-apply.
        if (created)
        {
            ApplyFraming(doc, typeExists, command);
            ApplyGridLayout(typeExists, command);
        }

        // This is always assigned, so a plan without empty panels also clears owed state left by
        // an earlier pass.
        _emptyPanelsOwed = plan.StampEmptyPanels ? (typeExists, created) : null;

        return typeExists.Id;
    }

    // — Curtain function and empty panels --------------------------------------------------------

    /// <summary>Stamp the planned <see cref="WallFunction"/> on a created type; on a reused type
    /// whose function differs, only warn — other elements may already share that type.</summary>
    private void ApplyFunction(WallType type, CurtainTypePlan plan, bool created, CreateCurtainWallCommand command)
    {
        // A null FunctionToStamp leaves the function alone, whether the type was created or
        // reused.
        if (plan.FunctionToStamp is not int functionToStamp) return;

        if (created)
        {
            type.Function = (WallFunction)functionToStamp;
            return;
        }

        if ((int)type.Function != functionToStamp)
        {
            _log.Warning(
                "forward apply: existing curtain type {Type} matches the planned name but carries function {Live} rather than the requested {Requested} — reusing it as-is for {CurtainWall} rather than re-functioning a type other elements may share",
                type.Name, type.Function, command.Function, command.SourceName);
        }
    }

    /// <summary>
    /// Sets Revit's own Empty System Panel as the curtain panel of a type this pass created and
    /// whose plan stamps empty panels. A reused type is left as it is.
    /// </summary>
    private void SettleEmptyPanels(Document doc, CreateCurtainWallCommand command)
    {
        if (_emptyPanelsOwed is not ({ } type, var created)) return;
        _emptyPanelsOwed = null;

        if (!created)
        {
            _log.Warning(
                "forward apply: existing curtain type {Type} matches the planned name for {CurtainWall}; its Curtain Panel is reused as-is (empty: {Empty}) rather than changed on a type other elements may share",
                type.Name, command.SourceName, RevitCurtainGridCells.HasEmptyPanels(doc, type));
            return;
        }

        doc.Regenerate();
        var emptyTypeId = RevitCurtainGridCells.EmptySystemPanelTypeId(doc);
        // Set returns false when Revit refuses the value. That, a missing or read-only parameter,
        // or no empty type all fall through to the report.
        if (emptyTypeId != null && type.get_Parameter(BuiltInParameter.AUTO_PANEL_WALL) is { } panel
            && !panel.IsReadOnly && panel.Set(emptyTypeId))
        {
            _inapplicableIntents?.ReportClean(command.SourceName, CurtainPanelField);
            return;
        }
        _log.Warning("forward apply: curtain type {Type} for {CurtainWall} could not take Revit's Empty System Panel",
            type.Name, command.SourceName);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName, CurtainPanelField,
            Requested: "empty curtain panels (Revit's Empty System Panel)",
            Actual: $"the curtain type's own panel on '{type.Name}'",
            Reason: "the document has no writable 'Empty System Panel' type, so this curtain wall's cells are not empty. Load or keep the Empty System Panel in the project (it ships with Revit's templates) and re-apply.",
            Severity: "high"));
    }

    private static void PermitReferencedPanelTypes(
        Document doc, CreateCurtainWallCommand command, params ElementId?[] curtainTypeIds)
    {
        var referenced = curtainTypeIds
            .Select(doc.GetElement)
            .OfType<WallType>()
            .Select(RevitCurtainGridCells.DefaultPanelTypeId);
        // The Empty System Panel is permitted only when the command asks for empty panels.
        if (command.EmptyPanels && RevitCurtainGridCells.EmptySystemPanelTypeId(doc) is { } emptyTypeId)
            referenced = referenced.Append(emptyTypeId);

        // Distinct means a panel type shared by several curtain types is permitted once.
        foreach (var type in referenced
            .Distinct()
            .Select(doc.GetElement)
            .OfType<ElementType>())
        {
            RevitNativePreservation.PermitTypeReference(type);
        }
    }

    /// <summary>Settle empty panels before the wall is created when the document holds an Empty
    /// System Panel.</summary>
    private void SettleEmptyPanelsBeforeTheWall(Document doc, CreateCurtainWallCommand command)
    {
        // The owed state is cleared by whichever settle runs first. The call after the wall exists
        // therefore does nothing when this one ran; it acts only when no Empty System Panel was
        // found here, and it looks again after regeneration.
        if (RevitCurtainGridCells.EmptySystemPanelTypeId(doc) is not null)
            SettleEmptyPanels(doc, command);
    }

    /// <summary>A curtain <see cref="WallType"/> named exactly <paramref name="name"/>, or null.</summary>
    private static WallType? FindCurtainWallTypeByName(Document doc, string name)
    {
        // The name filter only narrows the search. The exact, case-sensitive Name comparison and
        // the curtain kind decide the match.
        return RevitCreatorSupport.HostTypesOf(doc)
            .Named(typeof(WallType), RevitName.FromDsl(name))
            .OfType<WallType>()
            .FirstOrDefault(type =>
                type.Kind == WallKind.Curtain && type.Name == name);
    }

    // — Framing -------------------------------------------------------------------------------------

    /// <summary>
    /// Stage each mullion profile family an outline slot names and the document lacks, BEFORE the
    /// transaction opens.
    /// </summary>
    private void StageProfileFamilies(Document doc, CreateCurtainWallCommand command)
    {
        // A fresh map each pass, so a pass never loads or deletes another pass's staging.
        _stagedProfiles = new Dictionary<string, (string?, string?)>(StringComparer.Ordinal);
        foreach (var spec in CurtainMullionSlots.All
            .Select(slot => command.MullionSlots?.Of(slot))
            .OfType<MullionSlotStatement.Outline>()
            .Select(MullionTypeSpecs.SpecOf))
        {
            var name = spec.ProfileFamilyName;
            if (_stagedProfiles.ContainsKey(name)) continue;
            // A family that is already loaded is not staged; ProfileSymbol takes it from the
            // document instead.
            if (RevitMullionProfileFamily.Loaded(doc, name) != null) continue;
            _stagedProfiles[name] = RevitMullionProfileFamily.Stage(doc.Application, name, spec.ProfileLoop.Value);
        }
    }

    /// <summary>Delete every staged profile file this pass did not load, and forget the staging.</summary>
    private void DiscardStagedProfiles()
    {
        // Refused entries have no path, so only files that were actually staged are deleted.
        foreach (var path in _stagedProfiles.Values.Select(staged => staged.Path).OfType<string>())
            File.Delete(path);
        _stagedProfiles.Clear();
    }

    /// <summary>
    /// Settle the panel the design stated, once the wall's cells exist — see
    /// <see cref="ApplyPanelType"/>.
    /// </summary>
    private void SettlePanelType(Document doc, Wall wall, CreateCurtainWallCommand command)
    {
        if (_panelTypeOwed is not { } type) return;
        _panelTypeOwed = null;

        // Regenerated so the wall's panels exist when PanelTemplate reads them.
        doc.Regenerate();
        ApplyPanelType(doc, type, wall, command);
    }

    /// <summary>
    /// <c>family_type.panel_type</c>: stand the stated System Panel type on the curtain type, or report
    /// why the panels keep another type.
    /// </summary>
    private void ApplyPanelType(Document doc, WallType type, Wall wall, CreateCurtainWallCommand command)
    {
        if (command.PanelType is not { } panel) return;

        // An empty cell has no glass, so a design that also asks for empty panels gets no panel type.
        var refused = command.EmptyPanels ? "the design also asks for empty panels, and an empty cell has no glass to stand off the plane" : RevitCurtainPanelTypes.Stand(doc, type, PanelTemplate(doc, wall, type), panel, BuiltInParameter.AUTO_PANEL_WALL);
        // When empty panels are stated, Stand is never called and the refusal is reported at low
        // risk.
        if (refused == null)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, PanelTypeField);
            return;
        }

        _log.Warning("forward apply: curtain wall {CurtainWall}: panel type '{Panel}' not applied: {Reason}",
            command.SourceName, panel.Name, refused);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName, PanelTypeField,
            Requested: $"the System Panel type '{panel.Name}' ({panel.OffsetMeters} m offset, {panel.ThicknessMeters} m thick)",
            Actual: $"the curtain type's own panel on '{type.Name}'",
            Reason: $"The panels keep another type because {refused}.",
            Severity: command.EmptyPanels ? "low" : "high"));
    }

    /// <summary>The first panel type — of the wall's live panels, then the type's default panel —
    /// that reads as a panel record.</summary>
    private ElementType? PanelTemplate(Document doc, Wall wall, WallType type)
    {
        // Live panel types come before the type's default panel. A wall with no curtain grid
        // contributes none.
        var template = (wall.CurtainGrid?.GetPanelIds() ?? new List<ElementId>())
            .Select(id => doc.GetElement(id)?.GetTypeId())
            .OfType<ElementId>()
            .Append(RevitCurtainGridCells.DefaultPanelTypeId(type))
            .Select(doc.GetElement)
            .OfType<ElementType>()
            .FirstOrDefault(candidate => RevitMullionTypes.PanelRecord(candidate) is not null);
        _log.Debug("forward apply: curtain wall panel type template: {Class} '{Name}'",
            template?.GetType().Name, template?.Name);
        return template;
    }

    /// <summary>Adjust-for-Mullion-Size: written as 1/0 when stated, left alone when null.</summary>
    private void SetAdjustForMullionSize(WallType type, bool? adjust, BuiltInParameter which)
    {
        if (adjust is { } value)
            TrySetInt(type, which, value ? 1 : 0);
    }

    /// <summary>Adjust-for-Mullion-Size read back from a type: true iff the Integer parameter holds
    /// nonzero, null when it is missing or not an Integer.</summary>
    private static bool? AdjustOf(WallType type, BuiltInParameter which)
    {
        var parameter = type.get_Parameter(which);
        if (parameter == null || parameter.StorageType != StorageType.Integer) return null;
        return parameter.AsInteger() != 0;
    }

    // — Explicit grid -------------------------------------------------------------------------------

    /// <summary>
    /// Places the command's explicit grid lines on the created wall, whole or not at all: a refused
    /// or misplaced line removes every line already placed and reports the grid as not applied.
    /// </summary>
    private bool ApplyExplicitGrid(Document doc, Wall wall, CreateCurtainWallCommand command, XYZ start, XYZ end)
    {
        // A curved wall takes its anchors already resolved on the command and skips planning, so
        // it never has a rejection.
        var plan = command.LocationCurveIsCurved
            ? new CurtainGridPlanResult(Array.Empty<CurtainGridAnchor>(), null)
            : CurtainGridPlan.Plan(command);
        if (plan.Rejection != null)
        {
            ReportGridNotApplied(command, plan.Rejection);
            return false;
        }

        var grid = wall.CurtainGrid;
        if (grid == null)
        {
            ReportGridNotApplied(command, "the created wall has no curtain grid (its type is not a curtain type).");
            return false;
        }

        var along = (end - start).Normalize();
        var basePoint = start + XYZ.BasisZ * RevitCreatorSupport.Feet(command.BaseOffsetMeters);

        // Anchor X and Y are absolute plan positions, and only Z is measured up from basePoint.
        // For example, Z of 1.0 m lands about 3.28 ft above it.
        XYZ AnchorPoint(PointXYZ point) => new(
            RevitCreatorSupport.Feet(point.X),
            RevitCreatorSupport.Feet(point.Y),
            basePoint.Z + RevitCreatorSupport.Feet(point.Z));

        IReadOnlyList<(bool DividesLength, XYZ Position)> lines = command.LocationCurveIsCurved
            ? command.ResolvedUGridAnchors!.Value.Select(point => (DividesLength: true, Position: AnchorPoint(point)))
                .Concat(command.ResolvedVGridAnchors!.Value.Select(point => (DividesLength: false, Position: AnchorPoint(point))))
                .ToList()
            : plan.Anchors.Select(anchor => (
                    DividesLength: anchor.DividesLength,
                    Position: basePoint
                        + along * RevitCreatorSupport.Feet(anchor.AlongMeters)
                        + XYZ.BasisZ * RevitCreatorSupport.Feet(anchor.UpMeters)))
                .ToList();

        // Which of Revit's grids divides the length is learned from the first line placed.
        var uDividesLength = true;
        var oriented = false;
        var placed = new List<ElementId>(lines.Count);
        foreach (var (dividesLength, position) in lines)
        {
            // isUGridLine is true when the line's role matches uDividesLength. Before any flip, a
            // length-dividing line goes in as U; after a flip it goes in as V.
            var line = TryAddGridLine(grid, dividesLength == uDividesLength, position, command);
            if (line != null && !oriented)
            {
                oriented = true;
                // The first line Revit places decides the mapping. If a line asked for as dividing
                // the length comes out horizontal (or the reverse), Revit's U and V are swapped
                // for this wall.
                if (RunsVertically(line) != dividesLength)
                {
                    // The misoriented probe line is deleted and re-added at the same position on
                    // the other grid. Every later line uses the flipped mapping, and orientation
                    // is never tested again.
                    RemoveGridLines(doc, new[] { line.Id }, command);
                    uDividesLength = !uDividesLength;
                    _log.Debug("[apply] curtain grid {CurtainWall}: Revit's U grid line divides the {Divides}",
                        command.SourceName, uDividesLength ? "length" : "height");
                    line = TryAddGridLine(grid, dividesLength == uDividesLength, position, command);
                }
            }

            // A line that runs the wrong way or lands more than 1 mm (in feet) off its anchor is refused.
            if (line != null
                && (RunsVertically(line) != dividesLength || line.FullCurve.Distance(position) > 0.003280839895013123))
            {
                // A line that runs the wrong way or lands more than 0.00328 ft (0.001 m / 0.3048)
                // off its anchor is added to placed before it is dropped. The cleanup below then
                // removes it along with every earlier line.
                placed.Add(line.Id);
                line = null;
            }

            // Null here covers a line Revit threw on, a retry that failed, and a misplaced line.
            // Any of them ends the grid, which is applied whole or not at all.
            if (line == null)
            {
                RemoveGridLines(doc, placed, command);
                ReportGridNotApplied(command,
                    $"Revit refused an explicit grid line, so all {placed.Count} line(s) already placed of {lines.Count} were removed — the grid is applied whole or not at all.");
                return false;
            }
            placed.Add(line.Id);
        }

        _log.Debug("[apply] curtain grid {CurtainWall}: {Lines} explicit line(s) applied ({U} dividing the length, {V} the height)",
            command.SourceName, lines.Count, lines.Count(l => l.DividesLength), lines.Count(l => !l.DividesLength));
        _inapplicableIntents?.ReportClean(command.SourceName, GridField(command));
        return true;
    }

    private static string GridField(CreateCurtainWallCommand command)
        => command.GridOverrides is not null ? "grid_overrides" : "family_type";

    private CurtainGridLine? TryAddGridLine(CurtainGrid grid, bool isUGridLine, XYZ position, CreateCurtainWallCommand command)
    {
        try
        {
            // Passing false makes the line run across the whole grid rather than a single segment.
            return grid.AddGridLine(isUGridLine, position, false);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            _log.Warning(ex, "forward apply: curtain wall {CurtainWall} rejected an explicit grid line at {Position}",
                command.SourceName, position);
            return null;
        }
    }

    private void RemoveGridLines(Document doc, IReadOnlyCollection<ElementId> ids, CreateCurtainWallCommand command)
    {
        if (ids.Count == 0) return;
        try
        {
            doc.Delete(ids.ToList());
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // Rethrown on a curved wall, so lines that cannot be removed roll the whole host back
            // rather than staying as a partial grid.
            if (command.LocationCurveIsCurved) throw;
            _log.Warning(ex, "forward apply: curtain wall {CurtainWall} could not remove {Count} explicit grid line(s)",
                command.SourceName, ids.Count);
        }
    }

    private static bool RunsVertically(CurtainGridLine line)
    {
        var curve = line.FullCurve;
        var first = curve.GetEndPoint(0);
        var second = curve.GetEndPoint(1);
        return CurtainGridPlan.RunsVertically(
            new PointXYZ(first.X, first.Y, first.Z),
            new PointXYZ(second.X, second.Y, second.Z));
    }

    private void ReportGridNotApplied(CreateCurtainWallCommand command, string reason)
    {
        _log.Warning("forward apply: curtain wall {CurtainWall} explicit grid NOT applied — {Reason}",
            command.SourceName, reason);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName, GridField(command),
            Requested: "the resolved interior grid lines",
            Actual: "the curtain type's own grid layout",
            Reason: reason,
            Severity: "high"));
    }

    /// <summary>Disallows joins at both ends of the wall.</summary>
    private static void HoldEndsSquare(Wall wall)
    {
        WallUtils.DisallowWallJoinAtEnd(wall, 0);
        WallUtils.DisallowWallJoinAtEnd(wall, 1);
    }

    // — Mullions ------------------------------------------------------------------------------------

    /// <summary>
    /// Plans and applies the mullion type of every slot on a created curtain type: stated slots are
    /// reported one by one, the first refusal of an unstated slot under the mullion-size shorthand.
    /// </summary>
    private void ApplyFraming(Document doc, WallType type, CreateCurtainWallCommand command)
    {
        var slots = command.MullionSlots ?? new CurtainMullionSlots(null, null, null, null, null, null);
        var plans = CurtainMullionSlotPlan.Plan(
            slots,
            RevitMullionTypes.Held(doc, type).ToDictionary(
                entry => entry.Key,
                entry => RevitMullionTypes.Record(entry.Value, false)),
            RevitMullionTypes.Records(doc, StatesLeggedCorner(slots)),
            command.MullionWidthMeters,
            command.MullionDepthMeters,
            RevitProjectUnitsReader.MintsInInches(doc));

        var minted = new Dictionary<string, MullionType>(StringComparer.Ordinal);
        string? shorthandRefusal = null;
        foreach (var (slot, plan) in plans)
        {
            var refusal = ApplySlot(doc, type, slot, plan, minted);
            // Stated slots get their own report. Unstated slots share the mullion-size report,
            // which keeps only the first refusal among them.
            if (slots.Of(slot) is not null) ReportSlot(command, slot, refusal);
            else shorthandRefusal ??= refusal;
        }

        ReportShorthand(command, type, shorthandRefusal);
        // ApplyFraming runs only on a type this pass created, so a stated panel type is settled
        // only on such a type. A reused type never owes one.
        _panelTypeOwed = command.PanelType is null ? null : type;
    }

    /// <summary>Sets one slot's mullion type; returns the refusal, or null when it held.</summary>
    private string? ApplySlot(Document doc, WallType type, MullionSlot slot, MullionSlotPlan plan,
        Dictionary<string, MullionType> minted)
    {
        if (plan is MullionSlotPlan.Keep) return null;

        ElementId? typeId;
        string? refusal;
        if (plan is MullionSlotPlan.Stand stand)
        {
            (typeId, refusal) = StandOn(doc, stand, minted);
        }
        else
        {
            // Any plan other than Keep or Stand writes InvalidElementId to the slot's parameter
            // rather than a mullion type.
            typeId = ElementId.InvalidElementId;
            refusal = null;
        }
        // Null means the plan produced no type. The slot parameter is left untouched and the
        // refusal is returned.
        if (typeId == null) return refusal;

        var parameter = type.get_Parameter(RevitMullionTypes.SlotParameters[slot]);
        if (parameter == null || parameter.IsReadOnly || !parameter.Set(typeId))
            return "Revit refused the mullion type on the curtain type's " + CurtainMullionSlots.DslField(slot);
        return null;
    }

    private (ElementId? TypeId, string? Refusal) StandOn(Document doc, MullionSlotPlan.Stand stand,
        Dictionary<string, MullionType> minted)
    {
        switch (stand.Type)
        {
            // A Use plan whose id no longer resolves to a mullion type falls through to the
            // default case.
            case FramingTypePlan.Use use when doc.GetElement(new ElementId(use.TypeId)) is MullionType used:
                RevitNativePreservation.PermitTypeReference(used);
                return (used.Id, null);
            case FramingTypePlan.Mint mint:
                // Slots that plan the same minted name share one duplicate, because a second
                // Duplicate under a name already in use would be refused.
                if (minted.TryGetValue(mint.Name, out var already)) return (already.Id, null);
                var (created, refusal) = MintMullion(doc, mint, stand.Spec);
                // Only a duplicate that held is cached. After a refusal the duplicate was deleted,
                // so the next slot naming it mints again.
                if (created != null) minted[mint.Name] = created;
                return (created?.Id, refusal);
            case FramingTypePlan.Refuse refuse:
                return (null, refuse.Reason);
            default:
                return (null, "the mullion type the plan named is gone");
        }
    }

    /// <summary>Duplicates the planned base mullion type and writes the stated profile and sizes on
    /// the duplicate — a whole type or none: a duplicate that does not hold them is deleted.</summary>
    private (MullionType? Type, string? Refusal) MintMullion(Document doc, FramingTypePlan.Mint mint, MullionTypeSpec spec)
    {
        if (doc.GetElement(new ElementId(mint.BaseTypeId)) is not MullionType baseType)
            return (null, "the mullion type to duplicate is gone");

        var type = (MullionType)baseType.Duplicate(mint.Name);
        // Only an outline mullion takes a profile family; other shapes go straight to their sizes.
        var refusal = spec.Shape == MullionShape.Outline ? SetProfile(doc, type, spec) : null;
        // Sizes are written only when the profile held, and the first refusal wins. Any refusal
        // deletes the duplicate, so no half-written type remains.
        refusal ??= RevitMullionTypes.WriteSizes(type, spec) ? null : $"Revit did not hold the sizes written on '{mint.Name}'";
        if (refusal == null)
        {
            _log.Debug("forward apply: minted mullion type '{Name}' ({Shape})", mint.Name, spec.Shape);
            return (type, null);
        }

        doc.Delete(type.Id);
        return (null, refusal);
    }

    private string? SetProfile(Document doc, MullionType type, MullionTypeSpec spec)
    {
        var (symbol, refusal) = ProfileSymbol(doc, spec.ProfileFamilyName);
        if (symbol == null) return refusal;

        var parameter = type.get_Parameter(BuiltInParameter.MULLION_PROFILE);
        if (parameter == null || parameter.IsReadOnly || !parameter.Set(symbol.Id))
            return $"Revit refused the profile family '{spec.ProfileFamilyName}' on '{type.Name}'";
        return null;
    }

    private static bool StatesLeggedCorner(CurtainMullionSlots slots)
        => CurtainMullionSlots.All.Any(slot =>
            slots.Of(slot) is MullionSlotStatement.LCorner or MullionSlotStatement.VCorner);

    /// <summary>The profile family's symbol — already loaded, or loaded from this pass's staging —
    /// with the reason to report when there is none.</summary>
    private (FamilySymbol? Symbol, string? Refusal) ProfileSymbol(Document doc, string name)
    {
        var loaded = RevitMullionProfileFamily.Loaded(doc, name);
        if (loaded != null)
            return (RevitMullionProfileFamily.SymbolOf(doc, loaded), $"the profile family '{name}' holds no type");

        // A name that was never staged yields the default tuple, whose null Refused falls back to
        // the not-staged message.
        if (!_stagedProfiles.TryGetValue(name, out var staged) || staged.Path == null)
            return (null, staged.Refused ?? $"the profile family '{name}' was not staged");

        // Removed from the staging before loading, so DiscardStagedProfiles does not delete this
        // file. Only staged files that were never loaded are deleted.
        _stagedProfiles.Remove(name);
        return (RevitMullionProfileFamily.Load(doc, staged.Path), $"Revit did not load the profile family '{name}'");
    }

    private void ReportSlot(CreateCurtainWallCommand command, MullionSlot slot, string? refusal)
    {
        var field = "family_type." + CurtainMullionSlots.DslField(slot);
        if (refusal == null)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, field);
            return;
        }

        _log.Warning("forward apply: curtain wall {CurtainWall}: {Slot} not built: {Reason}",
            command.SourceName, field, refusal);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName, field,
            Requested: "the mullion the design states in " + CurtainMullionSlots.DslField(slot),
            Actual: "the mullion the curtain type was duplicated with",
            Reason: $"That slot keeps another mullion because {refusal}; its glass and rails do not stand where the design puts them.",
            Severity: "high"));
    }

    private void ReportShorthand(CreateCurtainWallCommand command, WallType type, string? refusal)
    {
        if (refusal == null)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, MullionSizeField);
            return;
        }

        _log.Warning("forward apply: curtain wall {CurtainWall}: mullions not sized {Width} x {Depth} m: {Reason}",
            command.SourceName, command.MullionWidthMeters, command.MullionDepthMeters, refusal);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName, MullionSizeField,
            Requested: $"{command.MullionWidthMeters} x {command.MullionDepthMeters} m mullions",
            Actual: $"the mullions of the curtain type '{type.Name}' was duplicated from",
            Reason: $"The mullions keep another size because {refusal}.",
            Severity: "low"));
    }

    // — Grid angles -----------------------------------------------------------------------------

    /// <summary>
    /// Grid ANGLES, both directions: written on the wall's parameter, else on its curtain grid; a
    /// non-zero angle that has nowhere to go is warned, never silent.
    /// </summary>
    private void ApplyGridAngles(Wall wall, CreateCurtainWallCommand command)
    {
        SetGridAngle(wall, command.UAngleRadians, BuiltInParameter.CURTAINGRID_ANGLE_1, true);
        SetGridAngle(wall, command.VAngleRadians, BuiltInParameter.CURTAINGRID_ANGLE_2, false);
    }

    private void SetGridAngle(Wall wall, double angleRadians, BuiltInParameter which, bool isU)
    {
        var p = wall.get_Parameter(which);
        if (p is not null && !p.IsReadOnly)
        {
            // The angle is written only when it differs by more than 1e-7 rad, so an unchanged
            // angle is not rewritten.
            if (Math.Abs(p.AsDouble() - angleRadians) > 1.0E-7) p.Set(angleRadians);
            return;
        }

        // Past this point the parameter is missing or read-only. An angle within 1e-9 rad of zero
        // needs no fallback.
        if (Math.Abs(angleRadians) <= 1.0E-9) return;
        if (wall.CurtainGrid is { } grid)
        {
            if (isU) grid.Grid1Angle = angleRadians; else grid.Grid2Angle = angleRadians;
        }
        else _log.Warning("forward apply: curtain wall {Name} has no writable angle parameter {Param}; angle {Angle} rad was dropped", wall.Name, which, angleRadians);
    }

    /// <summary>A DOUBLE parameter's value in radians, or null.</summary>
    private static double? AngleRadiansOf(Wall? wall, BuiltInParameter which)
    {
        var parameter = wall?.get_Parameter(which);
        if (parameter == null || parameter.StorageType != StorageType.Double) return null;
        return parameter.AsDouble();
    }

    // — Per-cell panel overrides ---------------------------------------------------

    /// <summary>
    /// Swaps the panel type of each cell the command overrides. A cell the grid does not have, a
    /// panel type that cannot be resolved, or a swap Revit does not hold is reported as not applied;
    /// only a fully honoured override set reports clean.
    /// </summary>
    private void ApplyPanelOverrides(Document doc, Wall wall, CreateCurtainWallCommand command)
    {
        if (command.PanelOverrides is not { Count: > 0 } overrides) return;

        // The overrides were authored against the current geometry, so the cells must exist first.
        doc.Regenerate();

        var cells = RevitCurtainGridCells.Read(doc, wall);
        // An unreadable or cell-less grid produces one report for the whole set, and no per-cell
        // reports follow.
        if (cells == null || cells.Cells.Count == 0)
        {
            ReportPanelOverrideRefusal(command, "per-cell curtain panel overrides",
                "the wall's curtain cells could not be read after regeneration");
            return;
        }

        // Cells are indexed from their mid-station and mid-height. For example, a cell spanning
        // 0.0 to 3.0 in height gives a mid-height of 1.5.
        var cellIndices = CurtainPanelCellIndexing.AssignGridIndices(
            cells.Cells.Select(cell => (
                MidStation: cell.Span.MidStation,
                MidHeight: ((cell.Span.Bottom + cell.Span.Top) * 0.5))).ToList(),
            command.UAngleRadians,
            command.VAngleRadians,
            0.02);
        var liveCellsByIndex = new Dictionary<(int UIndex, int VIndex), RevitCurtainGridCells.FilledCell>();
        // Two cells given the same index do not throw; the later one overwrites the earlier in the
        // map.
        for (var i = 0; i < cells.Cells.Count; i++) liveCellsByIndex[cellIndices[i]] = cells.Cells[i];

        var anyRefused = false;
        foreach (var entry in overrides)
        {
            if (!liveCellsByIndex.TryGetValue((entry.UIndex, entry.VIndex), out var liveCell))
            {
                anyRefused = true;
                ReportPanelOverrideRefusal(command,
                    $"panel override at cell ({entry.UIndex}, {entry.VIndex})",
                    $"the curtain grid has no cell at ({entry.UIndex}, {entry.VIndex})");
                continue;
            }

            var (typeId, refusal) = ResolveOverridePanelType(doc, wall, entry);
            // Both a null id and InvalidElementId count as unresolved. The entry is reported and
            // the loop moves on, so every override is still tried.
            if (typeId is null || typeId == ElementId.InvalidElementId)
            {
                anyRefused = true;
                ReportPanelOverrideRefusal(command, DescribeOverrideRequest(entry),
                    refusal ?? "no matching curtain panel type was found in the document");
                continue;
            }

            if (RevitCurtainGridCells.SwapCellType(doc, liveCell.Filler, typeId, false, _log) is null)
            {
                anyRefused = true;
                ReportPanelOverrideRefusal(command, DescribeOverrideRequest(entry),
                    $"Revit did not hold the swapped panel type on cell ({entry.UIndex}, {entry.VIndex})");
            }
        }

        // A single refused entry keeps the whole override set from reporting clean.
        if (!anyRefused)
            _inapplicableIntents?.ReportClean(command.SourceName, PanelOverridesField);
    }

    /// <summary>
    /// Turns one override entry's typed request into a live Revit <see cref="ElementId"/>. Solid and
    /// glazed requests are aliases for loaded System Panel names; a family/type request names a loaded
    /// panel family directly.
    /// </summary>
    private (ElementId? TypeId, string? Reason) ResolveOverridePanelType(
        Document doc,
        Wall wall,
        CurtainPanelOverrideIntent entry)
    {
        if (entry.Kind == CurtainPanelOverrideKind.Empty)
        {
            var empty = RevitCurtainGridCells.EmptySystemPanelTypeId(doc);
            if (empty is null) return (null, "the document has no 'Empty System Panel' type");
            if (doc.GetElement(empty) is ElementType emptyType) RevitNativePreservation.PermitTypeReference(emptyType);
            return (empty, null);
        }

        // A custom request, or any request naming a family or type, resolves a loaded panel family.
        if (entry.Kind == CurtainPanelOverrideKind.Custom
            || !string.IsNullOrWhiteSpace(entry.FamilyName)
            || !string.IsNullOrWhiteSpace(entry.TypeName))
        {
            return ResolveCustomPanelFamilyType(doc, entry);
        }

        // Any unnamed, non-custom kind other than Solid (Empty is handled above) resolves as
        // Glazed.
        var desiredTypeName = entry.Kind == CurtainPanelOverrideKind.Solid ? "Solid" : "Glazed";
        var systemPanelTypes = CurtainPanelTypesOf(doc);

        // Prefer an existing "Solid"/"Glazed" System Panel type; fall back to the wall's current
        // panel type; finally fall back to any non-empty panel type.
        var baseType = systemPanelTypes.FirstOrDefault(t =>
                           string.Equals(t.FamilyName, "System Panel", StringComparison.OrdinalIgnoreCase)
                           && string.Equals(t.Name, desiredTypeName, StringComparison.OrdinalIgnoreCase))
                       ?? PanelTemplate(doc, wall, wall.WallType)
                       ?? systemPanelTypes.FirstOrDefault(t =>
                           !string.Equals(t.FamilyName, "Empty System Panel", StringComparison.OrdinalIgnoreCase));
        if (baseType is null)
            return (null, $"the document has no System Panel type to build '{desiredTypeName}' from");

        if (entry.Material is null)
        {
            RevitNativePreservation.PermitTypeReference(baseType);
            return (baseType.Id, null);
        }

        // A material request gets its own panel type named after the material, duplicated once and
        // reused afterwards.
        var targetName = CurtainPanelFacetGeometry.PanelTypeNameFor(desiredTypeName, entry.Material);

        // The case-insensitive lookup within the base type's family means a re-apply reuses the
        // earlier duplicate instead of duplicating again.
        var existing = systemPanelTypes.FirstOrDefault(t =>
            string.Equals(t.FamilyName, baseType.FamilyName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(t.Name, targetName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            RevitNativePreservation.PermitTypeReference(existing);
            return (existing.Id, null);
        }

        var duplicated = baseType.Duplicate(targetName);
        if (duplicated is null)
            return (null, $"Revit refused to duplicate '{baseType.Name}' as '{targetName}'");

        if (entry.Kind == CurtainPanelOverrideKind.Solid
            && !string.Equals(baseType.Name, "Solid", StringComparison.OrdinalIgnoreCase)
            && duplicated.get_Parameter(BuiltInParameter.CURTAIN_WALL_SYSPANEL_THICKNESS) is { IsReadOnly: false } thicknessParameter)
        {
            // Worked example: 0.05 m is about 0.164 ft (0.05 / 0.3048).
            thicknessParameter.Set(RevitLengthUnits.ToFeet(DefaultSolidPanelThicknessMeters));
        }

        // An unresolved material leaves the duplicate with its base's material, and the duplicate
        // is still used.
        var materialId = RevitMaterialResolver.ResolveOrCreate(doc, entry.Material.Name.Value, entry.Material.Appearance);
        if (materialId != ElementId.InvalidElementId
            && duplicated.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM) is { IsReadOnly: false } materialParameter)
        {
            materialParameter.Set(materialId);
        }

        return (duplicated.Id, null);
    }

    private static (ElementId? TypeId, string? Reason) ResolveCustomPanelFamilyType(
        Document doc,
        CurtainPanelOverrideIntent entry)
    {
        var match = CurtainPanelTypesOf(doc).FirstOrDefault(type => CurtainPanelFacetGeometry.MatchesPanelFamily(
            type.FamilyName, type.Name, entry.FamilyName, entry.TypeName));
        if (match is null)
        {
            var requested = DescribeFamilyType(entry.FamilyName, entry.TypeName);
            return (null, $"loaded Curtain Panels family/type {requested} was not found in the document");
        }

        if (match is FamilySymbol symbol && !symbol.IsActive)
        {
            // An inactive symbol is activated, and the document regenerated, before it is used for
            // a cell.
            symbol.Activate();
            doc.Regenerate();
        }
        RevitNativePreservation.PermitTypeReference(match);
        return (match.Id, null);
    }

    private static List<ElementType> CurtainPanelTypesOf(Document doc)
        => new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
            .WhereElementIsElementType()
            .Cast<ElementType>()
            .ToList();

    private void ReportPanelOverrideRefusal(
        CreateCurtainWallCommand command,
        string requested,
        string reason)
    {
        _log.Warning(
            "forward apply: curtain wall {CurtainWall} {Requested} not applied: {Reason}",
            command.SourceName, requested, reason);
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            PanelOverridesField,
            Requested: requested,
            Actual: "the curtain wall's default cell panel",
            Reason: reason,
            Severity: "high"));
    }

    private static string DescribeOverrideRequest(CurtainPanelOverrideIntent entry)
    {
        if (entry.Kind != CurtainPanelOverrideKind.Custom
            && string.IsNullOrWhiteSpace(entry.FamilyName)
            && string.IsNullOrWhiteSpace(entry.TypeName))
        {
            return $"{entry.Kind.ToString().ToLowerInvariant()} panel at cell ({entry.UIndex}, {entry.VIndex})";
        }

        return $"custom panel {DescribeFamilyType(entry.FamilyName, entry.TypeName)} at cell ({entry.UIndex}, {entry.VIndex})";
    }

    private static string DescribeFamilyType(string? familyName, string? typeName)
    {
        var haveFamily = !string.IsNullOrWhiteSpace(familyName);
        var haveType = !string.IsNullOrWhiteSpace(typeName);
        return (haveFamily, haveType) switch
        {
            (true, true) => $"'{familyName} : {typeName}'",
            (true, false) => $"family '{familyName}'",
            (false, true) => $"type '{typeName}'",
            _ => "(unspecified)",
        };
    }

    // — per-host arbitrary planar panel facets ---------

    /// <summary>
    /// Realises a curtain wall's authored <c>panel_facets</c> (<see cref="CreateCurtainWallCommand.PanelFacets"/>)
    /// as one tagged DirectShape per facet, each placed on the wall's own host plane and extruded along
    /// its own normal by its declared thickness. The wall's previous facets are deleted first.
    /// </summary>
    private (IReadOnlyList<long> Deleted, IReadOnlyList<long> Created) ApplyPanelFacets(Document doc, Wall wall, CreateCurtainWallCommand command)
    {
        // Previous facets are deleted even when the command states none, so an empty panel_facets
        // list clears them.
        var removed = DeletePanelFacets(doc, wall);
        if (command.PanelFacets is not { Count: > 0 } facets) return (removed, Array.Empty<long>());
        // A curved host gets no new facets, but the deletion above still stands.
        if (wall.Location is not LocationCurve { Curve: Line hostLine })
        {
            _log.Warning("forward apply: curtain wall {CurtainWall} panel_facets require a straight host", command.SourceName);
            return (removed, Array.Empty<long>());
        }

        var lineStart = hostLine.GetEndPoint(0);
        var alongVector = hostLine.GetEndPoint(1) - lineStart;
        // This length is in Revit's internal feet, like the points it comes from. The 1e-6 guard
        // avoids dividing by a near-zero length.
        var lineMeters = alongVector.GetLength();
        if (lineMeters <= 1e-6) return (removed, Array.Empty<long>());
        var alongUnit = alongVector / lineMeters;

        // Cross product, never a hard-coded axis: handles any wall orientation.
        var wallNormal = XYZ.BasisZ.CrossProduct(alongUnit).Normalize();
        // Z × along means a host running along +X gets a +Y normal. A flipped wall faces −Y, and
        // facet offsets follow that face.
        if (wall.Flipped) wallNormal = wallNormal.Negate();

        // The wall's own base offset, already in feet, takes precedence over the command's. The
        // command's value is converted only when the wall lacks the parameter.
        var baseOffsetParam = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble()
                              ?? RevitCreatorSupport.Feet(command.BaseOffsetMeters);
        var levelBasePoint = new XYZ(lineStart.X, lineStart.Y, lineStart.Z + baseOffsetParam);
        // One digest covers the whole list, so every facet of a pass carries the same value.
        var digest = CurtainPanelFacetGeometry.Digest(command.PanelFacets);
        var categoryId = new ElementId(BuiltInCategory.OST_CurtainWallPanels);
        var createdFacetIds = new List<long>(facets.Count);

        for (var i = 0; i < facets.Count; i++)
        {
            var facet = facets[i];
            var thicknessFeet = RevitCreatorSupport.Feet(facet.ThicknessMeters);
            // A zero or negative thickness skips the facet, but i still advances. Each surviving
            // facet's data id therefore keeps its position in the authored list.
            if (thicknessFeet <= 1e-6) continue;

            // The solid extrudes from half its thickness behind the facet's plane to half in front.
            var normalOffsetFeet = RevitCreatorSupport.Feet(facet.NormalOffsetMeters - facet.ThicknessMeters * 0.5);
            // Worked example: a 0.10 m normal offset with 0.02 m thickness starts the plane at
            // 0.09 m and extrudes 0.02 m. The solid then spans 0.09 to 0.11 m from the host plane.
            var planeOrigin = levelBasePoint + wallNormal * normalOffsetFeet;

            var loops = new List<CurveLoop>();
            var boundaryLoop = BuildFacetLoop(facet.BoundaryMeters, planeOrigin, alongUnit, clockwise: false);
            // A degenerate boundary drops only this facet. A degenerate opening below drops only
            // that opening, and the facet is still built.
            if (boundaryLoop is null) continue;
            loops.Add(boundaryLoop);
            if (facet.OpeningsMeters is { Count: > 0 } openings)
            {
                foreach (var opening in openings)
                {
                    // Openings wind clockwise, opposite to the boundary, so they are taken as
                    // holes in the profile.
                    var openingLoop = BuildFacetLoop(opening, planeOrigin, alongUnit, clockwise: true);
                    if (openingLoop is not null) loops.Add(openingLoop);
                }
            }

            // The design's own material owns the solid from birth when it names one.
            var material = facet.Material;
            var options = new SolidOptions(
                material is null ? ElementId.InvalidElementId
                                 : RevitMaterialResolver.ResolveOrCreate(
                                     doc, material.Name.Value, material.Appearance),
                ElementId.InvalidElementId);
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(loops, wallNormal, thicknessFeet, options);

            var shape = DirectShape.CreateElement(doc, categoryId);
            shape.ApplicationId = "FennoRa.CurtainPanelFacet";
            // The data id carries the wall's UniqueId, the facet's index and the digest of the
            // whole facet list. FindPanelFacetIds and ReadPanelFacetDigest find and read facets
            // back through it.
            shape.ApplicationDataId = CurtainPanelFacetGeometry.ApplicationDataIdFor(wall.UniqueId, i, digest);
            shape.Name = $"CurtainPanelFacet_{i}";
            shape.SetShape(new GeometryObject[] { solid });
            createdFacetIds.Add(shape.Id.Value);
        }

        _inapplicableIntents?.ReportClean(command.SourceName, PanelFacetsField);
        return (removed, createdFacetIds);
    }

    /// <summary>
    /// A closed planar <see cref="CurveLoop"/> for one boundary/opening ring: each
    /// <c>[station_m, height_m]</c> vertex maps onto the facet's own plane via the host's own
    /// along-wall direction and world Z. Returns null for a degenerate ring (fewer than three usable
    /// vertices, or a zero-length edge) — that single facet is skipped.
    /// </summary>
    private static CurveLoop? BuildFacetLoop(IReadOnlyList<PointXY> vertices, XYZ planeOrigin, XYZ along, bool clockwise)
    {
        var oriented = CurtainPanelFacetGeometry.OrientRing(vertices, clockwise);
        if (oriented.Count < 3) return null;

        var points = new XYZ[oriented.Count];
        for (var i = 0; i < oriented.Count; i++)
        {
            points[i] = planeOrigin
                + along * RevitCreatorSupport.Feet(oriented[i].X)
                + XYZ.BasisZ * RevitCreatorSupport.Feet(oriented[i].Y);
        }

        var loop = new CurveLoop();
        for (var i = 0; i < points.Length; i++)
        {
            var start = points[i];
            // The modulo closes the ring from the last vertex back to the first. If a ring arrives
            // with its first vertex repeated at the end, that closing edge has zero length and the
            // ring is rejected.
            var end = points[(i + 1) % points.Length];
            // The 1e-6 threshold is in feet, like the points. A single zero-length edge discards
            // the whole ring.
            if (start.DistanceTo(end) <= 1e-6) return null;
            loop.Append(Line.CreateBound(start, end));
        }

        return loop;
    }

    /// <summary>
    /// Facets are matched by category, DirectShape class and the wall's UniqueId inside each
    /// shape's application data, so other walls' facets are excluded.
    /// </summary>
    internal static IReadOnlyList<ElementId> FindPanelFacetIds(Document doc, Wall wall)
        => new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
            .OfClass(typeof(DirectShape))
            .Cast<DirectShape>()
            .Where(shape => CurtainPanelFacetGeometry.BelongsToWall(
                shape.ApplicationId, shape.ApplicationDataId, wall.UniqueId))
            .Select(shape => shape.Id)
            .ToList();

    /// <summary>
    /// The <see cref="CurtainPanelFacetGeometry.Digest"/> carried by the wall's panel facets, or null
    /// when the wall carries no panel facets at all.
    /// </summary>
    internal static string? ReadPanelFacetDigest(Document doc, Wall wall)
        => new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
            .OfClass(typeof(DirectShape))
            .Cast<DirectShape>()
            .FirstOrDefault(shape => CurtainPanelFacetGeometry.BelongsToWall(
                shape.ApplicationId, shape.ApplicationDataId, wall.UniqueId))
            ?.ApplicationDataId is { } applicationDataId
            ? CurtainPanelFacetGeometry.DigestFromApplicationDataId(applicationDataId)
            : null;

    private static IReadOnlyList<long> DeletePanelFacets(Document doc, Wall wall)
    {
        var ids = FindPanelFacetIds(doc, wall);
        if (ids.Count == 0) return Array.Empty<long>();
        // Delete returns every id it removed, dependents included, and that list is what callers
        // are told was deleted.
        return doc.Delete(ids.ToList()).Select(id => id.Value).ToList();
    }

    /// <summary>The live state of a curtain type: name, function, both grids, empty panels and
    /// framing. Grid justification, count and angle are read from <paramref name="wall"/> when given.</summary>
    private static CurtainTypeLive ReadType(Document doc, WallType type, Wall? wall = null) => new(
        type.Name,
        (int)type.Function,
        GridOf(wall, type,
            BuiltInParameter.SPACING_LAYOUT_1, BuiltInParameter.SPACING_LENGTH_1,
            BuiltInParameter.SPACING_JUSTIFICATION_1, BuiltInParameter.SPACING_NUM_DIVISIONS_1,
            BuiltInParameter.CURTAINGRID_ANGLE_1),
        GridOf(wall, type,
            BuiltInParameter.SPACING_LAYOUT_2, BuiltInParameter.SPACING_LENGTH_2,
            BuiltInParameter.SPACING_JUSTIFICATION_2, BuiltInParameter.SPACING_NUM_DIVISIONS_2,
            BuiltInParameter.CURTAINGRID_ANGLE_2),
        // The type's own empty panel, not the live cells'.
        RevitCurtainGridCells.HasEmptyPanels(doc, type),
        RevitMullionTypes.FramingOf(doc, type));

    private static CurtainGridLive GridOf(Wall? wall, WallType type, BuiltInParameter layout,
        BuiltInParameter spacing, BuiltInParameter justification, BuiltInParameter count,
        BuiltInParameter angle)
    {
        var layoutParameter = type.get_Parameter(layout);
        var spacingParameter = type.get_Parameter(spacing);
        // The layout integer is cast straight to SpacingRuleLayout. Spacing is read only when the
        // parameter stores a double.
        return new(
            layoutParameter?.AsInteger() is { } raw
                ? RevitReverseAddReader.FromRevitLayout((SpacingRuleLayout)raw) : null,
            spacingParameter is { StorageType: StorageType.Double }
                ? RevitCreatorSupport.Meters(spacingParameter.AsDouble()) : null,
            // justification/count/angle live on the WALL.
            wall?.get_Parameter(justification) is { StorageType: StorageType.Integer } justificationParameter
                ? RevitReverseAddReader.FromRevitAlign((CurtainGridAlignType)justificationParameter.AsInteger()) : null,
            wall?.get_Parameter(count) is { StorageType: StorageType.Integer } countParameter
                ? countParameter.AsInteger() : null,
            AdjustOf(type, layout == BuiltInParameter.SPACING_LAYOUT_1
                ? BuiltInParameter.CURTAINGRID_ADJUST_BORDER_1
                : BuiltInParameter.CURTAINGRID_ADJUST_BORDER_2),
            AngleRadiansOf(wall, angle));
    }
}
