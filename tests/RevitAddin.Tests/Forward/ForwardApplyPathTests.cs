using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// A design as the service's event stream delivers it goes through the coordinator into the
/// element creator, inside the pass's observed operation, and is built in the stand-in document (walls
/// and a door hosted in one of them):
/// what the document then lists holds what the design gave it.
/// </summary>
public sealed class ForwardApplyPathTests
{
    private const string L0 = """{"name":"Level 1","elevation":{"value":0}}""";

    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;

    private static WireEntity Entity(string type, string name, string json) =>
        new() { Type = type, Name = name, Data = JsonDocument.Parse(json).RootElement.Clone() };

    private static WireEntity Wall(string name, double x0, double y0, double x1, double y1) =>
        Entity("WallInstance", name, """{"name":"@n","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":@x0,"y":@y0},"end":{"x":@x1,"y":@y1}}}"""
            .Replace("@n", name).Replace("@L", L0).Replace("@x0", $"{x0}").Replace("@y0", $"{y0}").Replace("@x1", $"{x1}").Replace("@y1", $"{y1}"));

    private static WireEntity Door(string name, string host) =>
        Entity("DoorInstance", name, """{"name":"@n","host_id":"@h","level":@L,"origin":{"x":2,"y":0},"family_type":{"name":"D1","family":"Single","type_name":"0915 x 2134","width":{"value":0.915},"height":{"value":2.134}}}"""
            .Replace("@n", name).Replace("@h", host).Replace("@L", L0));

    private static double Feet(double meters) => meters / 0.3048;

    private static (Document Document, ForwardApplyCoordinator Coordinator, RevitElementCreator Creator) NewPath()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        var creator = new RevitElementCreator(Log);
        creator.SetActiveDocument(document);
        var coordinator = new ForwardApplyCoordinator(creator);
        // A hosted element finds its host among the coordinator's bindings.
        creator.SetHostResolver(coordinator.TryGetBoundElementId);
        coordinator.SetActiveDocumentIdentity("doc-1", DocumentBinding.Unstamped);
        return (document, coordinator, creator);
    }

    /// <summary>The passes the applier raises while work is pending (a hosted element waits for the pass after its host's).</summary>
    private static IReadOnlyList<AppliedElement> Drain(Document document, ForwardApplyCoordinator coordinator)
    {
        var applied = new List<AppliedElement>();
        for (var pass = 0; pass < 5 && (pass == 0 || coordinator.HasPendingWork()); pass++)
            applied.AddRange(Pass(document, coordinator));
        return applied;
    }

    /// <summary>One pass as the applier runs it: the coordinator's writes inside one kept operation.</summary>
    private static IReadOnlyList<AppliedElement> Pass(Document document, ForwardApplyCoordinator coordinator)
    {
        using var operation = new ForwardOperation(document);
        var applied = coordinator.Apply(CancellationToken.None, hasActiveDocument: true);
        var written = applied.Where(element => element.Op is ApplyOp.Created or ApplyOp.Recreated).Select(element => element.ElementId);
        var modified = applied.Where(element => element.Op == ApplyOp.Updated).Select(element => element.ElementId);
        Assert.Equal(TransactionStatus.Committed, operation.Keep(document, written, modified));
        return applied;
    }

    [Fact]
    public void A_delivered_design_is_built_in_the_document_and_listed_with_its_inputs()
    {
        var (document, coordinator, _) = NewPath();
        var design = new ModelSnapshot
        {
            BaseHash = "h1",
            Entities = [Entity("Level", "Level 1", L0), Wall("w1", 0, 0, 6, 0), Wall("w2", 6, 0, 6, 4), Wall("w3", 0, 5, 5, 5), Door("d1", "w1")],
        };

        Assert.True(coordinator.Observe(design));
        var applied = Drain(document, coordinator);

        Assert.Equal(["w1", "w2", "w3", "d1"], applied.Where(element => element.Op == ApplyOp.Created).Select(element => element.SourceName));
        Assert.Equal(0, coordinator.PendingCount());
        long w1 = coordinator.TryGetBoundElementId("w1")!.Value;
        var wall = Assert.IsType<Wall>(document.GetElement(new ElementId(w1)));
        Assert.Equal(Feet(6), ((Autodesk.Revit.DB.Line)((LocationCurve)wall.Location).Curve).GetEndPoint(1).X, 6);
        var door = Assert.IsType<FamilyInstance>(document.GetElement(new ElementId(coordinator.TryGetBoundElementId("d1")!.Value)));
        Assert.Equal(w1, door.Host.Id.Value);
        Assert.Equal(Feet(2), ((LocationPoint)door.Location).Point.X, 6);
        Assert.Equal(3, new FilteredElementCollector(document).OfClass(typeof(Wall)).GetElementCount());
        // A second pass over the same design finds nothing left to write.
        Assert.False(coordinator.HasPendingWork());
        Assert.DoesNotContain(Pass(document, coordinator), element => element.Op is ApplyOp.Created or ApplyOp.Updated);
    }
}
