/*
 * Runs ForwardApplyCoordinator against MemoryCreator, an IElementCreator whose document is a
 * dictionary from element ids to the commands that made them. Each test builds designs from wire
 * entities (level L0 plus walls), feeds them in with Observe, then applies them through Pass. The
 * coordinator is first set to one document and project. It binds design names to element ids, so a
 * later design updates or deletes the bound element instead of creating another. An update opened
 * with BeginUpdate stays open until CompleteUpdate accepts it.
 */
using System.Text.Json;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Xunit;

namespace RevitAddin.Tests.CoreForward;

/// <summary>
/// The coordinator's rules over a pass, with a creator that keeps its elements in memory: an
/// update goes to the bound element, a removed design element is deleted, a cancel stops the
/// pass between elements, and a design's update completes once.
/// </summary>
public class ForwardApplyRulesTests
{
    /// <summary>
    /// The same JSON serves as the level entity and as each wall's base_level, so every wall refers
    /// to the level in its design.
    /// </summary>
    private const string L0 = """{"name":"L0","elevation":{"value":0}}""";
    private const string Document = "doc-1";

    /// <summary>
    /// Clone detaches the element from the parsed JsonDocument, so it stays usable after that
    /// document is gone.
    /// </summary>
    private static WireEntity Entity(string type, string name, string json) =>
        new() { Type = type, Name = name, Data = JsonDocument.Parse(json).RootElement.Clone() };

    /// <summary>
    /// Fills the placeholders by text replacement with the name, base level, start point and end
    /// point. The unconnected height is fixed at 3.
    /// </summary>
    private static WireEntity Wall(string name, double x0, double y0, double x1, double y1) =>
        Entity("WallInstance", name, """{"name":"@n","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":@x0,"y":@y0},"end":{"x":@x1,"y":@y1}}}"""
            .Replace("@n", name).Replace("@L", L0).Replace("@x0", $"{x0}").Replace("@y0", $"{y0}").Replace("@x1", $"{x1}").Replace("@y1", $"{y1}"));

    /// <summary>
    /// Every design begins with level L0, so the walls' base level is in the same snapshot.
    /// </summary>
    private static ModelSnapshot Design(string hash, params WireEntity[] entities) =>
        new() { BaseHash = hash, Entities = [Entity("Level", "L0", L0), .. entities] };

    /// <summary>A creator whose document is a dictionary: what it creates, updates and deletes stands there.</summary>
    private sealed class MemoryCreator : IElementCreator
    {
        /// <summary>
        /// Ids start at 100 and count up, and each unique id is "uid-" followed by the number.
        /// </summary>
        private long _next = 100;
        public Dictionary<long, IElementCommand> Elements { get; } = new();
        public List<string> Calls { get; } = [];
        /// <summary>
        /// A non-null result from this hook is returned in place of the create, and nothing is
        /// stored. Returning null falls through to a normal create.
        /// </summary>
        public Func<IElementCommand, CreateResult?>? OnCreate { get; set; }

        public CreateResult Create(IElementCommand command)
        {
            Calls.Add("create " + command.SourceName);
            if (OnCreate?.Invoke(command) is { } result) return result;
            var id = _next++;
            Elements[id] = command;
            return CreateResult.Ok(id, "uid-" + id);
        }

        public UpdateResult Update(long elementId, IElementCommand target, UpdateContext context)
        {
            Calls.Add("update " + target.SourceName);
            // An id not held fails. Otherwise the stored command is replaced, so a test can read
            // the new geometry back.
            if (!Elements.ContainsKey(elementId)) return UpdateOutcome.Failed;
            Elements[elementId] = target;
            return UpdateOutcome.Updated;
        }

        public DeleteOutcome Delete(long elementId, string sourceName)
        {
            Calls.Add("delete " + sourceName);
            // Delete reports success either way, listing the id only when it was actually removed.
            return Elements.Remove(elementId) ? DeleteOutcome.Applied([elementId]) : DeleteOutcome.Applied([]);
        }

        /// <summary>
        /// Throws so that any test reaching a rebuild fails.
        /// </summary>
        public ReplacementResult Replace(long elementId, IElementCommand target, UpdateContext context, ReplacePlan plan) =>
            throw new InvalidOperationException("no rebuild in these rules");

        public string? TryGetUniqueId(long elementId) => Elements.ContainsKey(elementId) ? "uid-" + elementId : null;

        /// <summary>
        /// Moves are always reported as failed.
        /// </summary>
        public UpdateOutcome MoveElements(IReadOnlyCollection<long> elementIds, double dxMeters, double dyMeters) =>
            UpdateOutcome.Failed;
    }

    private static (ForwardApplyCoordinator Coordinator, MemoryCreator Creator) NewCoordinator(ListInapplicableIntentSink? sink = null)
    {
        var creator = new MemoryCreator();
        var coordinator = new ForwardApplyCoordinator(creator, sink);
        // Binds to document doc-1 and project p1; the removal test declares its removals for that
        // same project.
        coordinator.SetActiveDocumentIdentity(Document, DocumentBinding.BoundTo("p1"));
        return (coordinator, creator);
    }

    /// <summary>
    /// Every pass runs as if a document were active.
    /// </summary>
    private static IReadOnlyList<AppliedElement> Pass(ForwardApplyCoordinator coordinator, CancellationToken token = default) =>
        coordinator.Apply(token, hasActiveDocument: true);

