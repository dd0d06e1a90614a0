using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using ILogger = Serilog.ILogger;

namespace RevitAddin;

/// <summary>
/// Places and updates rooms from room commands: a room on the level of the command's elevation,
/// at a point inside its boundary, holding the command's name, number, department, finishes,
/// occupancy and height. Revit derives the boundary itself from the walls and separators around
/// the point.
/// </summary>
public sealed class RevitRoomCreator
{
    private const string Noun = "Room";

    private readonly ILogger _log;
    private Document? _activeDocument;
    private Func<long, bool>? _owned;
    private Func<long, string?>? _ownedName;

    public RevitRoomCreator()
        : this(Logging.Base.ForContext<RevitRoomCreator>()) { }

    public RevitRoomCreator(ILogger log) => _log = log ?? throw new ArgumentNullException(nameof(log));

    public void SetActiveDocument(Document? document) => _activeDocument = document;

    /// <summary>
    /// The element creator's ownership tests: an update writes only a room this add-in owns, under
    /// the name it was bound to.
    /// </summary>
    public void UseWriteOwnership(Func<long, bool> owned, Func<long, string?> ownedName)
    {
        _owned = owned ?? throw new ArgumentNullException(nameof(owned));
        _ownedName = ownedName ?? throw new ArgumentNullException(nameof(ownedName));
    }

    /// <summary>The new room's id, or null when there is no document, level or usable boundary.</summary>
    public long? CreateRoom(CreateRoomCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring room {Room}", command.SourceName);
            return null;
        }

