using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using RevitAddin.Core;
using RevitAddin.Loader;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// From the running payload (model.rvt): a document saved after a person's posted edits, reopened
/// and its saved changes accepted, takes the next design, also when a Stop midway has its reconcile run again.
/// </summary>
public sealed partial class ReopenTests
{
    [Fact]
    public void A_reopened_document_binds_from_its_checkpoint_and_keeps_a_refusal_stored_for_one_of_its_elements()
    {
        var document = _session.NewDocument();
        Attach(document);
        Put(Design("h1", 1, 3, 4));
        Apply(document, () => W1(document) is not null && App.Coordinator!.PendingCount() == 0
            && AcceptedCheckpointStorage.Read(document)?.Inventory.Any(entry => entry.SourceName == "w1") == true);
        // The host refused w1 once: its stored baseline carries the refusal, under a fingerprint the checkpoint no longer holds.
        var baselines = new Dictionary<string, AppliedBaselineRecord>(AppliedBaselineStorage.Read(document));
        baselines["w1"] = baselines["w1"] with { Fingerprint = "fp:refused", Refused = new RefusedRecord("the host refused w1") };
        using (var transaction = new Transaction(document, "Lanlafen AI: record the applied baselines"))
        {
            transaction.Start();
            AppliedBaselineStorage.Write(document, baselines);
            transaction.Commit();
        }
        var file = Path.Combine(_folder, "model-refused.rvt");
        document.SaveAs(file);

        // Opened again, its checkpoint binds every wall, and w1 stays refused: the next design's w2, joined to it, waits for it.
        var reopened = Reopen(document, file, d => W1(d) is not null && Bound(d, "w4") is not null);
        Put(Design("h2", 2, 3, 5));
        Apply(reopened, () => _session.LogLines.Lines.Any(line => line.Contains("entity=\"w2\": \"it waits for wall 'w1'")));
    }

    [Fact]
    public void A_reopened_document_whose_saved_changes_were_accepted_takes_the_next_design()
    {
        // w6 runs up to Level 2 (the design does not hold its height) from w3's end; w5 is only in design 1; design 3
        // holds the person's deletion of w3.
        ModelSnapshot With(ModelSnapshot design, params WireEntity[] more) => design with
        {
            Entities = [.. design.Entities.Where(entity => design.BaseHash != "h3" || entity.Name != "w3"), .. more,
                Entity("Level", "Level 2", """{"name":"Level 2","elevation":{"value":3.2},"fennora_element_uid":"level-2"}"""),
                Entity("WallInstance", "w6", """{"name":"w6","base_level":@L,"top_level":{"name":"Level 2","elevation":{"value":3.2},"fennora_element_uid":"level-2"},"location_line":{"start":{"x":6,"y":5},"end":{"x":9,"y":5}}}""")],
        };
        var document = _session.NewDocument();
        Attach(document);
        Put(With(Design("h1", 1, 3, 4), Wall("w5", 0, 4, -3, 4, 3)));
        Apply(document, () => Bound(document, "w6") is not null && App.Coordinator!.PendingCount() == 0);
        // Design 2 drops w5 undeclared: the checkpoint keeps it, still standing, as a pending deletion.
        Put(With(Design("h2", 2, 3, 5)));
        Apply(document, () => AcceptedCheckpointStorage.Read(document)?.PendingDeletions.Any(entry => entry.SourceName == "w5") == true);

        // The person changes w6's height and deletes w3; both are posted, the design takes them, and the file is saved.
        SetHeight(Bound(document, "w6")!, 2.8);
        using (var delete = new Transaction(document, "Delete wall w3"))
        {
            delete.Start();
            document.Delete(Bound(document, "w3")!.Id);
            delete.Commit();
        }
        for (var wait = 0; wait < 100 && !Posted().Contains("w6(unconnected_height)"); wait++, Thread.Sleep(50)) HostGoesIdle();
        App.ForwardApplier!.OnModelChanged(_service.Client().GetModelAsync(_service.SessionId, _service.SessionToken, CancellationToken.None).Result);
        for (var turn = 0; turn < 20; turn++, Thread.Sleep(50)) HostGoesIdle();
        var file = Path.Combine(_folder, "model.rvt");
        document.SaveAs(file);

        // Reopened, its recovery holds and the offered acceptance is taken; the next design is stopped
        // (confirmed) after its first write and resumed, and lands.
        var reopened = Reopen(document, file, d => W1(d) is not null);
        // Its checkpoint takes the service's design that holds the person's height of w6; saved and opened again, w6 binds again.
        Apply(reopened, () => AcceptedCheckpointStorage.Read(reopened)?.Snapshot.BaseHash is not (null or "h2"));
        reopened.SaveAs(file = Path.Combine(_folder, "model-accepted.rvt"));
        reopened = Reopen(reopened, file, d => Bound(d, "w6") is not null);
        Put(With(Design("h3", 3, 3.5, 5)));
        var stopped = false;
        EventHandler<DocumentChangedEventArgs> stopMidPass = (_, e) =>
        {
            if (stopped || !e.GetTransactionNames().Any(name => name.StartsWith("Lanlafen AI", StringComparison.Ordinal))) return;
            stopped = true;
            App.HardStop();
        };
        _session.Ui.Application.DocumentChanged += stopMidPass;
        Apply(reopened, () => stopped);
        _session.Ui.Application.DocumentChanged -= stopMidPass;
        _session.Press(RibbonButton.Terminate);
        Apply(reopened, () => Math.Abs(Height(reopened) - 3.5) < 1e-6);
    }
}
