using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using ILogger = Serilog.ILogger;
using RevitAddin.Core;

namespace RevitAddin;

public sealed class RevitRoomSeparatorCreator
{
    private const string Noun = "Room Separator";

    private readonly ILogger _log;
    private Document? _activeDocument;

    public RevitRoomSeparatorCreator(ILogger log) => _log = log ?? throw new ArgumentNullException(nameof(log));

    public void SetActiveDocument(Document? document) => _activeDocument = document;

    /// <summary>
    /// Creates one room separator — a model curve with <see cref="BuiltInCategory.OST_RoomSeparationLines"/>,
    /// the curve Revit derives room boundaries from — on a plan of the desired level, or returns null when there is
    /// no safe place to create it (no document, no level, no plan at the level, or a degenerate line).
    /// </summary>
    public long? CreateRoomSeparator(CreateRoomSeparatorCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        var doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring room separator {Separator}", command.SourceName);
            return null;
        }

        var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.BaseElevationMeters, command.BaseLevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping room separator {Separator}", command.SourceName);
            return null;
        }

        var plan = RevitCreatorSupport.FirstPlanForLevel(doc, level.Id);
        if (plan is null)
        {
            _log.Warning("forward apply: no plan view at level {Level}; skipping room separator {Separator} (retries on the next model snapshot)", level.Name, command.SourceName);
            return null;
        }

        // Every endpoint is projected onto the level's elevation first.
        if (RoomSeparatorGeometry.Axis(command, RevitLevelElevation.ProjectFeet(level)) is not { } axis)
        {
            _log.Warning("forward apply: degenerate (zero-length) room separator {Separator}; skipping", command.SourceName);
            return null;
        }

        try
        {
            // Captured before the transaction opens.
            var shortCurveFeet = doc.Application.ShortCurveTolerance;
            // Checked before the transaction opens, so a curve too short for Revit never starts
            // one.
            var geometry = RevitCreatorSupport.ToRevitCurve(axis);
            if (RoomSeparatorGeometry.IsBelowShortCurveTolerance(geometry.Length, shortCurveFeet))
            {
                _log.Warning(
                    "forward apply: room separator {Separator} length ({LengthFt:F6} ft) is below Revit's short-curve tolerance; skipping",
                    command.SourceName,
                    geometry.Length);
                return null;
            }

            using var transaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(
                TransactionOp.Create,
                Noun,
                command.SourceName));

            transaction.Start();

            // Suppress creation failures so an edge case does not stop at the Transaction.Commit dialog.
            var failureOptions = transaction.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
            // Failures still pending after a rollback are cleared rather than surfacing later.
            failureOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureOptions);

            // The plane sits at the level's elevation with an upward normal, and the axis was
            // projected to that same elevation, so the curve lies in the sketch plane.
            var plane = SketchPlane.Create(
                doc,
                Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, RevitLevelElevation.ProjectFeet(level))));
            var loop = new CurveArray();
            loop.Append(geometry);

            // The separator lands in the newest phase of the document.
            var created = doc.Create.NewRoomBoundaryLines(plane, loop, plan).Cast<ModelCurve>().FirstOrDefault();
            // The phase is read back after setting it; when the document has no newest phase, the
            // separator keeps the phase Revit assigned.
            if (created is not null && RevitCreatorSupport.NewestPhaseOf(doc) is { } phase)
            {
                created.CreatedPhaseId = phase.Id;
                if (created.CreatedPhaseId != phase.Id)
                {
                    // The throw reaches the catch below, and disposing the uncommitted transaction
                    // removes the new separator.
                    throw new InvalidOperationException("The new room separator did not retain its working phase.");
                }
            }

            if (created is not null)
            {
                // Measure what survived regeneration; a separator that collapsed is rolled back.
                doc.Regenerate();
                // Re-read by id after regeneration; a deleted element or a missing curve reads as
                // zero length.
                var width = (doc.GetElement(created.Id) as ModelCurve)?.GeometryCurve?.Length ?? 0.0;
                if (RoomSeparatorGeometry.NeedsJoinOverride(geometry.Length, width, shortCurveFeet)
                    && doc.GetElement(created.Id) is ModelCurve draft)
                {
                    // Reapply the intended curve.
                    ((CurveElement)draft).SetGeometryCurve(geometry, overrideJoins: false);
                    // Regenerated again so the width below reflects the reapplied curve, not the
                    // first result.
                    doc.Regenerate();
                    width = (doc.GetElement(created.Id) as ModelCurve)?.GeometryCurve?.Length ?? 0.0;
                }

                if (RoomSeparatorGeometry.IsBelowShortCurveTolerance(width, shortCurveFeet))
                {
                    _log.Warning(
                        "forward apply: room separator {Separator} collapsed below Revit's short-curve tolerance ({LengthFt:F6} ft); rolling back",
                        command.SourceName,
                        width);
                    transaction.RollBack();
                    return null;
                }
            }

            var status = transaction.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning(
                    "forward apply: room separator {Separator} not committed (status={Status})",
                    command.SourceName,
                    status);
                return null;
            }

            // Null when Revit created no curve even though the transaction committed.
            return created?.Id.Value;
        }
        catch (Exception ex)
        {
            // Any exception, including the phase check, ends in null, and the using declaration
            // rolls back a transaction still open.
            _log.Error(ex, "forward apply: room separator creation failed for {Separator}", command.SourceName);
            return null;
        }
    }

    /// <summary>
    /// Observes the live room separator for the reverse sync. A curve element whose category is not
    /// <c>Room Separation Lines</c> returns <see langword="null"/>.
    /// </summary>
    public static RoomSeparatorLive? ReadLive(Document doc, CurveElement separator)
    {
        // Both sides are cast to long so the category compares as a plain number.
        if ((long)RevitTrackedFieldReader.CategoryOf(separator) != (long)BuiltInCategory.OST_RoomSeparationLines)
        {
            return null;
        }

        return new RoomSeparatorLive(
            separator.Pinned,
            LocationLineRule.InPlan(RevitCreatorSupport.ToElementAxis(separator.GeometryCurve)),
            RecordedLevel(doc, separator)?.Id.Value,
            RevitCreatorSupport.LevelCandidatesOf(doc));
    }

    /// <summary>
    /// Null when the separator records no level or its id resolves to something other than a Level.
    /// </summary>
    internal static Level? RecordedLevel(Document doc, CurveElement separator)
    {
        if (RevitCreatorSupport.LevelIdOrNull(separator.LevelId) is not { } levelId)
        {
            return null;
        }

        return doc.GetElement(new ElementId(levelId)) as Level;
    }

    /// <summary>
    /// Moves the live separator's plane line alone in place, leaving its level and presentation intact.
    /// Returns whether the move stuck — a declined move leaves the live element untouched, so the caller
    /// must not read it back.
    /// </summary>
    public static bool WriteInPlace(
        Document doc,
        CurveElement separator,
        CreateRoomSeparatorCommand target,
        IReadOnlyList<ElementField> fields)
    {
        // Only the location line is written here; when it is absent nothing changes and the call
        // reports success.
        if (!fields.Contains(ElementField.LocationLine))
        {
            return true;
        }

        // The current start point's height is reused, so the moved line stays at the separator's
        // present elevation rather than the level's.
        var elevationFeet = separator.GeometryCurve.GetEndPoint(0).Z;
        if (RoomSeparatorGeometry.Axis(target, elevationFeet) is not { } axis)
        {
            // A degenerate target returns false before any transaction opens.
            return false;
        }

        using var transaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(
            TransactionOp.Update,
            Noun,
            target.SourceName));
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        separator.SetGeometryCurve(RevitCreatorSupport.ToRevitCurve(axis), overrideJoins: false);
        doc.Regenerate();
        // Commit runs only when the regenerated line matches the target in either end order;
        // otherwise disposal rolls the move back and the element stays as it was.
        return LocationLineRule.EitherOrder.Matches(
                   LocationLineRule.InPlan(RevitCreatorSupport.ToElementAxis(separator.GeometryCurve)),
                   RoomSeparatorGeometry.PlanAxis(target))
               && transaction.Commit() == TransactionStatus.Committed;
    }
}

