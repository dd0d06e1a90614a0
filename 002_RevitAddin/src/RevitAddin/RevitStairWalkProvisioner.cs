using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using Serilog;
using StairsRun = Autodesk.Revit.DB.Architecture.StairsRun;
using StairModel = RevitAddin.Core.StairWalkPlan.WalkStair;

namespace RevitAddin;

/// <summary>
/// Provisions, once, one first-person perspective walk view per stair, plus an orthographic
/// section down the flight. One view per walk, routed through any landing.
///
/// A perspective 3D view rather than a <see cref="ViewSection"/>, so the camera can follow the
/// run as far as it goes.
/// </summary>
internal sealed class RevitStairWalkProvisioner
{
    private readonly ILogger _log;
    private readonly RevitElementCreator _creator;
    private readonly Func<long, bool> _mayWrite;

    internal RevitStairWalkProvisioner(
        ILogger log,
        RevitElementCreator? creator = null,
        Func<long, bool>? mayWrite = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _creator = creator;
        // With no predicate every stair is refused, so nothing is provisioned and the call returns
        // 0.
        _mayWrite = mayWrite ?? (static _ => false);
    }

    public int EnsureWalkViews(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var stairs = new FilteredElementCollector(document)
            .OfClass(typeof(Autodesk.Revit.DB.Architecture.Stairs))
            .Cast<Autodesk.Revit.DB.Architecture.Stairs>()
            .Where(stair => _mayWrite(stair.Id.Value))
            .ToList();
        if (stairs.Count == 0) return 0;

        var byName = new Dictionary<string, Autodesk.Revit.DB.Architecture.Stairs>(StringComparer.Ordinal);
        var models = new List<StairModel>();
        foreach (var stair in stairs)
        {
            var key = stair.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            byName[key] = stair;
            models.Add(new StairModel(key, WalkPath(document, stair)));
        }

        var walks = StairWalkPlan.Plan(models);
        if (walks.Count == 0) return 0;

        var cameraType = PerspectiveViewFamilyType(document);
        if (cameraType == ElementId.InvalidElementId)
        {
            _log.Warning("forward apply: no 3D ViewFamilyType; skipping stair walk views");
            return 0;
        }

        // One preservation for the whole batch, so every walk is recorded against the same one.
        var preservation = _creator?.Preservation ?? new RevitNativePreservation(document);

        var provisioned = 0;
        foreach (var walk in walks)
        {
            // A walk whose Name is not one of these keys has no head stair and is skipped.
            if (!byName.TryGetValue(walk.Name, out var head)) continue;
            // This mark makes the work happen once per stair. It is stamped inside the
            // transaction, so a rolled-back attempt leaves no mark and is retried on the next
            // call.
            if (FennoRaViewMark.IsWalkRouted(head)) continue;

            var committed = preservation.Execute(
                FennoRaTransactionName.For(TransactionOp.Provision, "Provision Stair Walk"),
                () =>
                {
                    // The baseline is taken before the walk-routed stamp is written, so the
                    // stamp's change to the head's metadata shows against it.
                    var baseline = preservation.CaptureMetadataObservation(
                        new Elem<Autodesk.Revit.DB.Element>(head),
                        new HashSet<Guid> { FennoRaViewMark.SchemaGuid });

                    var built = CreateWalkView(document, cameraType, walk, head);
                    // A failed or rolled-back build returns false, so this stair is not counted.
                    if (built is null) return false;
                    foreach (var view in built) preservation.RecordCreatedStairWalkView(view);
                    preservation.Enlist(baseline);
                    return true;
                },
                result => result,
                reason => throw new InvalidOperationException($"Stair view provisioning was refused: {reason}"));

            if (committed) provisioned++;
        }
        return provisioned;
    }

