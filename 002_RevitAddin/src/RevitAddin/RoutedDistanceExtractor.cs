using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;
using Serilog;
using A = Autodesk.Revit.DB.Architecture;

namespace RevitAddin;

/// Stamps every placed room with its routed path-of-travel distance to the nearest
/// egress exit door of its storey, measured with Autodesk.Revit.DB.Analysis.PathOfTravel,
/// together with a fingerprint of the storey geometry the distance was measured against.
/// A room without a measurable route keeps its distance value, but its fingerprint is cleared.
public sealed class RoutedDistanceExtractor
{
    private const string RoutedDistanceParam = "FennoRa_RoutedTravelDistance";
    private const string FingerprintParam = "FennoRa_GeometryFingerprint";

    private readonly Autodesk.Revit.DB.Document _doc;
    private readonly ILogger _log;

    public RoutedDistanceExtractor(Autodesk.Revit.DB.Document doc, ILogger log)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// Stamps the rooms inside one named transaction. Returns null when there are no
    /// rooms or the transaction could not be opened; the rollback detail when the
    /// transaction did not commit; otherwise the view choice's skip notice, if any.
    public string? StampRoutedDistances()
    {
        // Rooms with zero area, such as unplaced or unenclosed ones, are not stamped at all, not
        // even cleared.
        var rooms = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .OfClass(typeof(SpatialElement))
            .Cast<A.Room>()
            .Where(r => r.Area > 0)
            .ToList();
        // Returns before any transaction is opened, so nothing is written.
        if (rooms.Count == 0) return null;

        using var t = RevitDocumentWriteGuard.NewTransaction(_doc,
            FennoRaTransactionName.For(TransactionOp.Export, "Routed Distance"));
        // Returning here without committing lets the using declaration dispose the unstarted
        // transaction.
        if (t.Start() != TransactionStatus.Started)
        {
            _log.Warning("[routed-distance] could not open a transaction — skipping the routed pass");
            return null;
        }

        // Level → storey fingerprint, computed once per distinct level that holds a room.
        var storyFingerprints = rooms
            .Select(room => room.LevelId)
            .Distinct()
            .Select(id => _doc.GetElement(id))
            .OfType<Level>()
            .ToDictionary(level => level.Id, ComputeStoryFingerprint);

        // Only levels with a fingerprint are offered to the view choice, and only plan views that
        // have a generating level are candidates.
        var choice = RoutedDistanceViewChoice.Choose(
            storyFingerprints
                .Where(pair => pair.Value != null)
                .Select(pair => new RoutedDistanceLevel(
                    pair.Key.Value, _doc.GetElement(pair.Key)!.Name)),
            new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(view => view.GenLevel != null)
                .Select(view => new RoutedDistancePlanView(
                    view.GenLevel!.Id.Value, view.Id.Value,
                    view.IsTemplate, view.ViewType == ViewType.FloorPlan,
                    view.CropBoxActive)));

        // Exit points per storey, computed once per storey on first need.
        var exitsByLevel = new Dictionary<ElementId, List<(double X, double Y)>>();

        foreach (var room in rooms)
        {
            // Skips rooms whose LevelId does not resolve to a Level. Their stamps are left
            // unchanged.
            if (!storyFingerprints.TryGetValue(room.LevelId, out var expectedFingerprint)) continue;
            // The cast cannot fail here, because the fingerprint keys came only from Level
            // elements.
            var level = (Level)_doc.GetElement(room.LevelId);
            // Short-circuiting means exits are only gathered for levels that have both a
            // fingerprint and a chosen plan view. A null fingerprint or a missing view gives a
            // null distance.
            var distance = expectedFingerprint != null
                && choice.ViewByLevel.TryGetValue(level.Id.Value, out var planViewId)
                ? RoutedDistanceForRoom(room, level, (ViewPlan)_doc.GetElement(new ElementId(planViewId)),
                    ExitsOf(level, exitsByLevel))
                : null;
            if (distance == null)
            {
                // No route was measured, so the basis stamp is cleared.
                SharedParameterStamping.SetString(room, FingerprintParam, "");
                continue;
            }

            // The distance is in feet, summed from the path curves, not converted to metres like
            // the fingerprint inputs.
            SharedParameterStamping.SetDouble(room, RoutedDistanceParam, distance.Value);
            SharedParameterStamping.SetString(room, FingerprintParam, expectedFingerprint);
        }

        var st = t.Commit();
        // A failed commit reports the rollback detail in place of any skip notice from the view
        // choice.
        if (st != TransactionStatus.Committed)
        {
            var detail = "Lanlafen AI did not record the routed travel distances: "
                + RevitCreatorSupport.DescribeRollback(t, st);
            _log.Warning("[routed-distance] {Notice}", detail);
            return detail;
        }

        if (choice.SkipNotice != null)
            _log.Warning("[routed-distance] {Notice}", choice.SkipNotice);
        return choice.SkipNotice;
    }

