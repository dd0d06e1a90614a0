/*
 * Tests how ForwardTranslator turns a wire ModelSnapshot into level provisions, create commands
 * ranked by hosting, update plans against earlier commands, delete lists and held-out findings.
 * The helpers write each entity's JSON as a template with @-placeholders filled by string
 * replacement. Design puts level L0 first and fixes BaseHash to "h1". Each test builds its own
 * snapshot and checks the translator's output, with no state shared between tests.
 */
using System.Text.Json;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Xunit;

namespace RevitAddin.Tests.CoreForward;

public class ForwardTranslationTests
{
    /// <summary>
    /// Serves as the Level entity's data and is also pasted inline as each element's level, so
    /// every element names the same level with the same elevation.
    /// </summary>
    private const string L0 = """{"name":"L0","elevation":{"value":0}}""";

    /// <summary>
    /// Clone gives a JsonElement that stays valid on its own, apart from the JsonDocument that
    /// Parse created.
    /// </summary>
    private static WireEntity Entity(string type, string name, string json) =>
        new() { Type = type, Name = name, Data = JsonDocument.Parse(json).RootElement.Clone() };

    /// <summary>
    /// Each placeholder is swapped for its value, so Wall("w2", 5, 0, 5, 4) runs from (5,0) to
    /// (5,4) with a fixed 3 m unconnected height.
    /// </summary>
    private static WireEntity Wall(string name, double x0, double y0, double x1, double y1) =>
        Entity("WallInstance", name, """{"name":"@n","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":@x0,"y":@y0},"end":{"x":@x1,"y":@y1}}}"""
            .Replace("@n", name).Replace("@L", L0).Replace("@x0", $"{x0}").Replace("@y0", $"{y0}").Replace("@x1", $"{x1}").Replace("@y1", $"{y1}"));

    /// <summary>
    /// The door always sits at (2,0) on the wall named by host, with a width of 0.915 m that the
    /// first test reads back.
    /// </summary>
    private static WireEntity Door(string name, string host) =>
        Entity("DoorInstance", name, """{"name":"@n","host_id":"@h","level":@L,"origin":{"x":2,"y":0},"family_type":{"name":"D1","family":"Single","type_name":"0915 x 2134","width":{"value":0.915},"height":{"value":2.134}}}"""
            .Replace("@n", name).Replace("@h", host).Replace("@L", L0));

    /// <summary>
    /// A fixed 5 by 4 rectangle. Rooms rank after their bounding walls in create order.
    /// </summary>
    private static WireEntity Room(string name) =>
        Entity("RoomSpace", name, """{"name":"@n","level":@L,"boundary":{"vertices":[{"x":0,"y":0},{"x":5,"y":0},{"x":5,"y":4},{"x":0,"y":4}]}}"""
            .Replace("@n", name).Replace("@L", L0));

    private static ModelSnapshot Design(params WireEntity[] entities) =>
        new() { BaseHash = "h1", Entities = [Entity("Level", "L0", L0), .. entities] };

    [Fact]
    public void A_small_design_becomes_level_provisions_then_creates_in_host_order()
    {
        // Wall w1 runs from (0,0) to (5,0), and door d1 is hosted in w1.
        var model = Design(Wall("w1", 0, 0, 5, 0), Door("d1", "w1"));
        var created = new List<string>();

        // Levels come from their own list and are added first, so the asserted sequence is the
        // whole build order: levels, then elements.
        foreach (var level in ForwardTranslator.LevelsToProvision(model))
            created.Add("level " + level.DslName);
        foreach (var command in ForwardTranslator.Expand(model).CreateOrder)
            created.Add(command.Kind + " " + command.SourceName);

        Assert.Equal(["level L0", "wall w1", "door d1"], created);
        var door = Assert.IsType<CreateOpeningCommand>(ForwardTranslator.CommandsBySourceName(model)["d1"]);
        Assert.Equal("w1", door.HostSourceName);
        Assert.Equal(0.915, door.WidthMeters, 6);
        var wall = Assert.IsType<CreateWallCommand>(ForwardTranslator.CommandsBySourceName(model)["w1"]);
        Assert.Equal((5.0, 3.0), (wall.EndXMeters, wall.HeightMeters));
    }

    [Fact]
    public void Hosts_are_created_before_what_they_host_and_rooms_after_their_bounding_walls_whatever_the_file_order()
    {
        // The file order puts the room and door before both walls, yet the expected order is
        // walls, then door, then room.
        var model = Design(Room("r1"), Door("d1", "w1"), Wall("w2", 5, 0, 5, 4), Wall("w1", 0, 0, 5, 0));

        var order = ForwardTranslator.Expand(model).CreateOrder.Select(command => command.SourceName).ToList();

        // Equal ranks keep the file order: w2 before w1.
        Assert.Equal(["w2", "w1", "d1", "r1"], order);
        // Levels are no create command: they are provisioned apart, ahead of every element.
        Assert.DoesNotContain(ForwardTranslator.Expand(model).All, command => command.Kind == "level");
    }

