using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// The payload's App started on a <see cref="PayloadSession"/>, with the service stand-in's client as
/// the one the pane signs in with: what the tests that drive App against project-1 share.
/// </summary>
public abstract class AppWithServiceTests : IDisposable
{
    protected const string L0 = """{"name":"Level 1","elevation":{"value":0},"fennora_element_uid":"level-1"}""";

    protected readonly PayloadSession _session = new();
    protected readonly ServiceStandIn _service = new(projectId: "project-1");
    protected readonly App _app = new();

    protected AppWithServiceTests()
    {
        _session.Start(_app);
        App.CurrentServiceClient = _service.Client();
    }

    public virtual void Dispose()
    {
        _app.Stop();
        _session.Dispose();
        _service.Dispose();
    }

    protected void HostGoesIdle() => ExternalEvent.RunPending(_session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}"));

    /// <summary>The events of <paramref name="type"/> the service has stored for the session, oldest first.</summary>
    protected List<JsonNode> Events(string type) => [.. _service.Sessions.EventsOf(_service.SessionId)
        .Select(stored => JsonNode.Parse(stored.Json)!).Where(stored => (string?)stored["type"] == type)];

    protected static WireEntity Entity(string type, string name, string json) =>
        new() { Type = type, Name = name, Data = JsonDocument.Parse(json).RootElement.Clone() };

    /// <summary>The session's document bound to project-1 as the widget's session report binds it, with its reverse session.</summary>
    protected Document Attached()
    {
        var document = _session.NewDocument();
        App.PublishSessionDocument(document);
        App.ProjectAttacher!.ReportWidgetSession("project-1", _service.SessionToken, document);
        HostGoesIdle();
        // The pane's established session: the reverse drain reads the document once (the forward
        // pass holds every write until then), and the pane asks that reconcile at once.
        App.CurrentReverseSession = new ReverseSession(_service.Client(), _service.SessionId, _service.SessionToken,
            string.Empty, null, "project-1", document);
        App.CurrentReverseListener!.RequestReconcile();
        return document;
    }

    /// <summary>
    /// Lets Revit idle until the reverse drain's first read of the document is posted and acknowledged
    /// by the service: the forward pass may not write before (its read-back could not be recorded otherwise).
    /// </summary>
    public static void AwaitFirstRead(Document document, Action idle)
    {
        var key = RevitDocumentKeys.KeyFor(document, Serilog.Core.Logger.None);
        for (var turn = 0; turn < 200 && (App.ReadBaseline!.Undrained(key) || App.ReadBaseline.ProjectInformationPostInFlight(key)); turn++)
        {
            idle();
            Thread.Sleep(50);
        }
    }

    /// <summary>Waits for the reverse drain's first read, hands the design to the app's applier and idles until <paramref name="done"/>.</summary>
    protected void Apply(Document document, ModelSnapshot design, Func<bool> done)
    {
        AwaitFirstRead(document, HostGoesIdle);
        Apply(design, done);
    }

    /// <summary>Hands the design to the app's applier and lets Revit idle, handing it on now and then as the pane does, until <paramref name="done"/>.</summary>
    protected void Apply(ModelSnapshot design, Func<bool> done)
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
        Assert.True(done(), string.Join("\n", _session.LogLines.Lines.TakeLast(40)));
    }
}
