using System.Text.Json.Nodes;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// From the running payload: what the add-in itself writes or finds in a document no person has
/// touched is not sent to the service as a person's edit.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class OwnWritesNotPostedTests : AppWithServiceTests
{
    [Fact]
    public void A_design_applied_to_an_untouched_document_posts_no_persons_edit()
    {
        var document = Attached();
        AwaitFirstRead(document, HostGoesIdle);

        var design = new ModelSnapshot
        {
            ProjectId = "project-1", BaseHash = "h1",
            Entities =
            [
                Entity("Level", "Level 1", L0),
                Entity("WallInstance", "w1", """{"name":"w1","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":0},"end":{"x":6,"y":0}}}""".Replace("@L", L0)),
            ],
        };
        App.ForwardApplier!.OnModelChanged(design);
        for (var turn = 0; turn < 60; turn++, Thread.Sleep(50))
        {
            if (turn % 10 == 9) App.ForwardApplier.OnModelChanged(design);
            HostGoesIdle();
        }
        Assert.NotNull(App.Coordinator!.TryGetBoundElementId("w1"));

        var batches = _service.Sessions.EventsOf(_service.SessionId)
            .Select(stored => JsonNode.Parse(stored.Json)!)
            .Where(stored => (string?)stored["type"] == "HumanEditBatch").ToList();
        // The document's phase order still reaches the service, as the add-in's host observation.
        Assert.Contains(batches, batch => (string?)batch["actor"] == "automation" && batch.ToJsonString().Contains("project_phases"));
        var persons = batches.Where(batch => (string?)batch["actor"] == "user").Select(batch => batch.ToJsonString()).ToList();
        Assert.True(persons.Count == 0, string.Join("\n", persons));
    }
}
