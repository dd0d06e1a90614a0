/*
 * Copies six built-in room values, namely occupancy, department and four finishes, into the export
 * parameters named in PropertyMap, for every room with positive area, all inside one transaction.
 * Values that already match are left alone. Values that SharedParameterStamping.MayChange refuses
 * are counted as skipped. Any missing or unwritable export parameter, failed write or failed
 * commit throws instead of committing part of the work.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using ILogger = Serilog.ILogger;

namespace RevitAddin;

/// <summary>
/// Projects the resolved room finishing onto each room's IFC export: custom IfcPropertySet values written as
/// shared parameters.
/// </summary>
public sealed class RevitRoomPropertyStamper
{
    /// <summary>
    /// Built-in finishing values Revit's IFC exporter does not emit, with their own parameters as the source.
    /// </summary>
    private static readonly (BuiltInParameter Field, string ExportName)[] PropertyMap =
    [
        (BuiltInParameter.ROOM_OCCUPANCY, "FennoRa_RoomOccupancy"),
        (BuiltInParameter.ROOM_DEPARTMENT, "FennoRa_Department"),
        (BuiltInParameter.ROOM_FINISH_FLOOR, "FennoRa_FloorCovering"),
        (BuiltInParameter.ROOM_FINISH_CEILING, "FennoRa_CeilingCovering"),
        (BuiltInParameter.ROOM_FINISH_WALL, "FennoRa_WallCovering"),
        (BuiltInParameter.ROOM_FINISH_BASE, "FennoRa_BaseFinish"),
    ];

    private readonly Document _doc;
    private readonly ILogger _log;

    public RevitRoomPropertyStamper(Document doc, ILogger log)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public void StampProperties()
    {
        // Rooms with zero area, which in Revit are unplaced or unenclosed, are left out, so they
        // never need the export parameters.
        var rooms = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .OfClass(typeof(SpatialElement))
            .Cast<Room>()
            .Where(room => room.Area > 0)
            .ToList();

        // No transaction is opened when no room qualifies, so nothing is written.
        if (rooms.Count == 0)
        {
            return;
        }

        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            _doc,
            FennoRaTransactionName.For(TransactionOp.Stamp, "Room IFC Properties", null));

        // The run throws here before any parameter is touched.
        if (transaction.Start() != TransactionStatus.Started)
        {
            throw new InvalidOperationException("Could not start the room IFC property transaction.");
        }

        var changed = 0;
        var skipped = 0;
        foreach (var room in rooms)
        {
            foreach (var (field, exportName) in PropertyMap)
            {
                // A missing source parameter or a null string reads as empty, so a cleared finish
                // also clears the export value.
                var value = room.get_Parameter(field)?.AsString() ?? string.Empty;
                var parameter = room.LookupParameter(exportName);
                // One room lacking a writable string export parameter aborts the whole run, and
                // disposing the uncommitted transaction rolls back the writes already made to
                // earlier rooms.
                if (parameter is null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                {
                    throw new InvalidOperationException(
                        $"Room {room.Id} has no writable {exportName} export parameter.");
                }

                // Null and empty compare equal here: a stored null against an empty source is not
                // rewritten, so a rerun on an unchanged model counts zero changes.
                if ((parameter.AsString() ?? string.Empty) == value)
                {
                    continue;
                }

                if (!SharedParameterStamping.MayChange(room, parameter))
                {
                    // Model group members keep their previous value.
                    skipped++;
                    continue;
                }

                if (!parameter.Set(value))
                {
                    throw new InvalidOperationException(
                        $"Could not export room {room.Id} property {exportName}.");
                }

                changed++;
            }
        }

        // The commit happens once, after all rooms, so the stamp lands completely or not at all.
        if (transaction.Commit() != TransactionStatus.Committed)
        {
            throw new InvalidOperationException("Room IFC properties could not be committed.");
        }

        _log.Information("[room-ifc] projected {Count} live room properties", changed);
        // The skipped count tallies values rather than rooms, so one grouped room can add up to
        // six.
        if (skipped > 0)
        {
            _log.Warning(
                "[room-ifc] {Count} room value(s) were not projected: their rooms are model group members, so the export carries the previous value",
                skipped);
        }
    }
}