/// <summary>
/// The room separator's curve as IFC geometry: a line as a polyline, a bound arc as a trimmed circle.
/// </summary>
/// <param name="Arc">
/// Non-null when the curve is a bound arc whose axis could be read. Null means a line.
/// </param>
/// <param name="StartFeet">First end point, Revit project feet, z as Revit reports it.</param>
/// <param name="EndFeet">Last end point, Revit project feet, z as Revit reports it.</param>
internal sealed record RevitRoomSeparatorCurveIfc(XYZ StartFeet, XYZ EndFeet, ReverseArcAxis? Arc)
{
    /// <summary>
    /// The curve's IFC reading: a line, or a bound arc with a readable axis; null for any other curve.
    /// </summary>
    internal static RevitRoomSeparatorCurveIfc? Of(Curve curve)
    {
        switch (curve)
        {
            case Line line:
                return new RevitRoomSeparatorCurveIfc(line.GetEndPoint(0), line.GetEndPoint(1), null);
            case Arc arc when arc.IsBound:
                // An arc whose axis cannot be read yields null, the same as an unsupported curve
                // type.
                return RevitLocationCurveReader.ReadArcAxis(arc, 0) is { } axis
                    ? new RevitRoomSeparatorCurveIfc(arc.GetEndPoint(0), arc.GetEndPoint(1), axis)
                    : null;
            default:
                return null;
        }
    }