    private List<(double X, double Y)> ExitsOf(Level level,
        Dictionary<ElementId, List<(double X, double Y)>> exitsByLevel)
    {
        // Exits are read once per level and reused for every room on it.
        if (!exitsByLevel.TryGetValue(level.Id, out var exits))
        {
            exits = ExitPointsMeters(level);
            exitsByLevel[level.Id] = exits;
        }
        return exits;
    }

    /// The routed distance, in feet, from the room's boundary vertex most remote from the
    /// storey's exits to its nearest exit. Null when no such vertex or exit exists, or
    /// when no route is found.
    private double? RoutedDistanceForRoom(A.Room room, Level level, ViewPlan view,
        List<(double X, double Y)> exits)
    {
        var boundary = RoomBoundaryMeters(room);
        if (RevitAddin.Core.RoutedDistanceGeometry.MostRemoteBoundaryVertex(boundary, exits)
            is not { } from) return null;
        if (RevitAddin.Core.RoutedDistanceGeometry.NearestExit(from, exits) is not { } to)
            return null;

        // Both endpoints at the level's elevation.
        var z = RevitLevelElevation.ProjectFeet(level);
        var fromPoint = new XYZ(RevitLengthUnits.ToFeet(from.X), RevitLengthUnits.ToFeet(from.Y), z);
        var toPoint = new XYZ(RevitLengthUnits.ToFeet(to.X), RevitLengthUnits.ToFeet(to.Y), z);

        // PathOfTravel.Create adds an element to the model, so it has to run inside the
        // transaction opened above. That is also why all measuring happens between Start and
        // Commit.
        var path = Autodesk.Revit.DB.Analysis.PathOfTravel.Create(
            view, fromPoint, toPoint, out var status);
        try
        {
            // The status is compared by name. Any status other than Success gives no distance,
            // even when a path element was returned.
            if (path == null || status.ToString() != "Success") return null;

            double length = 0;
            foreach (var curve in path.GetCurves()) length += curve.Length;
            // A zero-length path is treated the same as no route.
            return length > 0 ? length : null;
        }
        finally
        {
            // The path is only needed for its length, so it is removed from the model again.
            if (path != null && path.IsValidObject) _doc.Delete(path.Id);
        }
    }

