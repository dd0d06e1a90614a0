using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Architecture;

namespace RevitAddin;

/// <summary>
/// Records the number the writer generated for a room, tied to the room's UniqueId and
/// to the document incarnation that produced it, so a stale stamp cannot vouch for a
/// different room or outlive the document it named.
/// </summary>
internal static class RevitGeneratedRoomNumber
{
    /// <summary>Mark the room just handed to the creator as the writer's genesis.</summary>
    internal static void Record(Room room)
    {
        // An empty number stamps nothing and leaves any earlier stamp in place.
        if (string.IsNullOrEmpty(room.Number))
            return;

        // The schema is created on first use and looked up by GUID afterwards.
        var entity = new Entity(Schema.Lookup(SchemaGuid) ?? CreateSchema());
        entity.Set<string>("Room", room.UniqueId);
        entity.Set<string>("Number", room.Number);
        // Stored so that Read rejects this stamp once the document's incarnation changes.
        entity.Set<string>("Incarnation", RevitDocumentWriteGuard.NativeEvidenceIncarnation(room.Document));
        room.SetEntity(entity);
    }

    /// <summary>
    /// The stamped number, but only while the stamp still belongs to this room: its
    /// UniqueId and the document incarnation must both still match. Otherwise null.
    /// </summary>
    internal static string? Read(Room room)
    {
        var schema = Schema.Lookup(SchemaGuid);
        if (schema is null)
            return null;

        var entity = room.GetEntity(schema);
        if (!entity.IsValid()
            || entity.Get<string>("Room") != room.UniqueId
            || entity.Get<string>("Incarnation") != RevitDocumentWriteGuard.NativeEvidenceIncarnation(room.Document))
            return null;

        return entity.Get<string>("Number");
    }

    /// <summary>Dead the moment its room has been renamed.</summary>
    internal static void RetireIfChanged(Room room)
    {
        var stamped = Read(room);
        // Only a stamp that is still valid and disagrees with the current number is deleted. Read
        // returning non-null already proves the schema exists.
        if (stamped is not null && stamped != room.Number)
            room.DeleteEntity(Schema.Lookup(SchemaGuid));
    }

    private static Schema CreateSchema()
    {
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("FennoRaGeneratedRoomNumber");
        builder.SetVendorId("FennoRa");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);

        foreach (var field in new[] { "Room", "Number", "Incarnation" })
            builder.AddSimpleField(field, typeof(string));

        return builder.Finish();
    }

    /// <summary>
    /// Existing stamps are found only through this GUID. Changing it orphans every stamp already
    /// written.
    /// </summary>
    internal static readonly Guid SchemaGuid = new("77c4d5cc-1f95-43cf-af29-c7df0db7ba23");
}