    [Fact]
    public void An_update_goes_to_the_bound_element_rather_than_making_a_second()
    {
        var (coordinator, creator) = NewCoordinator();
        coordinator.Observe(Design("h1", Wall("w1", 0, 0, 5, 0)));
        var created = Assert.Single(Pass(coordinator));
        Assert.Equal(ApplyOp.Created, created.Op);

        // Observe accepts the new design, in which w1 has moved from y 0 to y 2.
        Assert.True(coordinator.Observe(Design("h2", Wall("w1", 0, 2, 5, 2))));
        // The pass may report other elements too, so the check picks out w1 by name.
        var updated = Assert.Single(Pass(coordinator), element => element.SourceName == "w1");

        Assert.Equal(ApplyOp.Updated, updated.Op);
        Assert.Equal(created.ElementId, updated.ElementId);
        // The dictionary still holds one element: the update replaced w1's command rather than
        // creating a second wall, and its start y is now 2.
        var wall = Assert.IsType<CreateWallCommand>(Assert.Single(creator.Elements).Value);
        Assert.Equal(2.0, wall.StartYMeters);
        Assert.Equal(["create w1", "update w1"], creator.Calls);
    }

    [Fact]
    public void An_element_the_design_removes_is_deleted_from_the_document()
    {
        var (coordinator, creator) = NewCoordinator();
        coordinator.Observe(Design("h1", Wall("w1", 0, 0, 5, 0), Wall("w2", 5, 0, 5, 4)));
        Pass(coordinator);
        // w2's id is read while it is still bound, to compare with the delete receipt.
        long w2 = coordinator.TryGetBoundElementId("w2")!.Value;

        // The service states the removal it made, for this project's branch at this revision.
        coordinator.Observe(Design("h2", Wall("w1", 0, 0, 5, 0)) with
        {
            ProjectId = "p1", BranchId = "main", ContentRevision = 2,
            DeclaredRemovals = new DeclaredRemovals
            {
                ProjectId = "p1", BranchId = "main", ContentRevision = 2,
                Entities = [new RemovedEntity { Name = "w2", EntityType = "WallInstance" }],
            },
        });
        // w2 is missing from h2 and also declared removed for p1, main and revision 2, matching
        // the snapshot's own project, branch and revision. The pass deletes it.
        var deleted = Assert.Single(Pass(coordinator), element => element.Op == ApplyOp.Deleted);

        Assert.Equal(("w2", w2), (deleted.SourceName, deleted.ElementId));
        // The element is gone from the document and w2's binding is dropped, while w1 stays bound.
        Assert.False(creator.Elements.ContainsKey(w2));
        Assert.Null(coordinator.TryGetBoundElementId("w2"));
        Assert.NotNull(coordinator.TryGetBoundElementId("w1"));
    }

    [Fact]
    public void A_terminate_during_an_element_stops_the_pass_before_the_next_one()
    {
        var (coordinator, creator) = NewCoordinator();
        using var terminate = new CancellationTokenSource();
        // The person presses Terminate while the first wall is being built.
        creator.OnCreate = _ => { terminate.Cancel(); return null; };
        // The hook cancels the token inside the first create and then lets that create finish
        // normally.
        coordinator.Observe(Design("h1", Wall("w1", 0, 0, 5, 0), Wall("w2", 5, 0, 5, 4), Wall("w3", 5, 4, 0, 4)));

        // Cancellation is noticed before the next element, so w2 and w3 never reach the creator.
        var applied = Pass(coordinator, terminate.Token);

        Assert.Equal(["create w1"], creator.Calls);
        Assert.Single(applied, element => element.Op == ApplyOp.Created);
        // The two walls not started are still pending.
        Assert.Equal(2, coordinator.PendingCount());
    }

    [Fact]
    public void A_refused_create_is_reported_and_binds_nothing()
    {
        var sink = new ListInapplicableIntentSink();
        var (coordinator, creator) = NewCoordinator(sink);
        // Only w2's create is refused; w1 falls through to a normal create.
        creator.OnCreate = command => command.SourceName == "w2" ? CreateResult.Failed : null;
        coordinator.Observe(Design("h1", Wall("w1", 0, 0, 5, 0), Wall("w2", 5, 0, 5, 4)));

        Pass(coordinator);

        Assert.NotNull(coordinator.TryGetBoundElementId("w1"));
        Assert.Null(coordinator.TryGetBoundElementId("w2"));
        Assert.Single(creator.Elements);
        // ReportsSince(0) reads every finding, and one of them names w2.
        Assert.Contains(sink.ReportsSince(0), finding => finding.Element == "w2");
    }

    [Fact]
    public void A_design_update_completes_once_and_not_while_a_level_is_blocked()
    {
        var (coordinator, _) = NewCoordinator();
        var design = Design("h1", Wall("w1", 0, 0, 5, 0));
        Assert.True(coordinator.Observe(design));
        // BeginUpdate opens the update. After the pass, the design still needs a completion pass.
        coordinator.BeginUpdate(design);
        Pass(coordinator);
        Assert.True(coordinator.NeedsUpdateCompletionPass(design));

        // A blocked set holding UnverifiedLevels withholds completion, and so does a pass the host
        // did not commit.
        var blocked = new HashSet<string> { LevelApplyCompletion.UnverifiedLevels };
        var none = new HashSet<string>();
        Assert.Null(coordinator.CompleteUpdate(design, hostCommitted: true, canceled: false, outstanding: false, blocked));
        Assert.Null(coordinator.CompleteUpdate(design, hostCommitted: false, canceled: false, outstanding: false, none));

        // With a commit, no cancel, nothing outstanding and nothing blocked, CompleteUpdate
        // returns the design itself. After that, no completion pass is needed, and a second call
        // returns null.
        Assert.Same(design, coordinator.CompleteUpdate(design, hostCommitted: true, canceled: false, outstanding: false, none));
        Assert.False(coordinator.NeedsUpdateCompletionPass(design));
        Assert.Null(coordinator.CompleteUpdate(design, hostCommitted: true, canceled: false, outstanding: false, none));
    }
}
