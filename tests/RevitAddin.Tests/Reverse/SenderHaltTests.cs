using System.Net.Http.Headers;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// A person's edits the sender keeps unsent: not resent while the session is Paused, resent once it
/// resumes, told to the service as they come and go; and dropped once a fresh import that carries
/// them is pre-bound (the stored-state recovery that import completes).
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class SenderHaltTests : AppWithServiceTests
{
    public override void Dispose()
    {
        App.CurrentGuard?.Resume();
        App.ReconnectRequested = null;
        base.Dispose();
    }

    private void Until(Func<bool> done)
    {
        for (var turn = 0; turn < 200 && !done(); turn++)
        {
            HostGoesIdle();
            Thread.Sleep(50);
        }
        Assert.True(done(), string.Join("\n", _session.LogLines.Lines.TakeLast(40)));
    }

    /// <summary>A person draws a wall in their own transaction.</summary>
    private static void Draw(Document document, double y)
    {
        using var transaction = new Transaction(document, "Wall");
        transaction.Start();
        var level = new FilteredElementCollector(document).OfClass(typeof(Level)).First();
        Wall.Create(document, Line.CreateBound(new XYZ(0, y, 0), new XYZ(20, y, 0)), level.Id, false);
        transaction.Commit();
    }

    /// <summary>A turn of the service puts its design as the session's model, as an import needs.</summary>
    private void PutDesign()
    {
        using var http = new HttpClient { BaseAddress = _service.BaseAddress };
        using var put = new HttpRequestMessage(HttpMethod.Put, $"sessions/{_service.SessionId}/model");
        put.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _service.SessionToken);
        put.Content = new StringContent("""{"base_hash":"design-1","project_id":"project-1","branch_id":"main","content_revision":1,"entities":[]}""",
            Encoding.UTF8, "application/json");
        http.Send(put).EnsureSuccessStatusCode();
    }

    [Fact]
    public void While_paused_a_retained_edit_is_not_resent_and_is_after_resuming()
    {
        var document = Attached();
        AwaitFirstRead(document, HostGoesIdle);
        var sender = App.CurrentSender!;
        var posted = Events("HumanEditBatch").Count;
        // The pane's stored-state hold: the person's edit is retained unsent.
        App.RefreshStoredProjectDeliveryHold(document, new StoredProjectProblem("checkpoint", "unreadable"));
        Draw(document, 0);
        Until(() => sender.RetainedCount > 0);
        var retained = sender.RetainedCount;

        App.CurrentGuard!.Pause();
        // The hold lifts while paused: what it retained stays.
        App.RefreshStoredProjectDeliveryHold(document, null);
        Thread.Sleep(500);
        Assert.Equal(retained, sender.RetainedCount);
        Assert.Equal(posted, Events("HumanEditBatch").Count);

        App.CurrentGuard.Resume();
        // The person's next edit is delivered, and what was retained is resent behind it.
        Draw(document, 10);
        Until(() => sender.RetainedCount == 0 && Events("HumanEditBatch").Count == posted + retained + 1);
        // The service was told edits were unsent here, and again once none were.
        Until(() => Events("host_unsent_human_edits").Select(e => (bool)e["payload"]!["unsent"]!).Distinct().Count() == 2);
    }

    /// <summary>
    /// Reload or quit right after a person's edit: the drained batch is sent before the payload goes. While paused, an
    /// edit the sender retained is not sent at the quit either.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_persons_edit_just_before_Stop_reaches_the_service_unless_paused(bool paused)
    {
        var document = Attached();
        AwaitFirstRead(document, HostGoesIdle);
        var posted = Events("HumanEditBatch").Count;
        if (paused) App.RefreshStoredProjectDeliveryHold(document, new StoredProjectProblem("checkpoint", "unreadable"));
        // The service answers slowly: the sender's send of the drained batch is still out when the payload stops.
        _service.Latency = TimeSpan.FromMilliseconds(300);
        Draw(document, 0);
        if (paused)
        {
            Until(() => App.CurrentSender!.RetainedCount > 0);
            App.CurrentGuard!.Pause();
            App.RefreshStoredProjectDeliveryHold(document, null);
        }

        _app.Stop();

        Assert.Equal(paused ? posted : posted + 1, Events("HumanEditBatch").Count);
        // Paused, the retained edit is left to the next session's reconcile.
        Assert.Equal(paused, _session.LogLines.Lines.Any(line => line.Contains("shutdown abandoned unsent Human send")));
    }

    [Fact]
    public void An_import_drops_the_edit_whose_send_was_out_and_is_not_resent_when_that_send_fails()
    {
        var document = Attached();
        AwaitFirstRead(document, HostGoesIdle);
        // The person's edit is out when the import starts; its answer comes after and asks for a retry.
        using var answer = new ManualResetEventSlim();
        var sends = 0;
        SendConclusion? concluded = null;
        App.CurrentSender!.Enqueue(new SendItem(SendPriority.Human, "a person's edit", async token =>
        {
            Interlocked.Increment(ref sends);
            await Task.Run(() => answer.Wait(token), token);
            return SendResult.Retry("503 Service Unavailable");
        }, Concluded: conclusion => concluded = conclusion));
        Until(() => sends == 1);

        PutDesign();
        App.ImportTrigger!.SetSession(_service.SessionId, _service.SessionToken, document);
        App.ImportTrigger.Raise();
        Until(() => _session.LogLines.Lines.Any(l => l.Contains("pre-bound") || (l.Contains("[import]") && l.Contains("failed"))));
        Assert.DoesNotContain(_session.LogLines.Lines, line => line.Contains("[import]") && line.Contains("failed"));
        answer.Set();
        Until(() => concluded is not null || sends > 1);

        // The import carries it: sent again it would re-apply the values read before the import.
        Assert.Equal(1, sends);
        Assert.Equal(SendConclusion.Discarded, concluded);
    }

    [Fact]
    public void A_fresh_import_completes_the_stored_state_recovery_and_drops_the_edits_it_carries()
    {
        var document = _session.NewDocument();
        // A checkpoint that cannot be read, and the person's request to recover into a new project.
        using (var transaction = new Transaction(document, "stamp"))
        {
            transaction.Start();
            ProjectBinding.Write(document, new ProjectBindingData { OwnerType = "user", OwnerId = "user-1", ProjectId = "project-0", ServiceBaseUrl = _service.BaseAddress.AbsoluteUri });
            var schema = Schema.Lookup(AcceptedCheckpointStorage.SchemaGuid);
            if (schema is null)
            {
                var builder = new SchemaBuilder(AcceptedCheckpointStorage.SchemaGuid);
                builder.SetSchemaName("FennoRaAcceptedCheckpoint");
                builder.AddSimpleField(AcceptedCheckpointStorage.DataFieldName, typeof(string));
                schema = builder.Finish();
            }
            var entity = new Entity(schema);
            entity.Set(AcceptedCheckpointStorage.DataFieldName, "{");
            document.ProjectInformation.SetEntity(entity);
            transaction.Commit();
        }
        App.ProjectAttacher!.RequestReconnect("new");
        HostGoesIdle();
        PutDesign();
        // The session on project-1 claims the document for the recovery and holds its binding; the person's edit is held.
        App.PublishSessionDocument(document);
        App.ProjectAttacher!.ReportWidgetSession("project-1", _service.SessionToken, document);
        HostGoesIdle();
        App.CurrentReverseSession = new ReverseSession(_service.Client(), _service.SessionId, _service.SessionToken,
            string.Empty, null, "project-1", document);
        App.RefreshStoredProjectDeliveryHold(document, RevitStoredProjectRecovery.ReadProblem(document));
        Draw(document, 0);
        Until(() => App.CurrentSender!.RetainedCount > 0);

        App.ImportTrigger!.SetSession(_service.SessionId, _service.SessionToken, document);
        App.ImportTrigger.Raise();
        Until(() => _session.LogLines.Lines.Any(l => l.Contains("pre-bound") || (l.Contains("[import]") && l.Contains("failed"))));

        Assert.DoesNotContain(_session.LogLines.Lines, line => line.Contains("[import]") && line.Contains("failed"));
        Assert.Equal("project-1", ProjectBinding.Read(document)?.BoundProjectId);
        Assert.Null(RevitStoredProjectRecovery.ReadProblem(document));
        Assert.Equal(0, App.CurrentSender!.RetainedCount);
    }
}
