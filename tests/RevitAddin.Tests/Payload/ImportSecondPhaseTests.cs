using System.Net.Http.Headers;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// The import as the pane raises it: phase one exports and uploads the document, and once the
/// upload ends phase two reads the session's model from the service and pre-binds it.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class ImportSecondPhaseTests : IDisposable
{
    private readonly PayloadSession _session = new();
    private readonly ServiceStandIn _service = new(projectId: "project-1");
    private readonly App _app = new();

    public ImportSecondPhaseTests() => _session.Start(_app);

    public void Dispose()
    {
        _app.Stop();
        _session.Dispose();
        _service.Dispose();
    }

    [Fact]
    public void The_second_phase_pre_binds_the_model_the_service_serves()
    {
        var document = _session.NewDocument();
        using (var transaction = new Transaction(document, "bound wall"))
        {
            transaction.Start();
            ProjectBinding.Write(document, new ProjectBindingData
            {
                State = ProjectBindingState.Bound, OwnerType = "user", OwnerId = "user-1",
                ProjectId = "project-1", ServiceBaseUrl = _service.BaseAddress.AbsoluteUri,
            });
            var level = new FilteredElementCollector(document).OfClass(typeof(Level)).First();
            Wall.Create(document, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), level.Id, false);
            transaction.Commit();
        }
        // A turn of the service puts its design as the session's model.
        using (var http = new HttpClient { BaseAddress = _service.BaseAddress })
        using (var put = new HttpRequestMessage(HttpMethod.Put, $"sessions/{_service.SessionId}/model"))
        {
            put.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _service.SessionToken);
            put.Content = new StringContent("""{"base_hash":"design-1","project_id":"project-1","branch_id":"main","content_revision":1,"entities":[]}""",
                Encoding.UTF8, "application/json");
            http.Send(put).EnsureSuccessStatusCode();
        }
        // The session's client and document, as the pane's sign-in and the attacher publish them; the trigger is App's.
        App.CurrentServiceClient = _service.Client();
        App.PublishSessionDocument(document);
        var trigger = App.ImportTrigger!;
        trigger.SetSession(_service.SessionId, _service.SessionToken, document);

        trigger.Raise();
        // The host goes idle until the upload's end raises the import again and it is pre-bound.
        for (var turn = 0; turn < 100 && !_session.LogLines.Lines.Any(l => l.Contains("pre-bound") || l.Contains("failed")); turn++)
        {
            ExternalEvent.RunPending(_session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}"));
            Thread.Sleep(50);
        }

        Assert.DoesNotContain(_session.LogLines.Lines, line => line.Contains("[import]") && line.Contains("failed"));
        // The export reached the service, which kept the IFC it checked against the declared size and sha256.
        Assert.Contains("IFCWALL", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_service.Folder, "imports")))));
        Assert.Equal("design-1", App.Coordinator!.LatestSnapshot?.BaseHash);
    }

    [Fact]
    public void A_failed_import_is_reported_to_the_pane()
    {
        var document = _session.NewDocument();
        var reported = new List<string>();
        // The pane's report of a native import issue, as the pane sets it.
        App.ReportNativeImportIssue = (_, sessionId, message, _) => reported.Add($"{sessionId}: {message}");
        try
        {
            App.CurrentServiceClient = _service.Client();
            App.PublishSessionDocument(document);
            // A token the service never issued: phase one's read of the session's model is refused.
            App.ImportTrigger!.SetSession(_service.SessionId, "not-the-session-token", document);
            App.ImportTrigger.Raise();
            ExternalEvent.RunPending(_session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}"));
        }
        finally
        {
            App.ReportNativeImportIssue = null;
        }

        Assert.StartsWith($"{_service.SessionId}: ", Assert.Single(reported));
    }
}
