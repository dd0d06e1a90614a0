/*
 * Builds room separators and rooms in a new metric project and reads them back in feet. The first
 * test calls the room and separator creators directly on an open forward operation and keeps their
 * ids. The second sends a design snapshot through the apply coordinator. In that snapshot a wall
 * waits for a missing level, and the batch's deadline has already passed, yet the room still has
 * to come out created. In both tests nothing stays in the document until `operation.Keep` commits
 * the listed ids.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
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
        // Each creator needs `SetActiveDocument` before it is called, or it has no document to
        // write into.
        Document document = SystemsDocument.NewProject();
        using var operation = new ForwardOperation(document);
        var separators = new RevitRoomSeparatorCreator(Log.Logger);
        separators.SetActiveDocument(document);
        var rooms = new RevitRoomCreator(Log.Logger);
        rooms.SetActiveDocument(document);

        // Metre coordinates: the separator runs from (0, 2) to (4, 2), as the assertions below
        // read back.
        long? separatorId = separators.CreateRoomSeparator(new CreateRoomSeparatorCommand("sep-1", 0, 2, 4, 2, 0));
        // A 4 m by 2 m rectangle at elevation 0, with name "Office" and number "101".
        long? roomId = rooms.CreateRoom(new CreateRoomCommand(
            "room-1", [new PointXY(0, 0), new PointXY(4, 0), new PointXY(4, 2), new PointXY(0, 2)], 0,
            "Office", "101", "Admin", 2.7));

        // Keep commits only the listed ids. `!.Value` throws if a creator returned null, and that
        // failure fails the test.
        Assert.Equal(TransactionStatus.Committed, operation.Keep(document, [separatorId!.Value, roomId!.Value]));

        var separator = (CurveElement)document.GetElement(new ElementId(separatorId!.Value));
        Curve line = separator.GeometryCurve;
        // The document stores feet, so 2 m reads back as 2 × 3.2808… ≈ 6.5617 ft. Values are
        // compared to 6 decimal places.
        Assert.Equal(0, line.GetEndPoint(0).X, 6);
        Assert.Equal(2 * SystemsDocument.FeetPerMeter, line.GetEndPoint(0).Y, 6);
        Assert.Equal(4 * SystemsDocument.FeetPerMeter, line.GetEndPoint(1).X, 6);
        var room = (Room)document.GetElement(new ElementId(roomId!.Value));
        Assert.Equal("Office", room.Name);
        Assert.Equal("101", room.Number);
        // The room's placement point lies at the rectangle's mid-width: (0 + 4) / 2 = 2 m.
        Assert.Equal(2 * SystemsDocument.FeetPerMeter, ((LocationPoint)room.Location).Point.X, 6);
    }

    [Fact]
    public void A_room_behind_a_wall_waiting_for_its_level_lands_in_a_batch_past_its_deadline()
    {
        Document document = SystemsDocument.NewProject();
        var creator = new RevitElementCreator(Log.Logger);
        creator.SetActiveDocument(document);
        var coordinator = new ForwardApplyCoordinator(creator);
        // The identity binds "doc-1" to "project-1", the ProjectId the design below carries.
        coordinator.SetActiveDocumentIdentity("doc-1", DocumentBinding.BoundTo("project-1"));
        // The document has Level 1 alone: the wall on Level 9 waits for its level, ahead of the room.
        coordinator.SetLevelHolds("doc-1", [new LevelCandidate("Level 1", 0, 1)], []);
        // Level 1's JSON is reused verbatim as the room's level, through the "@L" replacement
        // below.
        const string L1 = """{"name":"Level 1","elevation":{"value":0}}""";
        // `Clone` gives each element data that outlives the parsed JsonDocument.
        static WireEntity Entity(string type, string name, string json) =>
            new() { Type = type, Name = name, Data = JsonDocument.Parse(json).RootElement.Clone() };
        var design = new ModelSnapshot
        {
            ProjectId = "project-1",
            BaseHash = "h1",
            Entities =
            [
                Entity("Level", "Level 1", L1),
                Entity("WallInstance", "w5", """{"name":"w5","base_level":{"name":"Level 9","elevation":{"value":9}},"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":10},"end":{"x":4,"y":10}}}"""),
                Entity("RoomSpace", "r1", """{"name":"Living","number":"101","level":@L,"boundary":{"vertices":[{"x":0,"y":0},{"x":8,"y":0},{"x":8,"y":6},{"x":0,"y":6}]}}""".Replace("@L", L1)),
            ],
        };
        // Observe must accept the snapshot before a batch can apply it.
        Assert.True(coordinator.Observe(design));

        // A batch that yields between wall calls, whose deadline the pass's preparation already spent.
        using var operation = new ForwardOperation(document);
        // `TimeSpan.Zero` gives a deadline that has already passed, with at most 5 writes. The
        // batch must still report success.
        Assert.True(coordinator.TryApplyBatch(design, CancellationToken.None, hasActiveDocument: true,
            coordinator.DeadlineIn(TimeSpan.Zero), maxWrites: 5, out var applied));

        // Exactly one applied entry must be the creation of "r1". The waiting wall does not stop
        // the room.
        var room = Assert.Single(applied, element => element.SourceName == "r1" && element.Op == ApplyOp.Created);
        Assert.Equal(TransactionStatus.Committed, operation.Keep(document, [room.ElementId]));
        Assert.Equal("Living", ((Room)document.GetElement(new ElementId(room.ElementId))).Name);
    }
}
