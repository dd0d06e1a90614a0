using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI.Events;
using RevitAddin.Core;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// What App hands the pane's strip and busy indicator while a hold stands, an open Revit dialog in
/// the hold the service is told of, and the import's IFC export judging ownership by the coordinator.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class AttentionAndOwnershipTests : AppWithServiceTests
{
    private static ModelSnapshot Design(string projectId, string fireRating = "") => new()
    {
        ProjectId = projectId,
        BaseHash = "h1",
        Entities =
        [
            Entity("Level", "Level 1", L0),
            Entity("WallInstance", "w1",
                """{"name":"w1","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":0},"end":{"x":6,"y":0}}@F}"""
                    .Replace("@L", L0).Replace("@F", fireRating)),
        ],
    };

    [Fact]
    public void A_hold_is_what_the_strip_and_the_busy_indicator_report()
    {
        Attached();
        // The widget (WPF) publishes a pass's hold; here the write guard's own path to App does.
        App.ReportNativeOperationHold = RevitDocumentWriteGuard.ReportNativeOperationHold;
        try
        {
            App.ForwardApplier!.OnModelChanged(Design(""));
            for (var turn = 0; turn < 40 && App.PaneAttention() is null; turn++) HostGoesIdle();
        }
        finally
        {
            App.ReportNativeOperationHold = null;
        }

        Assert.Equal("Waiting for the model's project connection.", App.PaneAttention());
        Assert.True(App.HeldUpdateWaits());
    }

    [Fact]
    public void An_open_Revit_dialog_reaches_the_services_native_hold()
    {
        Attached();
        // A design is queued while Revit shows a dialog between passes.
        App.ForwardApplier!.OnModelChanged(Design("project-1"));
        _session.Ui.RaiseDialogBoxShowing(new TaskDialogShowingEventArgs("TaskDialog_Save_File", "Save the changes?"));

        JsonNode? dialog = null;
        for (var wait = 0; wait < 300 && dialog is null; wait++, Thread.Sleep(50))
            dialog = _service.Sessions.EventsOf(_service.SessionId)
                .Select(stored => JsonNode.Parse(stored.Json)!)
                .Where(found => (string?)found["reason"] == "native_hold")
                .Select(found => found["payload"]?["dialog"]).FirstOrDefault(found => found is not null);
        // The queued pass runs once the dialog is closed: the dialog no longer holds.
        HostGoesIdle();

        Assert.Equal("TaskDialog_Save_File", (string?)dialog?["dialog_id"]);
        Assert.False(App.CurrentNativeHold.IsHeld);
    }

    [Fact]
    public void The_imports_export_carries_the_fire_rating_of_an_owned_wall_and_not_of_one_it_does_not_own()
    {
        var document = Attached();
        Apply(document, Design("project-1", ""","family_type":{"name":"Rated","fire_rating_hours":1}"""),
            () => App.Coordinator!.TryGetBoundElementId("w1") is not null);
        var owned = new ElementId(App.Coordinator!.TryGetBoundElementId("w1")!.Value);
        Wall native;
        using (var transaction = new Transaction(document, "a person's wall"))
        {
            transaction.Start();
            native = Wall.Create(document, Line.CreateBound(new XYZ(0, 30, 0), new XYZ(20, 30, 0)), document.GetElement(owned).LevelId, false);
            Assert.True(FireRatingParameter.Stamp(native, 2));
            transaction.Commit();
        }

        App.ImportTrigger!.SetSession(_service.SessionId, _service.SessionToken, document);
        App.ImportTrigger.Raise();
        var imports = Path.Combine(_service.Folder, "imports");
        for (var turn = 0; turn < 100 && !(Directory.Exists(imports) && Directory.GetFiles(imports).Length > 0); turn++)
        {
            HostGoesIdle();
            Thread.Sleep(50);
        }
        var file = IFCFile.Create(new IFCFileModelOptions());
        file.Read(new IFCFileReadOptions { FileName = Assert.Single(Directory.GetFiles(imports)) });

        // The export projects an owned wall's rating into its standard set; a person's wall keeps only what Revit exported.
        Assert.Equal("60 minutes", WallCommonFireRating(file, owned));
        Assert.Null(WallCommonFireRating(file, native.Id));
    }

    /// <summary>The FireRating of the wall's Pset_WallCommon in the file (the exported product's Tag is its element id).</summary>
    private static string? WallCommonFireRating(IFCFile file, ElementId wallId) => file.GetInstances("IfcRelDefinesByProperties", false)
        .Where(relation => Items(relation, "RelatedObjects").Any(wall => RevitIfcFileProjection.Text(wall, "Tag") == $"{wallId.Value}"))
        .Select(relation => relation.GetAttribute("RelatingPropertyDefinition").AsInstance())
        .Where(set => RevitIfcFileProjection.Text(set, "Name") == "Pset_WallCommon")
        .SelectMany(set => Items(set, "HasProperties"))
        .Where(property => RevitIfcFileProjection.Text(property, "Name") == "FireRating")
        .Select(property => property.GetAttribute("NominalValue").AsString())
        .SingleOrDefault();

    private static IEnumerable<IFCAnyHandle> Items(IFCAnyHandle handle, string attribute) =>
        handle.GetAttribute(attribute).AsAggregate().OfType<IFCData>().Select(value => value.AsInstance());
}
