using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Grid = Autodesk.Revit.DB.Grid;
using Line = Autodesk.Revit.DB.Line;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Builds and updates Revit grids from grid-axis commands.
/// </summary>
public sealed class RevitGridCreator
{
    private readonly ILogger _log;
    private Document? _activeDocument;
    /// <summary>
    /// This is added below the lowest level and above the highest one when a grid must span every
    /// floor.
    /// </summary>
    private const double GridExtentMarginMeters = 2.0;

    public RevitGridCreator(ILogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Evidence that a command reached Revit without being materialised.</summary>
    public Action<UnlandedWrite>? WriteDidNotLand { get; set; }

    /// <summary>The durable write-attempt history used to distinguish a user edit from a stale mirror.</summary>
    public Func<long, LastWriteEvidence?>? LastWriteEvidenceOf { get; set; }

    /// <summary>Sets the document on which grids should be created.</summary>
    public void SetActiveDocument(Document? document)
    {
        _activeDocument = document;
    }

    /// <summary>
    /// Creates the grid a command describes in the active document: its straight line in plan,
    /// its tag as the grid's name when given, and its vertical extent (the command's band, else
    /// the span of the document's levels). Null when there is no active document to create in.
    /// </summary>
    public CreateResult? CreateGridAxis(CreateGridCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (_activeDocument is not { } doc)
            return null;
        try
        {
            using var transaction = RevitDocumentWriteGuard.NewTransaction(
                doc,
                FennoRaTransactionName.For(TransactionOp.Create, "Grid", command.SourceName));
            transaction.Start();
            var options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);

            var axis = GridAxisUpdate.AxisOf(command);
            var grid = Grid.Create(doc, (Line)RevitCreatorSupport.ToRevitCurve(axis));
            if (!command.Tag.IsEmpty)
                grid.Name = command.Tag.Value;
            if (command.BottomElevationMeters is { } bottom && command.TopElevationMeters is { } top)
                grid.SetVerticalExtents(RevitCreatorSupport.Feet(bottom), RevitCreatorSupport.Feet(top));
            else if (RequiredSpan(doc) is { } band)
                grid.SetVerticalExtents(band.Bottom, band.Top);

            var status = transaction.Commit();
            if (status == TransactionStatus.Committed)
                return CreateResult.Ok(grid.Id.Value, grid.UniqueId);
            _log.Warning("forward apply: grid {Grid} was not created — {Reason}",
                command.SourceName, RevitCreatorSupport.DescribeRollback(transaction, status));
            return CreateResult.Failed;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "forward apply: creating grid {Grid} failed", command.SourceName);
            return CreateResult.Failed;
        }
    }

    /// <summary>
    /// Revives the vetoed binding of a grid that the user has unpinned. Returns false when
    /// the element is not a grid, is still pinned, or the coordinator declines.
    /// </summary>
    internal static bool ReviveUnpinnedGrid(
        Document? document,
        string documentIdentity,
        long elementId,
        ForwardApplyCoordinator coordinator)
    {
        var grid = document?.GetElement(new ElementId(elementId)) as Grid;
        // The coordinator is consulted only for an unpinned grid. A null document or a non-grid
        // element gives false.
        return grid is not null
            && !grid.Pinned
            && coordinator.ReviveVetoedGrid(
                documentIdentity,
                elementId,
                grid.UniqueId);
    }

    /// <summary>
    /// Updates an existing grid's axis and vertical extent in place.
    /// </summary>
    public UpdateOutcome UpdateGridAxis(long elementId, CreateGridCommand target, UpdateContext context)
    {
        ArgumentNullException.ThrowIfNull(target);

        var doc = _activeDocument;
        if (doc is null)
        {
            // No active document means the update waits; it is not reported as a failure.
            return UpdateOutcome.Deferred;
        }

        var element = doc.GetElement(new ElementId(elementId));
        if (element is null)
        {
            return UpdateOutcome.MissingElement;
        }

        if (element is not Grid grid)
        {
            return UpdateOutcome.WrongElementKind;
        }

        var targetAxis = GridAxisUpdate.AxisOf(target);
        var currentAxis = RevitCreatorSupport.ToElementAxis(grid.Curve);
        var lastWrittenAxis = context.LastWrittenValue(
            (CreateGridCommand written) => (ElementAxis?)GridAxisUpdate.AxisOf(written), currentAxis, null);
        var lineDecision = GridAxisUpdate.Decide(
            targetAxis,
            currentAxis,
            lastWrittenAxis,
            context.Intent,
            0.003280839895013123,
            grid.Pinned);
        var heightEdit = HeightEdit(doc, grid, target, context);
        // When neither the line nor the height needs an edit, no transaction is opened.
        if (lineDecision == GridAxisUpdateDecision.NoEdit && heightEdit.Decision == GridAxisUpdateDecision.NoEdit)
        {
            return UpdateOutcome.NoChangeRequired;
        }

        // Any decision other than NoEdit or Write on either side abandons both edits, so the line
        // and the height are never applied one without the other.
        if (lineDecision is not (GridAxisUpdateDecision.NoEdit or GridAxisUpdateDecision.Write)
            || heightEdit.Decision is not (GridAxisUpdateDecision.NoEdit or GridAxisUpdateDecision.Write))
        {
            // Keep the Revit geometry and leave it to a reverse reconcile rather than reverting it.
            _log.Warning(
                "forward apply: grid datum {Grid} ({Id}) kept its native geometry; line={LineDecision}, height={HeightDecision}. A reverse reconcile was requested",
                target.SourceName, elementId, lineDecision, heightEdit.Decision);
            WriteDidNotLand?.Invoke(UnlandedWrite.KeptCurve("grid", elementId));
            return UpdateOutcome.KeptNativeGeometry;
        }

        // An in-place line edit is made in a plan view that shows the datum.
        var plan = lineDecision == GridAxisUpdateDecision.Write ? PlanShowing(doc, grid) : null;
        if (lineDecision == GridAxisUpdateDecision.Write && plan is null)
        {
            _log.Information(
                "forward apply: no plan view shows grid datum {Grid}; its in-place line edit failed and the datum was kept",
                target.SourceName);
            return UpdateOutcome.FreshGeometryUnreadable;
        }

        return EditInPlace(doc, grid, plan, GridAxisUpdate.Plan(currentAxis!.Value, targetAxis), targetAxis, target.SourceName, heightEdit);
    }

    private GridHeightEdit HeightEdit(Document doc, Grid grid, CreateGridCommand target, UpdateContext context)
    {
        var extents = grid.GetExtents();
        (double Bottom, double Top) currentMeters = (Meters(extents.MinimumPoint.Z), Meters(extents.MaximumPoint.Z));
        var requiredBand = RequiredSpan(doc);
        (double Bottom, double Top)? currentWithholdings = requiredBand is { } band
            ? (Meters(band.Bottom), Meters(band.Top))
            : null;
        var edit = GridHeightUpdate.Decide(target, context, currentMeters, currentWithholdings, false);
        // A Frozen height is decided again, with the extra flag, only when write evidence exists
        // for this grid; otherwise the frozen decision stands.
        if (edit.Decision == GridAxisUpdateDecision.Frozen
            && GridAxisUpdate.HasWriteEvidence(target, LastWriteEvidenceOf?.Invoke(grid.Id.Value)))
        {
            return GridHeightUpdate.Decide(target, context, currentMeters, currentWithholdings, true);
        }

        return edit;
    }

    /// <summary>A plan view the datum has a line in, for the minimum in-place edit.</summary>
    private static ViewPlan? PlanShowing(Document doc, Grid grid)
    {
        return RevitCreatorSupport.PlanViewsOf(doc).FirstOrDefault(view =>
        {
            if (!grid.CanBeVisibleInView(view))
            {
                return false;
            }

            var curves = grid.GetCurvesInView(DatumExtentType.Model, view);
            // A view qualifies only if it shows exactly one straight segment, because SetLine
            // reads and rewrites curves[0] as a line.
            return curves is { Count: 1 } && curves[0] is Line;
        });
    }

    private UpdateOutcome EditInPlace(
        Document doc,
        Grid grid,
        ViewPlan? plan,
        GridAxisEditPlan editPlan,
        ElementAxis targetAxis,
        string sourceName,
        GridHeightEdit heightEdit)
    {
        try
        {
            using var transaction = RevitDocumentWriteGuard.NewTransaction(
                doc,
                FennoRaTransactionName.For(TransactionOp.Edit, "Grid", sourceName));
            transaction.Start();

            // Failure handling is set after Start and before any edit, so the edits below run
            // under the preprocessor.
            var options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);

            if (plan is not null)
            {
                SetLine(doc, grid, plan, editPlan, targetAxis);
            }

            if (heightEdit.Decision == GridAxisUpdateDecision.Write)
            {
                // The height edit is held in metres and converted to feet, Revit's internal unit,
                // here.
                grid.SetVerticalExtents(RevitCreatorSupport.Feet(heightEdit.BottomMeters), RevitCreatorSupport.Feet(heightEdit.TopMeters));
            }
            // A commit that does not reach Committed gives the same outcome as a thrown exception.
            var status = transaction.Commit();
            if (status == TransactionStatus.Committed)
            {
                return UpdateOutcome.Updated;
            }

            _log.Warning(
                "forward apply: grid datum {Grid} was not moved in place — {Reason}",
                sourceName, RevitCreatorSupport.DescribeRollback(transaction, status));
            return UpdateOutcome.FreshGeometryUnreadable;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "forward apply: in-place update of grid datum {Grid} failed", sourceName);
            return UpdateOutcome.FreshGeometryUnreadable;
        }
    }

    /// <summary>
    /// Applies the planned rotation and translation, in feet, then sets the datum's line in the plan view.
    /// </summary>
    private static void SetLine(Document doc, Grid grid, ViewPlan plan, GridAxisEditPlan edit, ElementAxis targetAxis)
    {
        if (edit.Rotates)
        {
            var pivot = new XYZ(edit.PivotFeet.X, edit.PivotFeet.Y, edit.PivotFeet.Z);
            // The rotation axis is vertical through the pivot, so the grid turns in plan only.
            ElementTransformUtils.RotateElement(doc, grid.Id, Line.CreateBound(pivot, pivot + XYZ.BasisZ), edit.RotationRadians);
        }

        if (edit.Translates)
        {
            // The Z move is 0, so a translation never changes the grid's height.
            ElementTransformUtils.MoveElement(doc, grid.Id, new XYZ(edit.TranslateXFeet, edit.TranslateYFeet, 0));
        }

        // The view's curve is re-read after the move, and the new line keeps its height and
        // is written in the order the view curve runs.
        doc.Regenerate();
        // Index 0 relies on PlanShowing having found exactly one line in this view.
        var viewCurve = grid.GetCurvesInView(DatumExtentType.Model, plan)[0];
        // Both new endpoints take this Z, so the rewritten line stays horizontal at the view
        // curve's height.
        var height = viewCurve.GetEndPoint(0).Z;
        var (start, end) = GridAxisUpdate.InViewOrder(
            targetAxis,
            Point(grid.Curve.GetEndPoint(0)),
            Point(grid.Curve.GetEndPoint(1)),
            Point(viewCurve.GetEndPoint(0)),
            Point(viewCurve.GetEndPoint(1)));
        grid.SetCurveInView(
            DatumExtentType.Model,
            plan,
            Line.CreateBound(new XYZ(start.X, start.Y, height), new XYZ(end.X, end.Y, height)));
    }

    private static PointXYZ Point(XYZ point)
    {
        return new PointXYZ(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// The vertical band a datum must reach: the lowest and highest level elevations padded
    /// by <see cref="GridExtentMarginMeters"/>. Null only when the document has no levels,
    /// in which case nothing is widened.
    /// </summary>
    internal static (double Bottom, double Top)? RequiredSpan(Document doc)
    {
        // The margin is converted to feet to match the level elevations. For example, levels at 0
        // m and 12 m give a band from -2 m to 14 m, expressed in feet.
        var margin = RevitCreatorSupport.Feet(GridExtentMarginMeters);
        return RevitCreatorSupport.LevelElevationRangeOf(doc) is { } range
            ? (range.Item1 - margin, range.Item2 + margin)
            : null;
    }

    /// <summary>
    /// Widens the vertical extent of the owned grids so they span the levels of the document,
    /// returning how many were widened, or null when that could not be established.
    /// </summary>
    internal int? HealOwnedVerticalExtents(
        IReadOnlyCollection<(long ElementId, string? UniqueId)> owned,
        Func<IReadOnlyList<Grid>, Func<int?>, int?> preserved,
        (double Bottom, double Top)? previousSpan = default,
        IReadOnlyDictionary<long, (bool Bottom, bool Top)>? automaticEndsByElementId = null,
        Func<long, CreateGridCommand?>? latestCommandOf = null)
    {
        ArgumentNullException.ThrowIfNull(owned);
        ArgumentNullException.ThrowIfNull(preserved);

        var doc = _activeDocument;
        // No document or no owned grids gives 0, meaning nothing was widened, rather than null.
        if (doc is null || owned.Count == 0)
        {
            return 0;
        }

        var grids = new List<Grid>();
        foreach (var (elementId, uniqueId) in owned)
        {
            if (doc.GetElement(new ElementId(elementId)) is not Grid grid)
            {
                continue;
            }

            // A null UniqueId skips this check and trusts the element id alone.
            if (uniqueId is not null && !string.Equals(grid.UniqueId, uniqueId, StringComparison.Ordinal))
            {
                continue; // the id now holds some other element
            }

            grids.Add(grid);
        }

        return HealVerticalExtents(
            doc,
            grids,
            $"{grids.Count} owned datum(s)",
            previousSpan,
            automaticEndsByElementId,
            preserved,
            latestCommandOf);
    }

    /// <summary>
    /// Whether a grid's bottom and top are each unspecified (automatic) in the snapshot,
    /// keyed by the element id of the owned grid carrying the command's tag. Empty when
    /// there is no snapshot.
    /// </summary>
    internal static IReadOnlyDictionary<long, (bool Bottom, bool Top)>? AutomaticEnds(
        Document doc,
        ModelSnapshot? snapshot,
        IReadOnlyCollection<(long ElementId, string? UniqueId)> owned)
    {
        var ends = new Dictionary<long, (bool, bool)>();
        // With no snapshot the map is empty rather than null. HealVerticalExtents then treats
        // every grid as unreadable and returns null instead of widening.
        if (snapshot is null)
        {
            return ends;
        }

        var ownedSet = owned.Select(binding => binding.ElementId).ToHashSet();
        foreach (var grid in ForwardTranslator.CommandsBySourceName(snapshot).Values.OfType<CreateGridCommand>())
        {
            var element = RevitCreatorSupport.GridNamed(doc, grid.Tag.Value, out var ambiguous);
            // Grids whose name is ambiguous, or that are not owned, are left out of the map.
            if (!ambiguous && element is not null && ownedSet.Contains(element.Id.Value))
            {
                var forOne = (grid.BottomElevationMeters is null, grid.TopElevationMeters is null);
                // When several commands name the same grid, an end stays automatic only if every
                // command leaves it unspecified. For example, bottoms of null and 3.0 give Bottom
                // = false.
                ends[element.Id.Value] = ends.TryGetValue(element.Id.Value, out var seen)
                    ? (forOne.Item1 && seen.Item1, forOne.Item2 && seen.Item2)
                    : forOne;
            }
        }

        return ends;
    }

    private int? HealVerticalExtents(
        Document doc,
        IReadOnlyList<Grid> grids,
        string subject,
        (double Bottom, double Top)? previousSpan,
        IReadOnlyDictionary<long, (bool Bottom, bool Top)>? automaticEndsByElementId,
        Func<IReadOnlyList<Grid>, Func<int?>, int?> preserved,
        Func<long, CreateGridCommand?>? latestCommandOf = null)
    {
        // With no grids, or no levels to span, there is nothing to heal, and 0 is returned.
        if (grids.Count == 0 || RequiredSpan(doc) is not { } band)
        {
            return 0;
        }

        try
        {
            var automaticEndsWereReadable = true;
            var widenings = new List<(Grid Grid, (double Bottom, double Top) Extent)>();
            foreach (var grid in grids)
            {
                // When a map is given, a grid missing from it is skipped and makes the result
                // null. A null map treats both ends of every grid as automatic.
                if (automaticEndsByElementId is not null
                    && !automaticEndsByElementId.ContainsKey(grid.Id.Value))
                {
                    automaticEndsWereReadable = false;
                    continue;
                }

                const double witnessTolerancePerEnd = 0.01;
                var extents = grid.GetExtents();
                var automatic = automaticEndsByElementId?.GetValueOrDefault(
                    grid.Id.Value,
                    (Bottom: true, Top: true)) ?? (true, true);
                var widened = GridVerticalExtent.Widen(
                    (extents.MinimumPoint.Z, extents.MaximumPoint.Z),
                    band,
                    witnessTolerancePerEnd,
                    previousSpan,
                    automatic.Bottom,
                    automatic.Top);
                // Null from Widen means this grid already reaches the band.
                if (widened is not { } extent)
                {
                    continue;
                }

                // A grid without write evidence is not widened; its write is reported as not landed.
                if (!GridAxisUpdate.HasWriteEvidence(
                        latestCommandOf?.Invoke(grid.Id.Value),
                        LastWriteEvidenceOf?.Invoke(grid.Id.Value)))
                {
                    automaticEndsWereReadable = false;
                    WriteDidNotLand?.Invoke(UnlandedWrite.KeptCurve("grid", grid.Id.Value));
                    continue;
                }

                widenings.Add((grid, extent));
            }

            if (widenings.Count == 0)
            {
                // With nothing to widen, the result is 0 only if every grid was readable. Null
                // tells the caller the outcome could not be established.
                return automaticEndsWereReadable ? 0 : null;
            }

            // The transaction runs only if preserved invokes this callback.
            var healed = preserved([.. widenings.Select(widening => widening.Grid)], () => Widen(doc, widenings, subject));
            // Even a committed heal is reported as null when any grid was skipped as unreadable.
            return automaticEndsWereReadable ? healed : null;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "forward apply: could not heal the vertical extent of grid datum(s) {Subject}", subject);
            return null;
        }
    }

    private int? Widen(
        Document doc,
        IReadOnlyList<(Grid Grid, (double Bottom, double Top) Extent)> widenings,
        string subject)
    {
        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Edit, "Grid Extents", subject));
        transaction.Start();

        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);

        var widened = 0;
        // Each grid is tried separately inside the one transaction, and the count includes only
        // the grids Revit accepted.
        foreach (var (grid, (bottom, top)) in widenings)
        {
            try
            {
                // The widened extent comes straight from the feet-based extents and band, so no
                // unit conversion is applied.
                grid.SetVerticalExtents(bottom, top);
                widened++;
            }
            catch (Exception ex)
            {
                // One datum Revit refuses must not hold the others' heal hostage.
                _log.Warning(ex, "forward apply: grid datum {Grid} (id={Id}) refused its vertical extent; left as it is", grid.Name, grid.Id.Value);
            }
        }

        var status = transaction.Commit();
        if (status == TransactionStatus.Committed)
        {
            // The count is returned only after a commit; a rollback discards every widening and
            // gives null.
            return widened;
        }

        _log.Warning("forward apply: grid extent heal for {Subject} not committed — {Reason}", subject, RevitCreatorSupport.DescribeRollback(transaction, status));
        return null;
    }

    /// <summary>
    /// Reads every straight grid's plan axis from the document, in metres, so an IFC grid
    /// can be matched to it.
    /// </summary>
    /// <remarks>
    /// Curved grids are left out so an arc is never matched on its bounding extent.
    /// </remarks>
    public static IReadOnlyList<GridAxisReadback> ReadGridAxes(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        var axes = new List<GridAxisReadback>();
        foreach (var grid in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
        {
            if (TryReadGridAxis(grid, out var axis))
            {
                axes.Add(axis);
            }
        }

        return axes;
    }

    /// <summary>
    /// Reads the readback axis for one straight grid, or <c>false</c> for a curved grid.
    /// </summary>
    public static bool TryReadGridAxis(Grid grid, out GridAxisReadback? axis)
    {
        ArgumentNullException.ThrowIfNull(grid);

        // A curved grid and any grid whose curve is not a Line are both left out.
        if (grid.IsCurved || grid.Curve is not Line line)
        {
            axis = null;
            return false;
        }

        var start = line.GetEndPoint(0);
        var end = line.GetEndPoint(1);
        // The vertical span is taken from the grid's extents.
        var extents = grid.GetExtents();
        axis = new GridAxisReadback(
            grid.Name ?? string.Empty,
            Meters(start.X),
            Meters(start.Y),
            Meters(end.X),
            Meters(end.Y),
            Meters(extents.MinimumPoint.Z),
            Meters(extents.MaximumPoint.Z));
        return true;
    }

    private static void TrySetName(Grid grid, string tag)
    {
        try
        {
            grid.Name = tag;
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // Name conflict; the grid is still usable without the requested tag.
        }
    }

    private static double Meters(double feet)
    {
        return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
    }

}