        var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.LevelElevationMeters, command.LevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping room {Room}", command.SourceName);
            return null;
        }

        if (PlacementPoint(command.BoundaryMeters) is not { } point)
        {
            _log.Warning("forward apply: room {Room} has no boundary to place it in; skipping", command.SourceName);
            return null;
        }

        using var transaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(
            TransactionOp.Create, Noun, command.SourceName));
        transaction.Start();
        var room = doc.Create.NewRoom(level, point);
        Write(room, command);
        if (transaction.Commit() != TransactionStatus.Committed)
        {
            _log.Warning("forward apply: room {Room} was rolled back by Revit", command.SourceName);
            return null;
        }

        return room.Id.Value;
    }

    /// <summary>
    /// Writes the command onto the bound room in place: its values, and its location when the
    /// placement point was released for this write. A room the add-in does not own is not written.
    /// </summary>
    public UpdateResult UpdateWithReadback(long elementId, CreateRoomCommand target, UpdateContext context, bool placementPointReleased)
    {
        ArgumentNullException.ThrowIfNull(target);
        var doc = _activeDocument;
        if (doc is null)
            return UpdateOutcome.Deferred;
        if (doc.GetElement(new ElementId(elementId)) is not { } element)
            return UpdateOutcome.ElementMissing;
        if (element is not Room room)
            return UpdateOutcome.WrongElementType;
        if (_owned is { } owned && !owned(elementId))
            return UpdateOutcome.NotOwned;

        UV? point = placementPointReleased ? PlacementPoint(target.BoundaryMeters) : null;
        bool same = Matches(room, target) && (point is null || SamePoint(room, point));
        if (same)
            return UpdateOutcome.Unchanged;

        using var transaction = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(
            TransactionOp.Update, Noun, target.SourceName));
        transaction.Start();
        Write(room, target);
        if (point is not null && room.Location is LocationPoint location)
            location.Point = new XYZ(point.U, point.V, location.Point.Z);
        if (transaction.Commit() != TransactionStatus.Committed)
            return new UpdateResult(UpdateOutcome.Failed, HostReason: "Revit rolled the room update back.", RevitRefused: true);

        RevitGeneratedRoomNumber.RetireIfChanged(room);
        _log.Debug("forward apply: updated room {Room} (bound as {Bound})", target.SourceName, _ownedName?.Invoke(elementId));
        return UpdateOutcome.Applied;
    }

    /// <summary>True when the room stands on no level or has no area: it awaits a boundary.</summary>
    public bool IsUnplaced(long elementId)
        => _activeDocument?.GetElement(new ElementId(elementId)) is not Room room
           || room.Location is null
           || room.LevelId == ElementId.InvalidElementId;

    /// <summary>
    /// When the command names no number, the number Revit generated is the room's: it is recorded
    /// on the room and reported (true), so the design learns it.
    /// </summary>
    public bool ReportCreatedNumber(long elementId, CreateRoomCommand command)
    {
        if (!string.IsNullOrEmpty(command.Number)
            || _activeDocument?.GetElement(new ElementId(elementId)) is not Room room
            || string.IsNullOrEmpty(room.Number))
            return false;

        using var transaction = RevitDocumentWriteGuard.NewTransaction(room.Document, FennoRaTransactionName.For(
            TransactionOp.Stamp, Noun, command.SourceName));
        transaction.Start();
        RevitGeneratedRoomNumber.Record(room);
        return transaction.Commit() == TransactionStatus.Committed;
    }

    private static void Write(Room room, CreateRoomCommand command)
    {
        if (!string.IsNullOrEmpty(command.Name)) room.Name = command.Name;
        if (!string.IsNullOrEmpty(command.Number)) room.Number = command.Number;
        SetText(room, BuiltInParameter.ROOM_DEPARTMENT, command.Department);
        SetText(room, BuiltInParameter.ROOM_FINISH_FLOOR, command.FloorFinish);
        SetText(room, BuiltInParameter.ROOM_FINISH_CEILING, command.CeilingFinish);
        SetText(room, BuiltInParameter.ROOM_FINISH_WALL, command.WallFinish);
        SetText(room, BuiltInParameter.ROOM_FINISH_BASE, command.BaseFinish);
        SetText(room, BuiltInParameter.ROOM_OCCUPANCY, command.Occupancy);
        if (command.HeightMeters > 0)
            room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.Set(RevitLengthUnits.ToFeet(command.HeightMeters));
    }

    private static void SetText(Room room, BuiltInParameter parameter, string? value)
    {
        if (value is null) return;
        if (room.get_Parameter(parameter) is { IsReadOnly: false } p && p.AsString() != value)
            p.Set(value);
    }

    private static bool Matches(Room room, CreateRoomCommand command)
        => (string.IsNullOrEmpty(command.Name) || room.Name == command.Name)
           && (string.IsNullOrEmpty(command.Number) || room.Number == command.Number)
           && Same(room, BuiltInParameter.ROOM_DEPARTMENT, command.Department)
           && Same(room, BuiltInParameter.ROOM_FINISH_FLOOR, command.FloorFinish)
           && Same(room, BuiltInParameter.ROOM_FINISH_CEILING, command.CeilingFinish)
           && Same(room, BuiltInParameter.ROOM_FINISH_WALL, command.WallFinish)
           && Same(room, BuiltInParameter.ROOM_FINISH_BASE, command.BaseFinish)
           && Same(room, BuiltInParameter.ROOM_OCCUPANCY, command.Occupancy)
           && (command.HeightMeters <= 0
               || Math.Abs((room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.AsDouble() ?? 0) - RevitLengthUnits.ToFeet(command.HeightMeters)) < 1e-9);

    private static bool Same(Room room, BuiltInParameter parameter, string? value)
        => value is null || (room.get_Parameter(parameter)?.AsString() ?? string.Empty) == value;

    private static bool SamePoint(Room room, UV point)
        => room.Location is LocationPoint location
           && Math.Abs(location.Point.X - point.U) < 1e-9 && Math.Abs(location.Point.Y - point.V) < 1e-9;

    /// <summary>
    /// A point inside the boundary, in feet: the area centroid of the polygon, or for a concave
    /// polygon whose centroid falls outside, the midpoint of the first interior span across it.
    /// </summary>
    internal static UV? PlacementPoint(IReadOnlyList<PointXY>? boundaryMeters)
    {
        if (boundaryMeters is not { Count: >= 3 } ring) return null;
        double area = 0, cx = 0, cy = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            double cross = a.X * b.Y - b.X * a.Y;
            area += cross;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }

        if (Math.Abs(area) < 1e-12) return null;
        cx /= 3 * area;
        cy /= 3 * area;
        if (!Inside(ring, cx, cy))
        {
            // A horizontal line through the centroid crosses the polygon; the midpoint of its
            // first inside span lies in the room.
            var xs = new List<double>();
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                if ((a.Y > cy) != (b.Y > cy))
                    xs.Add(a.X + (cy - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }

            xs.Sort();
            if (xs.Count < 2) return null;
            cx = (xs[0] + xs[1]) / 2;
        }

        return new UV(RevitLengthUnits.ToFeet(cx), RevitLengthUnits.ToFeet(cy));
    }

    private static bool Inside(IReadOnlyList<PointXY> ring, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            if ((ring[i].Y > y) != (ring[j].Y > y)
                && x < (ring[j].X - ring[i].X) * (y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        }

        return inside;
    }
}
