using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>The name and number of recovered rooms, tracked per coordinator and document, so that later
/// text changes of those rooms can be reported.</summary>
internal sealed class RevitRecoveredRoomObservations
{
    /// <summary>
    /// Weak keys let a tracker live only as long as its coordinator, without keeping the
    /// coordinator alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ForwardApplyCoordinator, RevitRecoveredRoomObservations> ByCoordinator = new();

    private readonly Dictionary<long, Text> _rooms;

    public RevitRecoveredRoomObservations(Document document)
    {
        _rooms = new Dictionary<long, Text>();
        Document = document;
    }

    private Document Document { get; }

    /// <summary>The tracker of the coordinator, or null when it tracks no room or belongs to another document.</summary>
    internal static RevitRecoveredRoomObservations? Active(ForwardApplyCoordinator coordinator, Document doc)
    {
        // An empty tracker counts as absent, so the next recovery replaces it with a fresh one.
        if (!ByCoordinator.TryGetValue(coordinator, out var observations) || observations._rooms.Count == 0)
            return null;
        // a tracker of another document is not used
        return observations.Document.IsValidObject && observations.Document.Equals(doc)
            ? observations : null;
    }

    /// <summary>Drops the coordinator's tracker.</summary>
    internal static void Reset(ForwardApplyCoordinator coordinator) => ByCoordinator.Remove(coordinator);

    /// <summary>Records the room's text, starting a new tracker when none is active; forgets the room when no
    /// observation is needed.</summary>
    internal static void ObserveRecovery(ForwardApplyCoordinator coordinator, Room room, string key,
        bool needsObservation)
    {
        RevitRecoveredRoomObservations? observations = Active(coordinator, room.Document);
        // Forgetting never creates a tracker.
        if (!needsObservation) { observations?._rooms.Remove(room.Id.Value); return; }
        if (observations is null)
        {
            // The table may still hold an empty tracker or one for another document, and GetValue
            // would hand that one back without this reset.
            Reset(coordinator);
            observations = ByCoordinator.GetValue(coordinator, _ => new RevitRecoveredRoomObservations(room.Document));
        }
        observations._rooms[room.Id.Value] = Read(room, key);
    }

    /// <summary>Removes the given rooms from the tracker.</summary>
    internal void Forget(IEnumerable<ElementId> ids)
    {
        foreach (ElementId id in ids) _rooms.Remove(id.Value);
    }

    /// <summary>Null for an untracked element; a room that is gone or has another UniqueId is forgotten.
    /// Otherwise the record advances to the room's current text, and a changed name or number is reported
    /// when posting is allowed and the operation is a committed transaction.</summary>
    internal ObservedRoomEdit? Changed(ElementId id, UndoOperation operation, bool mayPost)
    {
        // The UniqueId check below guards against an id that now belongs to a different element.
        if (!_rooms.TryGetValue(id.Value, out Text? tracked)) return null;
        Room? room = Document.GetElement(id) as Room;
        if (room is null || room.UniqueId != tracked.UniqueId) { _rooms.Remove(id.Value); return null; }
        Text current = Read(room, tracked.Key);
        // The record advances even when nothing is reported, so the next change is measured from
        // this text rather than the recovered one.
        _rooms[id.Value] = current;
        // A name or number that was null when recorded, or is null now, is never reported as a
        // change.
        string? nameChange = tracked.Name is not null && tracked.Name != current.Name ? current.Name : null;
        string? numberChange = tracked.Number is not null && tracked.Number != current.Number ? current.Number : null;
        return mayPost
               && operation == UndoOperation.TransactionCommitted
               && (nameChange is not null || numberChange is not null)
            ? new ObservedRoomEdit(current.UniqueId, current.Key, nameChange, numberChange)
            : null;
    }

    private static Text Read(Room room, string key)
    {
        Parameter? name = room.get_Parameter(BuiltInParameter.ROOM_NAME);
        Parameter? number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
        // A missing parameter is stored as null.
        return new Text(key, room.UniqueId, name?.AsString(), number?.AsString());
    }

    /// <summary>One tracked room's key, UniqueId, name and number.</summary>
    private sealed record Text(string Key, string UniqueId, string? Name, string? Number);
}