    /// <summary>The curve's reading in the job's business vocabulary, or <see cref="SeparatorCurveShape.Unsupported"/> for none.</summary>
    internal static SeparatorCurveShape ShapeOf(Curve curve) =>
        Of(curve) is not { } reading
            ? SeparatorCurveShape.Unsupported
            : reading.Arc is null ? SeparatorCurveShape.Line : SeparatorCurveShape.Arc;

    /// <summary>The curve's type name, with the unbounded-circle case spelled the way it is meant.</summary>
    internal static string KindOf(Curve curve) =>
        curve is Arc { IsBound: false } ? "closed circle" : curve.GetType().Name;

    /// <summary>
    /// The heights the curve carries in feet: both ends, then — for an arc — the center and the
    /// mid-sweep point.
    /// </summary>
    internal IEnumerable<(double RevitFeet, double TargetFeet)> HeightPairsFeet(Curve curve)
    {
        yield return (StartFeet.Z, EndFeet.Z);
        if (Arc is not null && curve is Arc arc)
        {
            yield return (arc.Center.Z, arc.Evaluate(0.5, normalized: true).Z);
        }
    }

    /// <summary>
    /// The curve as an item in <paramref name="file"/>: an IfcPolyline of two points or, for an arc,
    /// an IfcTrimmedCurve over an IfcCircle. Points are relative to the story elevation, in the file's units.
    /// </summary>
    internal IFCAnyHandle Item(IFCFile file, double storyElevationFeet, double unitsPerFoot)
    {
        // Each point is scaled after subtracting the story elevation: with 304.8 units per foot, a
        // point 10.5 ft high on a story at 10 ft gets z = 152.4.
        IFCAnyHandle Point(XYZ feet)
        {
            var point = file.CreateInstance("IfcCartesianPoint");
            point.SetAttribute("Coordinates", new List<double>
            {
                feet.X * unitsPerFoot,
                feet.Y * unitsPerFoot,
                (feet.Z - storyElevationFeet) * unitsPerFoot,
            });
            return point;
        }

        if (Arc is not { } axis)
        {
            var polyline = file.CreateInstance("IfcPolyline");
            polyline.SetAttribute("Points", new List<IFCAnyHandle> { Point(StartFeet), Point(EndFeet) });
            return polyline;
        }

        var placement = file.CreateInstance("IfcAxis2Placement3D");
        // The center arrives in meters and is turned into feet so Point applies the same story
        // offset and unit scale as the trim points.
        placement.SetAttribute("Location", Point(new XYZ(
            RevitLengthUnits.ToFeet(axis.CenterMeters.X),
            RevitLengthUnits.ToFeet(axis.CenterMeters.Y),
            RevitLengthUnits.ToFeet(axis.CenterMeters.Z))));
        placement.SetAttribute("Axis", Direction(file, axis.Normal));
        placement.SetAttribute("RefDirection", Direction(file, axis.RefDirection));

        var circle = file.CreateInstance("IfcCircle");
        circle.SetAttribute("Position", placement);
        // The radius is a length, so it is only scaled and never offset by the story elevation.
        circle.SetAttribute("Radius", RevitLengthUnits.ToFeet(axis.RadiusMeters) * unitsPerFoot);

        // SenseAgreement follows the sign of the sweep.
        var trimmed = file.CreateInstance("IfcTrimmedCurve");
        trimmed.SetAttribute("BasisCurve", circle);
        // Trims are given as Cartesian points, matching the CARTESIAN master representation set
        // below.
        trimmed.SetAttribute("Trim1", new HashSet<IFCAnyHandle> { Point(StartFeet) });
        trimmed.SetAttribute("Trim2", new HashSet<IFCAnyHandle> { Point(EndFeet) });
        // A zero or negative sweep gives false, so the trimmed curve runs opposite to the circle's
        // own direction.
        trimmed.SetAttribute("SenseAgreement", axis.SweepAngleRadians > 0);
        trimmed.SetAttribute("MasterRepresentation", IFCData.CreateEnumeration("CARTESIAN"));
        return trimmed;
    }

    private static IFCAnyHandle Direction(IFCFile file, PointXYZ ratios)
    {
        var direction = file.CreateInstance("IfcDirection");
        direction.SetAttribute("DirectionRatios", new List<double> { ratios.X, ratios.Y, ratios.Z });
        return direction;
    }
}
