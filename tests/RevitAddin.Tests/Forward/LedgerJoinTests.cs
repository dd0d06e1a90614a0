using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// The ledgers App shares between the forward apply and the reverse listener: the constraint ledger
/// (a design's wall pair gets its native lock, and loses it with the relation) and the level identity
/// ledger (the design's level, written by the applier, is read back when a person renames it).
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class LedgerJoinTests : AppWithServiceTests
{
    private static WireEntity Wall(string name, double y) =>
        Entity("WallInstance", name, """{"name":"@n","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":@y},"end":{"x":6,"y":@y}}}"""
            .Replace("@n", name).Replace("@L", L0).Replace("@y", $"{y}"));

    private static ModelSnapshot Design(string hash, params WireEntity[] entities) =>
        new() { ProjectId = "project-1", BaseHash = hash, Entities = [Entity("Level", "Level 1", L0), .. entities] };

    [Fact]
    public void A_wall_pair_proportion_gets_its_locked_dimension_and_loses_it_with_the_relation()
    {
        var document = Attached();
        Dimension[] Locks() => new FilteredElementCollector(document).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Where(dimension => dimension.IsLocked).ToArray();
        var pair = Entity("WallPairProportion", "p1", """{"name":"p1","wall_a_id":"w1","wall_b_id":"w2","proportion":{"ratio":{"bounds":[1,3],"default":1.5,"value":1.5}}}""");

        Apply(document, Design("h1", Wall("w1", 0), Wall("w2", 4), pair), () => Locks().Length == 1);
        var locked = Locks().Single();
        Assert.Equal(2, locked.References.Size);
        Assert.Equal(
            new[] { App.Coordinator!.TryGetBoundElementId("w1"), App.Coordinator.TryGetBoundElementId("w2") },
            locked.References.Cast<Reference>().Select(reference => (long?)reference.ElementId.Value).Order());

        // The next design drops the relation (and adds a wall: a design whose only change is a
        // relation asks the coordinator for no pass).
        Apply(Design("h2", Wall("w1", 0), Wall("w2", 4), Wall("w3", 8)), () => Locks().Length == 0);
        Assert.Null(document.GetElement(locked.Id));
        Assert.Equal(3, new FilteredElementCollector(document).OfClass(typeof(Wall)).GetElementCount());
    }

    [Fact]
    public void A_persons_rename_of_a_design_level_reaches_the_service()
    {
        var document = Attached();
        Level? Named(string name) => new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().SingleOrDefault(level => level.Name == name);
        var level2 = Entity("Level", "Level 2", """{"name":"Level 2","elevation":{"value":3.2},"fennora_element_uid":"level-2"}""");
        Apply(document, Design("h1", level2), () => App.Coordinator!.PendingCount() == 0 && Named("Level 2") is not null);

        using (var transaction = new Transaction(document, "Rename level"))
        {
            transaction.Start();
            Named("Level 2")!.Name = "Mezzanine";
            transaction.Commit();
        }

        JsonNode? renamed = null;
        for (var wait = 0; wait < 100 && renamed is null; wait++, Thread.Sleep(50))
        {
            HostGoesIdle();
            renamed = Events("HumanEditBatch").Where(stored => (string?)stored["actor"] == "user")
                .SelectMany(batch => batch["payload"]!["items"]!.AsArray())
                .SelectMany(item => item!["overrides"]?.AsArray() ?? [])
                .FirstOrDefault(value => (string?)value!["field"] == "name" && (string?)value["value"] == "Mezzanine");
        }
        Assert.True(renamed is not null, string.Join("\n", _session.LogLines.Lines.TakeLast(30)));
    }
}
