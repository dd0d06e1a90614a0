using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using RevitAddin.Tests.Forward;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.ForwardSystems;

/// <summary>Rooms and room separators applied to a document and read back.</summary>
public sealed class RoomTests
{
    [Fact]
    public void A_room_and_a_separator_are_built_where_the_design_puts_them()
    {
        Document document = SystemsDocument.NewProject();
        using var operation = new ForwardOperation(document);
        var separators = new RevitRoomSeparatorCreator(Log.Logger);
        separators.SetActiveDocument(document);
        var rooms = new RevitRoomCreator(Log.Logger);
        rooms.SetActiveDocument(document);

        long? separatorId = separators.CreateRoomSeparator(new CreateRoomSeparatorCommand("sep-1", 0, 2, 4, 2, 0));
        long? roomId = rooms.CreateRoom(new CreateRoomCommand(
            "room-1", [new PointXY(0, 0), new PointXY(4, 0), new PointXY(4, 2), new PointXY(0, 2)], 0,
            "Office", "101", "Admin", 2.7));

        Assert.Equal(TransactionStatus.Committed, operation.Keep(document, [separatorId!.Value, roomId!.Value]));

        var separator = (CurveElement)document.GetElement(new ElementId(separatorId!.Value));
        Curve line = separator.GeometryCurve;
        Assert.Equal(0, line.GetEndPoint(0).X, 6);
        Assert.Equal(2 * SystemsDocument.FeetPerMeter, line.GetEndPoint(0).Y, 6);
        Assert.Equal(4 * SystemsDocument.FeetPerMeter, line.GetEndPoint(1).X, 6);
        var room = (Room)document.GetElement(new ElementId(roomId!.Value));
        Assert.Equal("Office", room.Name);
        Assert.Equal("101", room.Number);
        Assert.Equal(2 * SystemsDocument.FeetPerMeter, ((LocationPoint)room.Location).Point.X, 6);
    }
}
