using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Loader;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// A5 from the running payload: the applier App builds at Start takes a design as the pane hands it
/// one (OnModelChanged, after the event stream's model read) and writes it into the bound document on
/// Revit's turn; a person's edit of what it built reaches the service, and a Stop mid-pass and a
/// resume leave it applying.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class ForwardApplyFromAppTests : IDisposable
{
    private const string L0 = """{"name":"Level 1","elevation":{"value":0},"fennora_element_uid":"level-1"}""";

    private readonly PayloadSession _session = new();
    private readonly ServiceStandIn _service = new(projectId: "project-1");
    private readonly App _app = new();
    private readonly RevitProjectAttacher _attacher;

    public ForwardApplyFromAppTests()
    {
        _session.Start(_app);
        // The attacher App built for the pane, over the service client the pane signs in with.
        App.CurrentServiceClient = _service.Client();
        _attacher = App.ProjectAttacher!;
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

    /// <summary>The session's document bound to project-1 as the widget's session report binds it.</summary>
    private Document Attached()
    {
        var document = _session.NewDocument();
        App.PublishSessionDocument(document);
        _attacher.ReportWidgetSession("project-1", _service.SessionToken, document);
        HostGoesIdle();
        // The pane's established session: the reverse drain reads the document once (the forward
        // pass holds every write until then), and the pane asks that reconcile at once.
        App.CurrentReverseSession = new ReverseSession(_service.Client(), _service.SessionId, _service.SessionToken,
            string.Empty, null, "project-1", document);
        App.CurrentReverseListener!.RequestReconcile();
        return document;
    }

    [Fact]
    public void A_design_handed_to_the_apps_applier_is_built_in_the_bound_document()
    {
        var document = Attached();
        var applier = Assert.IsType<RevitForwardApplier>(App.ForwardApplier);
        var design = new ModelSnapshot
        {
            ProjectId = "project-1",
            BaseHash = "h1",
            Entities =
            [
                Entity("Level", "Level 1", L0),
                Entity("WallInstance", "w1", """{"name":"w1","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":0},"end":{"x":6,"y":0}}}""".Replace("@L", L0)),
            ],
        };

        // The reverse drain's first read of the document is posted and acknowledged by the service
        // before the forward pass may write (its read-back could not be recorded otherwise).
        var key = RevitDocumentKeys.KeyFor(document, Serilog.Core.Logger.None);
        for (var turn = 0; turn < 200 && (App.ReadBaseline!.Undrained(key) || App.ReadBaseline.ProjectInformationPostInFlight(key)); turn++)
        {
            HostGoesIdle();
            Thread.Sleep(50);
        }

        applier.OnModelChanged(design);
        // Revit's idle turns: the applier's raised pass (and the one after a hosted write) run.
        long? id = null;
        for (var turn = 0; turn < 200 && (id = App.Coordinator!.TryGetBoundElementId("w1")) is null; turn++)
        {
            // The service announces model_updated after each reverse post it takes, and the pane
            // hands the design on again: a pass held for that post's acknowledgement runs then.
            if (turn % 10 == 9) applier.OnModelChanged(design);
            HostGoesIdle();
            Thread.Sleep(50);
        }

        Assert.True(id is not null, string.Join("\n", _session.LogLines.Lines.TakeLast(20)));
        var wall = Assert.IsType<Wall>(document.GetElement(new ElementId(id!.Value)));
        Assert.Equal(6 / 0.3048, ((Line)((LocationCurve)wall.Location).Curve).GetEndPoint(1).X, 6);
    }

    private static WireEntity WallEntity(string name, double y) =>
        Entity("WallInstance", name, """{"name":"@N","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":@Y},"end":{"x":6,"y":@Y}}}"""
            .Replace("@N", name).Replace("@L", L0).Replace("@Y", y.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    private static ModelSnapshot Design(string hash, params WireEntity[] walls) =>
        new() { ProjectId = "project-1", BaseHash = hash, Entities = [Entity("Level", "Level 1", L0), .. walls] };

    /// <summary>Hands the design to the applier as the pane does and lets Revit go idle until <paramref name="done"/>.</summary>
    private void Apply(ModelSnapshot design, Func<bool> done)
    {
        var applier = Assert.IsType<RevitForwardApplier>(App.ForwardApplier);
        applier.OnModelChanged(design);
        for (var turn = 0; turn < 200 && !done(); turn++)
        {
            // The service announces model_updated after each reverse post it takes, and the pane
            // hands the design on again: a pass held for that post's acknowledgement runs then.
            if (turn % 10 == 9) applier.OnModelChanged(design);
            HostGoesIdle();
            Thread.Sleep(50);
        }
        Assert.True(done(), string.Join("\n", _session.LogLines.Lines.TakeLast(20)));
    }

    /// <summary>A freshly bound document with the design's wall w1 from (0,0) to (6,0) m built in it.</summary>
    private (Document Document, Wall Wall) Built()
    {
        var document = Attached();
        // The reverse drain's first read of the document is posted and acknowledged by the service
        // before the forward pass may write (its read-back could not be recorded otherwise).
        var key = RevitDocumentKeys.KeyFor(document, Serilog.Core.Logger.None);
        for (var turn = 0; turn < 200 && (App.ReadBaseline!.Undrained(key) || App.ReadBaseline.ProjectInformationPostInFlight(key)); turn++)
        {
            HostGoesIdle();
            Thread.Sleep(50);
        }
        Apply(Design("h1", WallEntity("w1", 0)), () => App.Coordinator!.TryGetBoundElementId("w1") is not null);
        return (document, Assert.IsType<Wall>(document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId("w1")!.Value))));
    }

    [Fact]
    public void A_persons_move_of_a_wall_the_design_built_reaches_the_service_as_an_event()
    {
        var (document, wall) = Built();

        using (var transaction = new Transaction(document, "Move wall"))
        {
            transaction.Start();
            ElementTransformUtils.MoveElement(document, wall.Id, new XYZ(0, 5, 0));
            transaction.Commit();
        }
        for (var turn = 0; turn < 20 && App.CurrentReverseListener!.HasCapturedHumanEdits; turn++) HostGoesIdle();

        // 5 feet across: the line the service is sent runs 1.524 m off where the design put it.
        JsonNode? moved = null;
        for (var wait = 0; wait < 100 && moved is null; wait++, Thread.Sleep(50))
            moved = _service.Sessions.EventsOf(_service.SessionId)
                .Select(stored => JsonNode.Parse(stored.Json)!)
                .Where(stored => (string?)stored["type"] == "HumanEditBatch" && (string?)stored["actor"] == "user")
                .SelectMany(batch => batch["payload"]!["items"]!.AsArray())
                .SelectMany(item => item!["overrides"]?.AsArray() ?? [])
                .FirstOrDefault(value => (string?)value!["field"] == "location_line");
        Assert.True(moved is not null, string.Join("\n", _session.LogLines.Lines.TakeLast(20)));
        Assert.Equal(1.524, (double)moved!["value"]!["start"]!["y"]!, 3);
    }

    [Fact]
    public void A_design_applies_after_Stop_mid_pass_and_resume()
    {
        var (document, _) = Built();
        // The person presses Stop (and confirms) while the pass writes design 2: after its first write.
        var stopped = false;
        EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> stopMidPass = (_, e) =>
        {
            if (stopped || !e.GetTransactionNames().Any(name => name.StartsWith("Lanlafen AI", StringComparison.Ordinal))) return;
            stopped = true;
            App.HardStop();
        };
        _session.Ui.Application.DocumentChanged += stopMidPass;
        var design2 = Design("h2", WallEntity("w1", 0), WallEntity("w2", 4));
        Apply(design2, () => stopped);
        _session.Ui.Application.DocumentChanged -= stopMidPass;
        for (var turn = 0; turn < 5; turn++) HostGoesIdle();
        Assert.Single(new FilteredElementCollector(document).OfClass(typeof(Wall)));

        // Stop on a stopped guard resumes (Apply Changes): design 2 lands.
        _session.Press(RibbonButton.Terminate);
        Apply(design2, () => App.Coordinator!.TryGetBoundElementId("w2") is long id && document.GetElement(new ElementId(id)) is Wall);
    }
}
