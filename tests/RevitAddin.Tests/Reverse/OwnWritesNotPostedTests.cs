using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// A6 from the running payload: what the add-in itself writes or finds in a document no person has
/// touched is not sent to the service as a person's edit.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class OwnWritesNotPostedTests : IDisposable
{
    private const string L0 = """{"name":"Level 1","elevation":{"value":0},"fennora_element_uid":"level-1"}""";

    private readonly PayloadSession _session = new();
    private readonly ServiceStandIn _service = new(projectId: "project-1");
    private readonly App _app = new();

    public OwnWritesNotPostedTests()
    {
        _session.Start(_app);
        App.CurrentServiceClient = _service.Client();
    }

    public void Dispose()
    {
        _app.Stop();
        _session.Dispose();
        _service.Dispose();
    }

    private void HostGoesIdle() => ExternalEvent.RunPending(_session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}"));

    private static WireEntity Entity(string type, string name, string json) =>
        new() { Type = type, Name = name, Data = JsonDocument.Parse(json).RootElement.Clone() };

    [Fact]
    public void A_design_applied_to_an_untouched_document_posts_no_persons_edit()
    {
        var document = _session.NewDocument();
        App.PublishSessionDocument(document);
        App.ProjectAttacher!.ReportWidgetSession("project-1", _service.SessionToken, document);
        HostGoesIdle();
        App.CurrentReverseSession = new ReverseSession(_service.Client(), _service.SessionId, _service.SessionToken,
            string.Empty, null, "project-1", document);
        App.CurrentReverseListener!.RequestReconcile();
        var key = RevitDocumentKeys.KeyFor(document, Serilog.Core.Logger.None);
        for (var turn = 0; turn < 200 && (App.ReadBaseline!.Undrained(key) || App.ReadBaseline.ProjectInformationPostInFlight(key)); turn++, Thread.Sleep(50))
            HostGoesIdle();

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
