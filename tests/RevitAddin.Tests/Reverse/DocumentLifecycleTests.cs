using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// Across a document's life in the running payload: what a person did and the drain had not posted
/// when the document closes still reaches the service; what the session holds of a document follows it
/// through Save As; the design waits for an unstamped session document's project stamp.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class DocumentLifecycleTests : AppWithServiceTests
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lifecycle-").FullName;

    public override void Dispose()
    {
        base.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    private static WireEntity Wall(string name, double y, double height) => Entity("WallInstance", name,
        """{"name":"@n","base_level":@L,"unconnected_height":{"value":@h},"location_line":{"start":{"x":0,"y":@y},"end":{"x":6,"y":@y}}}"""
            .Replace("@n", name).Replace("@L", L0).Replace("@h", $"{height}").Replace("@y", $"{y}"));

    private static ModelSnapshot Design(string hash, double height) =>
        new() { ProjectId = "project-1", BaseHash = hash, Entities = [Entity("Level", "Level 1", L0), Wall("w1", 0, height), Wall("w2", 4, 3)] };

    private static Wall? Bound(Document document, string name) =>
        App.Coordinator!.TryGetBoundElementId(name) is long id ? document.GetElement(new ElementId(id)) as Wall : null;

    private static bool Settled(Document document, double height) => App.Coordinator!.PendingCount() == 0
        && Bound(document, "w1")?.LookupParameter("Unconnected Height")!.AsDouble() is { } feet && Math.Abs(feet * 0.3048 - height) < 1e-6;

    private List<string> Deleted() => Events("HumanEditBatch")
        .SelectMany(batch => batch["payload"]!["items"]!.AsArray())
        .Where(item => (string?)item!["type"] == "element_deleted")
        .Select(item => (string)item!["element_guid"]!).ToList();

    [Fact]
    public void A_persons_delete_undrained_at_close_reaches_the_service_and_a_switch_drops_another_documents_captures()
    {
        var document = Attached();
        Apply(document, Design("h1", 3), () => Settled(document, 3) && Bound(document, "w2") is not null);
        using (var transaction = new Transaction(document, "Delete wall"))
        {
            transaction.Start();
            document.Delete(Bound(document, "w2")!.Id);
            transaction.Commit();
        }
        // Closed before Revit idles: the drain reads the delete while the document can still be read.
        Assert.True(document.Close(false));
        for (var wait = 0; wait < 100 && !Deleted().Contains("w2"); wait++) Thread.Sleep(50);
        Assert.Equal(["w2"], Deleted());

        // A person's add in a document the session leaves: the next session document cannot read it.
        var left = _session.NewDocument();
        App.PublishSessionDocument(left);
        using (var transaction = new Transaction(left, "Add wall"))
        {
            transaction.Start();
            Autodesk.Revit.DB.Wall.Create(left, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), Level.Create(left, 0).Id, false);
            transaction.Commit();
        }
        Assert.True(App.CurrentReverseListener!.HasCapturedHumanEdits);
        App.PublishSessionDocument(_session.NewDocument());
        Assert.False(App.CurrentReverseListener.HasCapturedHumanEdits);
    }

    [Fact]
    public void After_Save_As_the_next_design_updates_the_bound_walls_in_place()
    {
        var document = Attached();
        Apply(document, Design("h1", 3), () => Settled(document, 3));
        var built = new[] { Bound(document, "w1")!.Id, Bound(document, "w2")!.Id };
        var posted = Posted().Count;

        // Saved to a share (a path the document's key follows, as a drive path would on Windows).
        document.SaveAs("/" + Path.Combine(_folder, "model.rvt"));
        var design = Design("h2", 2.5);
        Apply(design with { Entities = [.. design.Entities, Wall("w3", 8, 3)] }, () => Settled(document, 2.5) && Bound(document, "w3") is not null);

        Assert.Equal(built, new[] { Bound(document, "w1")!.Id, Bound(document, "w2")!.Id });
        Assert.Equal(3, new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Wall)).GetElementCount());
        // What the add-in wrote before the save is not read back as the person's.
        Assert.Empty(Posted().Skip(posted).Where(item => !item.StartsWith("Model[root]")));
    }

    private List<string> Posted() => Events("HumanEditBatch")
        .SelectMany(batch => batch["payload"]!["items"]!.AsArray())
        .Select(item => (string)item!["element_guid"]!).ToList();

    [Fact]
    public void A_design_for_an_unstamped_session_document_waits_for_its_project_stamp()
    {
        // The pane's session is live before its report stamped the document: the pass holds, and its
        // retry has the attacher service the live session's report.
        var document = _session.NewDocument();
        App.PublishSessionDocument(document);
        App.CurrentReverseSession = new ReverseSession(_service.Client(), _service.SessionId, _service.SessionToken,
            string.Empty, null, "project-1", document);
        App.CurrentReverseListener!.RequestReconcile();
        string? stampedWhenBuilt = null;
        Apply(Design("h1", 3), () => Bound(document, "w1") is not null
            && (stampedWhenBuilt ??= ProjectBinding.Read(document)?.ProjectId ?? "(none)") is not null && Settled(document, 3));
        Assert.Equal("project-1", stampedWhenBuilt);
    }
}
