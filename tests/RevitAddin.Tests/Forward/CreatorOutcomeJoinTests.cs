using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// Second designs applied through the running payload whose updates reach the creators' own
/// decisions: a grid axis moved, the site's latitude and longitude and a yes/no project value.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class CreatorOutcomeJoinTests : IDisposable
{
    private readonly PayloadSession _session = new();
    private readonly ServiceStandIn _service = new(projectId: "project-1");
    private readonly App _app = new();

    public CreatorOutcomeJoinTests()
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

    private static ModelSnapshot Design(string hash, params WireEntity[] entities) =>
        new() { ProjectId = "project-1", BaseHash = hash, Entities = [Entity("Level", "Level 1", """{"name":"Level 1","elevation":{"value":0},"fennora_element_uid":"level-1"}"""), .. entities] };

    /// <summary>The session's document bound to project-1 with its reverse session, as the pane binds it.</summary>
    private Document Attached()
    {
        var document = _session.NewDocument();
        App.PublishSessionDocument(document);
        App.ProjectAttacher!.ReportWidgetSession("project-1", _service.SessionToken, document);
        HostGoesIdle();
        App.CurrentReverseSession = new ReverseSession(_service.Client(), _service.SessionId, _service.SessionToken,
            string.Empty, null, "project-1", document);
        App.CurrentReverseListener!.RequestReconcile();
        return document;
    }

    /// <summary>Hands the design to the app's applier once the reverse drain has read the document, and lets Revit idle until <paramref name="done"/>.</summary>
    private void Apply(Document document, ModelSnapshot design, Func<bool> done)
    {
        var applier = Assert.IsType<RevitForwardApplier>(App.ForwardApplier);
        var key = RevitDocumentKeys.KeyFor(document, Serilog.Core.Logger.None);
        for (var turn = 0; turn < 200 && (App.ReadBaseline!.Undrained(key) || App.ReadBaseline.ProjectInformationPostInFlight(key)); turn++)
        {
            HostGoesIdle();
            Thread.Sleep(50);
        }
        applier.OnModelChanged(design);
        for (var turn = 0; turn < 200 && !done(); turn++)
        {
            if (turn % 10 == 9) applier.OnModelChanged(design);
            HostGoesIdle();
            Thread.Sleep(50);
        }
        Assert.True(done(), string.Join("\n", _session.LogLines.Lines.TakeLast(30)));
    }

    [Fact]
    public void A_grid_axis_the_next_design_moves_is_moved_in_place()
    {
        var document = Attached();
        WireEntity Grid(double x) => Entity("Grid", "G", """{"name":"G","axes":[{"tag":"A","line":{"start":{"x":@x,"y":0},"end":{"x":@x,"y":10}}}]}""".Replace("@x", $"{x}"));
        string axis = FanOutKey.Of("G", "A");
        Apply(document, Design("h1", Grid(0)), () => App.Coordinator!.PendingCount() == 0 && App.Coordinator.TryGetBoundElementId(axis) is not null);
        long id = App.Coordinator!.TryGetBoundElementId(axis)!.Value;

        Apply(document, Design("h2", Grid(2)), () => App.Coordinator!.PendingCount() == 0
            && document.GetElement(new ElementId(id)) is Grid grid && Math.Abs(grid.Curve.GetEndPoint(0).X - 2 / 0.3048) < 1e-6);
        Assert.Equal(id, App.Coordinator!.TryGetBoundElementId(axis));
    }

    [Fact]
    public void The_designs_latitude_longitude_and_sprinkler_flag_are_written_as_angles_and_a_yes_no()
    {
        var document = Attached();
        var design = Design("h1") with { ProjectContext = new() { Latitude = 60.17, Longitude = 24.94, Sprinklered = true } };

        Apply(document, design, () => Math.Abs(document.SiteLocation.Latitude - 60.17 * Math.PI / 180) < 1e-9);
        Assert.Equal(24.94 * Math.PI / 180, document.SiteLocation.Longitude, 9);
        Assert.Equal(1, document.ProjectInformation.LookupParameter(ProjectInformationCarriers.SprinkleredParameter)?.AsInteger());
    }
}
