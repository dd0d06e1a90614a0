using Autodesk.Revit.DB;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// The written-level updater App registers when Revit idles, with the add-in's id Revit names: a
/// person's move of a level the design wrote to a wall retires the wall's record of it, so the
/// forward pass reads a move and back as the person's edit, not as its own write.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class WrittenLevelUpdaterTests : AppWithServiceTests
{
    private const string L2 = """{"name":"Level 2","elevation":{"value":3.2},"fennora_element_uid":"level-2"}""";
    private const string L9 = """{"name":"Level 9","elevation":{"value":0},"fennora_element_uid":"level-9"}""";

    // Story 'Level 9' stands where 'Level 1' does: one level stands there, named 'Level 9', and the
    // wall the design puts on 'Level 1' is built on it as the nearest level, which the wall records.
    private static ModelSnapshot Design(string hash, double height) => new()
    {
        ProjectId = "project-1",
        BaseHash = hash,
        Entities =
        [
            Entity("Level", "Level 1", L0), Entity("Level", "Level 2", L2), Entity("Level", "Level 9", L9),
            Entity("WallInstance", "w1", """{"name":"w1","base_level":@L,"unconnected_height":{"value":@h},"location_line":{"start":{"x":0,"y":0},"end":{"x":6,"y":0}}}""".Replace("@L", L0).Replace("@h", $"{height}")),
        ],
    };

    [Fact]
    public void A_persons_move_of_a_written_base_level_retires_its_record_and_a_move_back_stays_the_persons()
    {
        var document = Attached();
        _session.Ui.RaiseIdling();
        Apply(document, Design("h1", 3), () => App.Coordinator!.TryGetBoundElementId("w1") is not null);
        var wall = (Wall)document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId("w1")!.Value))!;
        var written = wall.LevelId;
        Assert.Equal(written.Value, FennoRaWrittenLevel.WallBase.Read(wall)?.LevelId);
        void Person(string name, Action edit)
        {
            using var transaction = new Transaction(document, name);
            transaction.Start();
            edit();
            transaction.Commit();
        }
        var level2 = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().Single(level => level.Name == "Level 2");

        Person("Move base", () => wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).Set(level2.Id));
        Assert.Null(FennoRaWrittenLevel.WallBase.Read(wall));

        // Moved back, then the person adds a 'Level 1': the next design finds the wall where it was
        // written, but by the person's hand, so the wall stays there.
        Person("Move base", () => wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).Set(written));
        Person("Level", () => Level.Create(document, 0.1 / 0.3048).Name = "Level 1");
        for (var turn = 0; turn < 20 && App.CurrentReverseListener!.HasCapturedHumanEdits; turn++) HostGoesIdle();
        Apply(Design("h2", 3.5), () => App.Coordinator!.PendingCount() == 0
            && Math.Abs(wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble() - 3.5 / 0.3048) < 1e-6);
        Assert.Equal(written, wall.LevelId);
    }
}
