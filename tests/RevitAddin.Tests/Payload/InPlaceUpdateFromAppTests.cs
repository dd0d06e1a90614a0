using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// A5 in place: the fields the update plan decides for a built element are the ones its in-place
/// writer writes, so a ceiling the next design lowers, then reshapes, keeps its id and takes its new
/// height offset and boundary.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class InPlaceUpdateFromAppTests : IDisposable
{
    private const string L0 = """{"name":"Level 1","elevation":{"value":0},"fennora_element_uid":"level-1"}""";

    private readonly PayloadSession _session = new();
    private readonly ServiceStandIn _service = new(projectId: "project-1");
    private readonly App _app = new();

    public InPlaceUpdateFromAppTests()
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

    private static ModelSnapshot Design(string hash, double offset, double width = 8) => new()
    {
        ProjectId = "project-1",
        BaseHash = hash,
        Entities =
        [
            new WireEntity { Type = "Level", Name = "Level 1", Data = JsonDocument.Parse(L0).RootElement.Clone() },
            new WireEntity { Type = "CeilingInstance", Name = "c1", Data = JsonDocument.Parse(
                """{"name":"c1","level":@L,"boundary":{"vertices":[{"x":0,"y":0},{"x":@W,"y":0},{"x":@W,"y":6},{"x":0,"y":6}]},"height_offset":{"value":@H},"family_type":{"name":"Ceiling 20","thickness":{"value":0.02}}}"""
                    .Replace("@L", L0).Replace("@H", $"{offset}").Replace("@W", $"{width}")).RootElement.Clone() },
        ],
    };

    /// <summary>Hands the design to the app's applier (after the reverse drain's first read) and idles until done.</summary>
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
        Assert.True(done(), string.Join("\n", _session.LogLines.Lines.TakeLast(20)));
    }

    [Fact]
    public void A_ceiling_the_next_design_lowers_and_reshapes_is_written_in_place()
    {
        var document = _session.NewDocument();
        App.PublishSessionDocument(document);
        App.ProjectAttacher!.ReportWidgetSession("project-1", _service.SessionToken, document);
        HostGoesIdle();
        App.CurrentReverseSession = new ReverseSession(_service.Client(), _service.SessionId, _service.SessionToken,
            string.Empty, null, "project-1", document);
        App.CurrentReverseListener!.RequestReconcile();
        Ceiling? Bound() => App.Coordinator!.TryGetBoundElementId("c1") is long id ? document.GetElement(new ElementId(id)) as Ceiling : null;
        Apply(document, Design("h1", 2.7), () => App.Coordinator!.PendingCount() == 0 && Bound() is not null);
        var built = Bound()!.Id;

        Apply(document, Design("h2", 2.4), () => App.Coordinator!.PendingCount() == 0
            && Bound()?.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)!.AsDouble() is { } offset
            && Math.Abs(offset - 2.4 / 0.3048) < 1e-6);
        // The next design moves the boundary's far edge out: the same ceiling's sketch is reshaped.
        Apply(document, Design("h3", 2.4, width: 10), () => App.Coordinator!.PendingCount() == 0
            && Math.Abs(Bound()!.get_BoundingBox(null).Max.X - 10 / 0.3048) < 1e-6);

        Assert.Equal(built, Bound()!.Id);
    }
}