    /// The storey's fingerprint over its rooms, walls, wall bodies and doors, in metres.
    /// Null when a wall body or wall record cannot be read.
    private string? ComputeStoryFingerprint(Level level)
    {
        var rooms = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .OfClass(typeof(SpatialElement))
            .Cast<A.Room>()
            .ToList();

        var snapshotRooms = new List<StoryEgressFingerprint.Room>();
        var index = 0;
        foreach (var room in rooms)
        {
            // The index counts only the placed rooms on this level. Fallback ids therefore follow
            // collector order among those rooms, not the document-wide list.
            if (room.LevelId != level.Id || room.Area <= 0) continue;
            snapshotRooms.Add(new StoryEgressFingerprint.Room(
                StableId(room, $"room#{index}"), RoomBoundaryMeters(room)));
            index++;
        }

        var wallDocuments = new FilteredElementCollector(_doc)
            .OfClass(typeof(Wall))
            .Cast<Wall>()
            .Where(w => w.LevelId == level.Id)
            .ToList();
        var snapshotWalls = new List<StoryEgressFingerprint.Wall>();
        var snapshotBodies = new List<StoryEgressFingerprint.Body>();
        // Converted once per storey, for use as the reference when arc centre heights are made
        // level-relative.
        var levelElevationMeters = RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level));
        // Every wall on the level contributes a body, including separate finishes. Finishes are
        // left out only of the wall records. The fallback ids "body#i" and "wall#i" share the
        // wall's index in the full list.
        for (var i = 0; i < wallDocuments.Count; i++)
        {
            var wall = wallDocuments[i];
            var body = RevitEgressBodyReader.Read(wall, StableId(wall, $"body#{i}"), _log);
            // One unreadable wall makes the whole storey's fingerprint null. Every room on that
            // storey then has its fingerprint cleared and gets no new distance.
            if (body == null)
                return null;

            snapshotBodies.Add(body.Value);
            if (RevitEgressBodyReader.IsSeparateFinish(wall)) continue;

            var record = WallRecord(wall, $"wall#{i}", levelElevationMeters, _log);
            if (record == null)
                return null;
            snapshotWalls.Add(record.Value);
        }

        // Doors on this level with a point location, with their width and exit flag.
        var exitPoints = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_Doors)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .Where(d => d.LevelId == level.Id)
            .Select((d, i) => PortalRecord(d, $"portal#{i}"))
            .Where(p => p != null)
            .Select(p => p!.Value)
            .ToList();

        return StoryEgressFingerprint.Compute(
            snapshotRooms, snapshotWalls, exitPoints, snapshotBodies);
    }

    private static List<(double X, double Y)> RoomBoundaryMeters(A.Room room)
    {
        var points = new List<(double X, double Y)>();
        var loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
        // An unbounded room yields no vertices, so no route is measured for it.
        if (loops.Count == 0) return points;
        // Only the first boundary loop is used, so any further loops are ignored. Each vertex of
        // the closed loop is listed once, as the start of its segment.
        foreach (var seg in loops[0])
        {
            // Each segment's start vertex of the first boundary loop.
            var c = seg.GetCurve().GetEndPoint(0);
            points.Add((
                RevitLengthUnits.ToMeters(c.X),
                RevitLengthUnits.ToMeters(c.Y)));
        }
        return points;
    }

    /// One wall as the fingerprint records it: its location curve's endpoints and width,
    /// plus an arc state for an arc location curve. Null when the wall has no location
    /// curve or the curve is neither a line nor a usable arc.
    internal static StoryEgressFingerprint.Wall? WallRecord(Wall wall, string fallback,
        double levelElevationMeters, ILogger log)
    {
        // A wall without a location curve also voids the storey's fingerprint.
        if (wall.Location is not LocationCurve lc) return null;
        var w = RevitLengthUnits.ToMeters(wall.Width);

        switch (lc.Curve)
        {
            case Line line:
            {
                var p0 = line.GetEndPoint(0);
                var p1 = line.GetEndPoint(1);
                return new StoryEgressFingerprint.Wall(
                    StableId(wall, fallback),
                    RevitLengthUnits.ToMeters(p0.X), RevitLengthUnits.ToMeters(p0.Y),
                    RevitLengthUnits.ToMeters(p1.X), RevitLengthUnits.ToMeters(p1.Y),
                    w, null);
            }
            case Arc arc:
                return ArcWallRecord(arc, wall, fallback, w, levelElevationMeters, log);
            default:
                log.Warning(
                    "routed-distance fingerprint: wall {Id} has a {Curve} location curve, which " +
                    "this side cannot state the way the DSL stores it; no routed snapshot is " +
                    "certified for this story",
                    wall.Id.Value, lc.Curve?.GetType().Name ?? "null");
                return null;
        }
    }

    /// An arc wall's record: its endpoints and width, plus the arc's centre, the centre's
    /// elevation relative to the level, its radius and its signed plan sweep. Null when
    /// the arc is unbound or has no usable signed sweep.
    private static StoryEgressFingerprint.Wall? ArcWallRecord(Arc arc, Wall wall, string fallback,
        double widthMeters, double levelElevationMeters, ILogger log)
    {
        // An unbound arc is not passed to the sweep calculation and is treated as having no usable
        // sweep.
        double? signedSweep =
            arc.IsBound
                ? RevitAddin.Core.ReverseArcAxis.SignedPlanSweep(
                    RevitCreatorSupport.ToPointXYZ(arc.XDirection), RevitCreatorSupport.ToPointXYZ(arc.YDirection),
                    arc.GetEndParameter(0), arc.GetEndParameter(1))
                : null;
        if (signedSweep == null)
        {
            log.Warning(
                "routed-distance fingerprint: wall {Id}'s arc location curve has no usable " +
                "signed sweep (bound={Bound}); no routed snapshot is certified for this story",
                wall.Id.Value, arc.IsBound);
            return null;
        }

        var p0 = arc.GetEndPoint(0);
        var p1 = arc.GetEndPoint(1);

        var centreZFeet = arc.Center.Z;
        return new StoryEgressFingerprint.Wall(
            StableId(wall, fallback),
            RevitLengthUnits.ToMeters(p0.X), RevitLengthUnits.ToMeters(p0.Y),
            RevitLengthUnits.ToMeters(p1.X), RevitLengthUnits.ToMeters(p1.Y),
            widthMeters,
            new StoryEgressFingerprint.ArcState(
                RevitLengthUnits.ToMeters(arc.Center.X), RevitLengthUnits.ToMeters(arc.Center.Y),
                LevelZ.ToLevelRelative(
                    new WorldZ(RevitLengthUnits.ToMeters(centreZFeet)),
                    levelElevationMeters).Meters,
                RevitLengthUnits.ToMeters(arc.Radius),
                signedSweep.Value));
    }

    /// One door as the fingerprint records it; null when it has no point location.
    private static StoryEgressFingerprint.Portal? PortalRecord(FamilyInstance door, string fallback)
    {
        if (door.Location is not LocationPoint lp) return null;
        var width = WidthMeters(door);
        return new StoryEgressFingerprint.Portal(
            StableId(door, fallback),
            RevitLengthUnits.ToMeters(lp.Point.X), RevitLengthUnits.ToMeters(lp.Point.Y),
            width, IsExit(door));
    }

    /// <summary>
    /// Only exit doors with a point location count. An empty list leaves every room on the level
    /// without a distance.
    /// </summary>
    private List<(double X, double Y)> ExitPointsMeters(Level level) =>
        new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_Doors)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .Where(d => d.LevelId == level.Id && IsExit(d) && d.Location is LocationPoint)
            .Select(d =>
            {
                var lp = (LocationPoint)d.Location;
                return (RevitLengthUnits.ToMeters(lp.Point.X), RevitLengthUnits.ToMeters(lp.Point.Y));
            })
            .ToList();

    /// Whether a door is an exit: the fire-exit flag decides when it or the exit type is
    /// set; otherwise an integer "IsExit" or "Exit" parameter; otherwise whether the host
    /// wall's type is exterior.
    private static bool IsExit(FamilyInstance door)
    {
        var mm = door.LookupParameter("FennoRa_FireExit");
        var exitType = door.LookupParameter("FennoRa_EvacuationExitType");
        // The fire-exit flag decides only when it is integer-typed and either it has a value or
        // the exit type holds a non-empty string. Otherwise the checks below apply.
        if (((exitType is { StorageType: StorageType.String }
                && !string.IsNullOrEmpty(exitType.AsString()))
            || (mm is { StorageType: StorageType.Integer } && mm.HasValue))
            && mm is { StorageType: StorageType.Integer })
        {
            return RevitBooleanEncoding.FromParameterInteger(mm.AsInteger());
        }

        // "IsExit" is tried before "Exit". The first integer-typed one found decides, even if it
        // says not an exit.
        foreach (var name in new[] { "IsExit", "Exit" })
        {
            var p = door.LookupParameter(name);
            if (p is { StorageType: StorageType.Integer }) return RevitBooleanEncoding.FromParameterInteger(p.AsInteger());
        }

        // A door that is not hosted by a wall, or whose host has no wall type, is never an exit.
        if (door.Host is Wall host) return host.WallType?.Function == WallFunction.Exterior;
        return false;
    }

    /// The door's opening width in metres, or 0 when it cannot be read.
    private static double WidthMeters(FamilyInstance door) =>
        RevitFamilyParams.OpeningDimensionMeters(door, RevitAddin.Core.SymbolDimension.Width)
            ?? 0;

    /// The element's IFC GUID from its export id, falling back to its name or the
    /// given fallback.
    private static string StableId(Element element, string fallback)
    {
        var exportId = ExportUtils.GetExportId(element.Document, element.Id);
        // An empty export id contributes no IFC GUID, leaving the choice to the element name or
        // the fallback.
        return StoryEgressFingerprint.StableId(
            exportId != Guid.Empty ? IfcGuidEncoder.ToIfcGuid(exportId) : string.Empty,
            element.Name, fallback);
    }
}
