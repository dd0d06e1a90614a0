// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a room: its number, name, level and the
// boundary found from the walls around its location point (rectangular enclosures in this stand-in).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class Room : SpatialElement
{
    protected Room() { }

    public string Number
    {
        get => ParameterValue<string>(BuiltInParameter.ROOM_NUMBER) ?? string.Empty;
        set => SetParameterValue(BuiltInParameter.ROOM_NUMBER, StorageType.String, value);
    }

    public override string Name
    {
        get => ParameterValue<string>(BuiltInParameter.ROOM_NAME) ?? string.Empty;
        set => SetParameterValue(BuiltInParameter.ROOM_NAME, StorageType.String, value);
    }
}

public partial class RoomTag : SpatialElementTag
{
    protected RoomTag() { }

    internal static RoomTag Make(Document document, Room room, UV point, ElementId viewId)
    {
        var tag = document.AddElement(new RoomTag(), BuiltInCategory.OST_RoomTags);
        ElementId typeId = document.AllElements.OfType<FamilySymbol>().FirstOrDefault(s => s.Get<long?>("Category") == (long)BuiltInCategory.OST_RoomTags)?.Id
            ?? ElementId.InvalidElementId;
        tag.Data["TypeId"] = typeId;
        tag.Data["Name"] = "Room Tag";
        tag.Data["OwnerViewId"] = viewId;
        tag.Data["RoomId"] = room.Id;
        tag.Data[LocationPoint.PointKey] = new XYZ(point.U, point.V, 0);
        return tag;
    }

    public ElementId TaggedLocalRoomId => Get<ElementId>("RoomId") ?? ElementId.InvalidElementId;
    /// <summary>
    /// This stub always wraps the local room id, whereas Revit can also report a tagged room that
    /// lies in a linked model.
    /// </summary>
    public LinkElementId TaggedRoomId => new(TaggedLocalRoomId);
    public Room? Room => Document.GetElement(TaggedLocalRoomId) as Room;
    public View? View => Document.GetElement(OwnerViewId) as View;

    public FamilySymbol? RoomTagType
    {
        get => Document.GetElement(GetTypeId()) as FamilySymbol;
        set => Set("TypeId", value?.Id ?? ElementId.InvalidElementId);
    }

    internal override bool DependsOn(ElementId id) => id == Get<ElementId>("RoomId") || id == OwnerViewId;
}

public partial class Room
{
    internal static Room Make(Document document, Level level, UV point)
    {
        var room = document.AddElement(new Room(), BuiltInCategory.OST_Rooms);
        room.Data["LevelId"] = level.Id;
        room.Data[LocationPoint.PointKey] = new XYZ(point.U, point.V, level.Elevation);
        int number = document.AllElements.OfType<Room>().Count();
        HostObject.DeclareModelInstanceBasics(room);
        room.DeclareParameter(BuiltInParameter.ROOM_NUMBER, StorageType.String, number.ToString(System.Globalization.CultureInfo.InvariantCulture));
        room.DeclareParameter(BuiltInParameter.ROOM_NAME, StorageType.String, "Room");
        room.DeclareParameter(BuiltInParameter.ROOM_UPPER_OFFSET, StorageType.Double, 10.0);
        foreach (BuiltInParameter p in new[] { BuiltInParameter.ROOM_DEPARTMENT, BuiltInParameter.ROOM_OCCUPANCY, BuiltInParameter.ROOM_COMMENTS,
                     BuiltInParameter.ROOM_FINISH_BASE, BuiltInParameter.ROOM_FINISH_CEILING, BuiltInParameter.ROOM_FINISH_FLOOR, BuiltInParameter.ROOM_FINISH_WALL })
            room.DeclareParameter(p, StorageType.String, null);
        return room;
    }
}