    /// <summary>
    /// The walk view and, where the flight can be framed, its section, inside one transaction.
    /// </summary>
    private IReadOnlyList<View>? CreateWalkView(
        Document document,
        ElementId cameraType,
        StairWalkPlan.Walk walk,
        Autodesk.Revit.DB.Architecture.Stairs head)
    {
        using var tx = RevitDocumentWriteGuard.NewTransaction(
            document,
            FennoRaTransactionName.For(TransactionOp.Provision, "Provision Stair Walk"));

        tx.Start();
        var failureOptions = tx.GetFailureHandlingOptions();
        // Failures are suppressed here so the commit status, not a dialog, reports the outcome.
        // Clearing after rollback keeps them from carrying into the next stair.
        failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
        failureOptions.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(failureOptions);

        try
        {
            var view = View3D.CreatePerspective(document, cameraType);
            view.SetOrientation(StartOrientation(walk.PathMeters));

            TrySetName(view, $"Stair Walk {head.Id.Value} - Lanlafen AI");
            FennoRaViewMark.StampViewAuthored(view);

            // Only once the camera is placed: the section box is a plan rectangle around the walk.
            if (StairSectionPlan.CameraFrame(walk) is { } framed)
            {
                // The box is switched on before it is set, and it bounds the walk in plan over the
                // frame's height.
                view.IsSectionBoxActive = true;
                view.SetSectionBox(WalkSectionBox(framed));
            }

            // The section is cut in the same transaction, so it commits or rolls back with the
            // walk view. A null frame or no section type leaves just the walk view.
            var section = CreateSection(document, StairSectionPlan.Frame(walk.PathMeters), head.Id.Value);
            FennoRaViewMark.StampWalkRouted(head);

            var created = section is null ? new View[] { view } : new View[] { view, section };

            // Distinct means a problem shared by both views is logged once.
            foreach (var problem in created.Select(RevitViewPhasing.ShowNewestPhaseComplete).OfType<string>().Distinct())
                _log.Warning("forward apply: stair walk from stair {Id}: {Reason}", head.Id.Value, problem);

            var status = tx.Commit();
            // Nothing is recorded when the commit does not succeed, so the preservation never
            // holds views that were rolled back.
            if (status != TransactionStatus.Committed)
            {
                _log.Warning(
                    "forward apply: stair-walk transaction rolled back for stair {Id} (status={Status})",
                    head.Id.Value,
                    status);
                return null;
            }

            _log.Debug(
                "forward apply: provisioned Lanlafen AI stair walk from stair {Id} over {Stairs} stair(s), {Points} point(s), rising {Rise:F2} m",
                head.Id.Value,
                walk.StairNames.Count,
                walk.PathMeters.Count,
                walk.PathMeters[^1].Z - walk.PathMeters[0].Z);

            return created;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "forward apply: failed to provision a stair walk from stair {Id}; geometry unaffected", head.Id.Value);
            // A rollback is attempted only while the transaction is still open, since a throw can
            // come after Commit has already ended it.
            if (tx.GetStatus() == TransactionStatus.Started)
                tx.RollBack();
            return null;
        }
    }

    /// <summary>
    /// One orthographic stair section down the flight already measured.
    /// </summary>
    private ViewSection? CreateSection(Document document, StairSectionPlan.SectionFrame? framed, long headId)
    {
        if (framed is not { } frame) return null;
        var sectionType = SectionViewFamilyType(document);
        if (sectionType == ElementId.InvalidElementId)
        {
            _log.Warning("forward apply: no Section ViewFamilyType; skipping stair section");
            return null;
        }

        try
        {
            var view = ViewSection.CreateSection(document, sectionType, BuildSectionBox(frame));
            TrySetName(view, $"Stair Section {headId} - Lanlafen AI");
            FennoRaViewMark.StampViewAuthored(view);

            _log.Debug(
                "forward apply: provisioned Lanlafen AI stair section for stair {Id} ({Length:F1} m long, {Height:F1} m tall, {Depth:F1} m deep)",
                headId,
                frame.HalfLength * 2,
                frame.HalfHeight * 2,
                frame.Depth);
            return view;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "forward apply: could not cut a stair section for stair {Id}", headId);
            return null;
        }
    }

    /// <summary>
    /// A ViewSection's frame is its section box transform, so a walk is framed directly.
    /// </summary>
    private static BoundingBoxXYZ BuildSectionBox(StairSectionPlan.SectionFrame frame)
    {
        // The along axis is flattened to plan so the section stays vertical. BasisY is up, and
        // BasisZ = along × Z, so an along of +X looks toward -Y.
        var along = new XYZ(frame.Along.X, frame.Along.Y, 0);
        var tf = Transform.Identity;
        tf.Origin = new XYZ(Feet(frame.Center.X), Feet(frame.Center.Y), Feet(frame.Center.Z));
        tf.BasisX = along;
        tf.BasisY = XYZ.BasisZ;
        tf.BasisZ = along.CrossProduct(XYZ.BasisZ);

        // The depth is split evenly about the cut. A 2.0 m depth gives ±1.0 m, about ±3.28 ft.
        var depth = Feet(frame.Depth / 2.0);
        return new BoundingBoxXYZ
        {
            Transform = tf,
            Min = new XYZ(Feet(-frame.HalfLength), Feet(-frame.HalfHeight), -depth),
            Max = new XYZ(Feet(frame.HalfLength), Feet(frame.HalfHeight), depth),
        };
    }

    /// <summary>
    /// The walk view's section box: an axis-aligned box around the rotated frame's corners in
    /// plan, spanning the frame's height.
    /// </summary>
    private static BoundingBoxXYZ WalkSectionBox(StairSectionPlan.SectionFrame frame)
    {
        // Corner in the frame's own basis, rotated into the model.
        var acrossX = -frame.Along.Y;
        // Across is along turned 90° counter-clockwise. For along (1,0), a centre at the origin, a
        // half-length of 2 and a depth of 1, the box runs x -2..2 and y -0.5..0.5. A diagonal
        // flight widens both ranges.
        var acrossY = frame.Along.X;
        var halfDepth = frame.Depth / 2.0;

        double X(double alongSign, double acrossSign) =>
            frame.Center.X + alongSign * frame.HalfLength * frame.Along.X + acrossSign * halfDepth * acrossX;
        double Y(double alongSign, double acrossSign) =>
            frame.Center.Y + alongSign * frame.HalfLength * frame.Along.Y + acrossSign * halfDepth * acrossY;

        var xs = new[] { X(1, 1), X(1, -1), X(-1, 1), X(-1, -1) };
        var ys = new[] { Y(1, 1), Y(1, -1), Y(-1, 1), Y(-1, -1) };

        var centerZ = frame.Center.Z;
        var halfHeight = frame.HalfHeight;

        return new BoundingBoxXYZ
        {
            Min = new XYZ(Feet(xs.Min()), Feet(ys.Min()), Feet(centerZ - halfHeight)),
            Max = new XYZ(Feet(xs.Max()), Feet(ys.Max()), Feet(centerZ + halfHeight)),
        };
    }

    /// <summary>
    /// This takes the first section type found, with no preference among several.
    /// </summary>
    private static ElementId SectionViewFamilyType(Document document) =>
        new FilteredElementCollector(document)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.Section)?.Id ?? ElementId.InvalidElementId;

    /// <summary>
    /// Eye at the start of the walk, looking along its first leg, with up as the model's Z.
    /// </summary>
    private static ViewOrientation3D StartOrientation(IReadOnlyList<PointXYZ> path)
    {
        var (eye, gaze) = StairWalkPlan.StartGaze(path);
        // Only the eye is converted to feet, because the gaze is a direction.
        return new ViewOrientation3D(new XYZ(Feet(eye.X), Feet(eye.Y), Feet(eye.Z)), XYZ.BasisZ, new XYZ(gaze.X, gaze.Y, gaze.Z));
    }

    /// <summary>
    /// The walk as one leg per run, ordered bottom-first, in metres, each leg placed at its run's
    /// base and top elevation above the stair's base.
    /// </summary>
    /// <remarks>
    /// Legs, not one polyline, so the landings between flights let the camera turn into the next
    /// flight.
    /// </remarks>
    private static IReadOnlyList<PointXYZ> WalkPath(Document document, Autodesk.Revit.DB.Architecture.Stairs stair)
    {
        var legs = new List<(double BaseMeters, List<PointXYZ> Points)>();
        // Run elevations are taken relative to the stair's base, so this origin is added to each
        // one.
        var origin = RevitLengthUnits.ToMeters(stair.BaseElevation);

        foreach (var id in stair.GetStairsRuns())
        {
            if (document.GetElement(id) is not StairsRun run) continue;

            var points = new List<PointXYZ>();
            try
            {
                foreach (var curve in run.GetStairsPath())
                    foreach (var point in curve.Tessellate())
                        points.Add(new PointXYZ(Meters(point.X), Meters(point.Y), Meters(point.Z)));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // A run whose path throws is left out, and the walk is built from the remaining
                // runs.
                continue; // Some runs refuse to surrender a profile.
            }
            // Fewer than two points cannot form a leg.
            if (points.Count < 2) continue;

            var baseMeters = origin + RevitLengthUnits.ToMeters(run.BaseElevation);
            var topMeters = origin + RevitLengthUnits.ToMeters(run.TopElevation);
            legs.Add((baseMeters, StairWalkPlan.LegAtElevations(points, baseMeters, topMeters).ToList()));
        }

        // The legs are sorted by base elevation so the walk climbs bottom-first. OrderBy is
        // stable, so runs at equal bases keep their GetStairsRuns order.
        return legs
            .OrderBy(leg => leg.BaseMeters)
            .SelectMany(leg => leg.Points)
            .ToList();
    }

    /// <summary>
    /// The first 3D view family type, which a perspective view needs.
    /// </summary>
    private static ElementId PerspectiveViewFamilyType(Document document) =>
        new FilteredElementCollector(document)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)?.Id ?? ElementId.InvalidElementId;

    private void TrySetName(Autodesk.Revit.DB.View view, string preferred)
    {
        try { view.Name = preferred; }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // A name that is already taken throws. The view keeps Revit's default name but is
            // still stamped as authored.
            _log.Warning("forward apply: walk view name {Name} taken; leaving Revit default", preferred);
        }
    }

    private static double Meters(double feet) => RevitLengthUnits.ToMeters(feet);

    private static double Feet(double meters) => RevitLengthUnits.ToFeet(meters);
}
