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
/// A5 levels in place: a level the next design renames and raises keeps its element and takes the
/// new name and elevation, also where the raise takes it past the top of a person's cropped section.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class LevelUpdateFromAppTests : IDisposable
{
    private const string L0 = """{"name":"Level 1","elevation":{"value":0},"fennora_element_uid":"level-1"}""";

    private readonly PayloadSession _session = new();
    private readonly ServiceStandIn _service = new(projectId: "project-1");
    private readonly App _app = new();

    public LevelUpdateFromAppTests()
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

    private static WireEntity Level(string name, string json) =>
        new() { Type = "Level", Name = name, Data = JsonDocument.Parse(json).RootElement.Clone() };

    private static ModelSnapshot Design(string hash, string name, double elevation) => new()
    {
        ProjectId = "project-1",
        BaseHash = hash,
        Entities =
        [
            Level("Level 1", L0),
            Level(name, $$"""{"name":"{{name}}","elevation":{"value":{{elevation}}},"fennora_element_uid":"level-2"}"""),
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
    public void A_level_the_next_design_renames_and_raises_is_written_in_place_past_a_section_crop()
    {
        var document = _session.NewDocument();
        App.PublishSessionDocument(document);
        App.ProjectAttacher!.ReportWidgetSession("project-1", _service.SessionToken, document);
        HostGoesIdle();
        App.CurrentReverseSession = new ReverseSession(_service.Client(), _service.SessionId, _service.SessionToken,
            string.Empty, null, "project-1", document);
        App.CurrentReverseListener!.RequestReconcile();
        Level? Named(string name) => new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().SingleOrDefault(level => level.Name == name);
        Apply(document, Design("h1", "Level 2", 3.2), () => App.Coordinator!.PendingCount() == 0 && Named("Level 2") is not null);
        var built = Named("Level 2")!.Id;
        // A person's section, its crop 0 to 11 ft high: Level 2 at 3.2 m (10.5 ft) stands inside it, at 3.6 m above it.
        using (var transaction = new Transaction(document, "Section"))
        {
            transaction.Start();
            var type = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.Section);
            var upright = new Transform(Transform.Identity) { BasisY = XYZ.BasisZ, BasisZ = -XYZ.BasisY };
            ViewSection.CreateSection(document, type.Id, new BoundingBoxXYZ { Min = new XYZ(-50, 0, 0), Max = new XYZ(50, 11, 10), Transform = upright });
            transaction.Commit();
        }

        Apply(document, Design("h2", "Level 2b", 3.6), () => App.Coordinator!.PendingCount() == 0
            && Named("Level 2b") is { } level && Math.Abs(level.Elevation - 3.6 / 0.3048) < 1e-6);

        Assert.Equal(built, Named("Level 2b")!.Id);
    }
}
