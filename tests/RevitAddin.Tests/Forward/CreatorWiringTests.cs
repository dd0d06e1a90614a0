using Autodesk.Revit.DB;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// The creators App builds for the forward apply, joined to the session: what they find and the types
/// they pick reach the service, and a diverged wall is judged against the add-in's last write to it.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class CreatorWiringTests : AppWithServiceTests
{
    private static WireEntity Wall(string name, double height, string extra = "") => Entity("WallInstance", name,
        """{"name":"@n","base_level":@L,"unconnected_height":{"value":@h},"location_line":{"start":{"x":0,"y":0},"end":{"x":8,"y":0}}@e}"""
            .Replace("@n", name).Replace("@L", L0).Replace("@h", $"{height}").Replace("@e", extra));

    private static ModelSnapshot Design(string hash, long revision, params WireEntity[] entities) =>
        new() { ProjectId = "project-1", BaseHash = hash, BranchId = "main", ContentRevision = revision, Entities = [Entity("Level", "Level 1", L0), .. entities] };

    [Fact]
    public void A_creators_finding_and_the_type_a_door_was_placed_with_reach_the_service()
    {
        var document = Attached();
        // w9's source class needs layers it does not carry: the wall creator refuses it. d1's type is
        // not loaded: the opening creator places a substitute.
        var design = Design("h1", 1, Wall("w1", 3), Wall("w9", 3, ""","assembly_source":{"ifc_export_class":"IfcWallStandardCase"}"""),
            Entity("DoorInstance", "d1", """{"name":"d1","host_id":"w1","level":@L,"origin":{"x":2,"y":0},"family_type":{"name":"D1","family":"Single","type_name":"0915 x 2134","width":{"value":0.915},"height":{"value":2.134}}}""".Replace("@L", L0)));
        bool Finding() => Events("inapplicable_intent").SelectMany(e => e["payload"]!["inapplicable_intents"]!.AsArray())
            .Any(item => (string?)item!["element"] == "w9" && (string?)item["field"] == "assembly_source");
        bool Pick() => Events("host_type_pick").Any(e => (string?)e["payload"]!["candidate"]!["family"] == "M_Single-Flush");

        Apply(document, design, () => Finding() && Pick());
    }

    private ModelSnapshot Put(ModelSnapshot design)
    {
        using var http = new HttpClient { BaseAddress = _service.BaseAddress };
        using var request = new HttpRequestMessage(HttpMethod.Put, $"sessions/{_service.SessionId}/model") { Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(design)) };
        request.Headers.Authorization = new("Bearer", _service.SessionToken);
        Assert.True(http.Send(request).IsSuccessStatusCode);
        return design;
    }

    private ModelSnapshot Model() => _service.Client().GetModelAsync(_service.SessionId, _service.SessionToken, CancellationToken.None).Result;

    [Fact]
    public void A_wall_a_persons_posted_edit_diverged_is_judged_against_its_last_write_and_the_next_design_is_written()
    {
        var document = Attached();
        Apply(document, Put(Design("h1", 1, Wall("w1", 3))), () => App.Coordinator!.PendingCount() == 0 && App.Coordinator.TryGetBoundElementId("w1") is not null);
        var wall = (Wall)document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId("w1")!.Value))!;
        var height = wall.LookupParameter("Unconnected Height")!;
        using (var transaction = new Transaction(document, "Change wall height"))
        {
            transaction.Start();
            height.Set(2.7 / 0.3048);
            transaction.Commit();
        }
        // The person's post is taken into the service's model; the pane hands that model on.
        for (var turn = 0; turn < 100 && Model().ContentRevision == 1; turn++, Thread.Sleep(50)) HostGoesIdle();
        Apply(Model(), () => _session.LogLines.Lines.Any(line => line.Contains("judged before the forward pass writes")));
        Assert.Contains(_session.LogLines.Lines, line => line.Contains("judged before the forward pass writes: Revit shows the person's posted change"));

        Apply(Put(Design("h3", 99, Wall("w1", 2.5))), () => Math.Abs(height.AsDouble() * 0.3048 - 2.5) < 1e-6);
    }
}