    [Fact]
    public void Only_a_built_element_whose_design_changed_is_an_update_and_an_unbuilt_one_stays_a_create()
    {
        // Removing d1 from the applied map makes it an element that was never built.
        var before = Design(Wall("w1", 0, 0, 5, 0), Wall("w2", 5, 0, 5, 4), Door("d1", "w1"));
        var applied = ForwardTranslator.CommandsBySourceName(before)
            .Where(pair => pair.Key != "d1")
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        // Only w2 differs from before: its end x moves from 5 to 6.
        var after = Design(Wall("w1", 0, 0, 5, 0), Wall("w2", 5, 0, 6, 4), Door("d1", "w1"));

        var plan = ForwardTranslator.UpdatePlanFor(after, applied);

        var update = Assert.Single(plan.Updates);
        Assert.Equal("w2", update.Name);
        Assert.Equal(6.0, ((CreateWallCommand)update.Command).EndXMeters);
        // The unchanged wall is no work; the door was never built, so it is creation work.
        Assert.DoesNotContain(plan.Updates, u => u.Name is "w1" or "d1");
    }

    [Fact]
    public void A_bound_element_is_deleted_only_when_the_design_declares_its_removal_and_hosted_go_before_hosts()
    {
        // The declared removal names d1, which is absent from the entities. Its project, branch
        // and revision match the snapshot's own.
        var model = Design(Wall("w1", 0, 0, 5, 0)) with
        {
            ProjectId = "p1",
            BranchId = "main",
            ContentRevision = 7,
            DeclaredRemovals = new DeclaredRemovals
            {
                ProjectId = "p1",
                BranchId = "main",
                ContentRevision = 7,
                Entities = [new RemovedEntity { Name = "d1", EntityType = "DoorInstance" }],
            },
        };
        var bound = new HashSet<string>(["w1", "w2", "d1"], StringComparer.Ordinal);

        // w2 is also absent, but nothing declares it removed: an absence alone deletes nothing.
        Assert.Equal(["d1"], ForwardTranslator.ElementsToDelete(model, bound));

        var built = ForwardTranslator.CommandsBySourceName(
            Design(Wall("w1", 0, 0, 5, 0), Door("d1", "w1"), Room("r1")));
        // A name with no built command gets null from GetValueOrDefault and ends up last. The room
        // goes before the door, and the door before its host wall.
        var order = ForwardTranslator.InDeleteOrder(["w1", "d1", "r1", "unknown"], name => built.GetValueOrDefault(name));
        Assert.Equal(["r1", "d1", "w1", "unknown"], order);
    }

    [Fact]
    public void An_element_the_rebuild_cannot_place_is_held_out_with_its_reason_not_dropped()
    {
        // Built without Design, so the only levels are L1, which has no elevation, and L0.
        var model = new ModelSnapshot
        {
            BaseHash = "h1",
            Entities = [Entity("Level", "L1", """{"name":"L1","elevation":null}"""), Entity("Level", "L0", L0)],
        };

        var held = Assert.Single(ForwardTranslator.LevelsHeldOut(model));
        Assert.Equal("L1", held.DslName);
        Assert.Equal("the level states no elevation", held.ReadError);
        Assert.Equal("L0", Assert.Single(ForwardTranslator.LevelsToProvision(model)).DslName);

        // Two boundary vertices enclose no area. The room still parses to a command, but the
        // intent check reports it as unplaced.
        var mute = Entity("RoomSpace", "r2", """{"name":"r2","level":{"name":"L0","elevation":{"value":0}},"boundary":{"vertices":[{"x":0,"y":0},{"x":5,"y":0}]}}""");
        var room = Assert.IsType<CreateRoomCommand>(ForwardTranslator.CommandsBySourceName(Design(mute))["r2"]);
        var finding = ForwardTranslator.RoomBoundaryInapplicableIntent(room);
        Assert.NotNull(finding);
        Assert.Equal("r2", finding.Element);
        Assert.Contains("unplaced", finding.Actual);
    }

    /// <summary>
    /// Statements is declared as a bare IEnumerable rather than a list, which is the shape the next
    /// test needs UsesOf to look through.
    /// </summary>
    private sealed record StatedLevels(string SourceName, IEnumerable<LevelStatement> Statements) : IElementCommand
    {
        public string Kind => "stated_levels";
        public TypeAuthority Authority => TypeAuthority.Stated;
    }

    [Fact]
    public void A_level_in_parts_held_as_a_bare_enumerable_is_a_use_that_provisions_its_level()
    {
        var command = new StatedLevels("s1", [new LevelStatement(new LevelRef(RevitName.FromDsl("L2")), 6)]);

        Assert.Contains(InventedDatumDemand.UsesOf(command), use => use.Reference == new LevelRef(RevitName.FromDsl("L2")));
    }

    [Fact]
    public void A_family_instance_and_a_pile_whose_type_category_is_null_parse_with_an_empty_category()
    {
        // Both types carry an explicit null category. The assertions expect this to become an
        // empty DslCategory rather than a parse failure.
        var family = Entity("FamilyInstance", "f1", """{"name":"f1","level":@L,"location":{"x":1,"y":2},"family_type":{"name":"Chair","category":null,"family":"M_Chair","type_name":"Standard"}}""".Replace("@L", L0));
        var pile = Entity("PileInstance", "p1", """{"name":"p1","level":@L,"location":{"x":1,"y":2},"profile":{"kind":"rectangular","width":0.3,"depth":0.3},"family_type":{"name":"P1","category":null,"family":"M_Pile","type_name":"300"}}""".Replace("@L", L0));

        Assert.Equal("", Assert.IsType<CreateFamilyCommand>(ForwardTranslator.TryParse(family)).DslCategory);
        Assert.Equal("", Assert.IsType<CreatePileCommand>(ForwardTranslator.TryParse(pile)).DslCategory);
    }
}
