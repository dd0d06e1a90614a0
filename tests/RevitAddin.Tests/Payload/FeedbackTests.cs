using System.Text.Json.Nodes;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Loader;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>A feedback report captured from the running session is filed with the service.</summary>
[Collection(nameof(PayloadSession))]
public class FeedbackTests : IDisposable
{
    private readonly PayloadSession _session = new();
    private readonly App _app = new();
    private readonly ServiceStandIn _service = new();

    public FeedbackTests() => _session.Start(_app);

    public void Dispose()
    {
        _app.Stop();
        _session.Dispose();
        _service.Dispose();
    }

    /// <summary>
    /// Builds the snapshot with RevitFeedbackCapture from a newly made document under project
    /// "project-1", together with App's current guard, the ring of App's feedback log and Revit's
    /// main window handle. The form is marked as having a session.
    /// </summary>
    private FeedbackForm CaptureForm(string message)
    {
        var document = _session.NewDocument();
        var snapshot = RevitFeedbackCapture.Capture(
            FeedbackClientDiagnosticsOrigin.Ribbon, document, "project-1", App.CurrentGuard!,
            FeedbackLogSink.RingOf(App.FeedbackLog), App.RevitMainWindowHandle);
        return new FeedbackForm(snapshot, message, hasSession: true);
    }

    [Fact]
    public async Task A_report_with_the_session_log_and_document_is_filed_with_the_service()
    {
        // Logged before the capture so the line lands in the feedback log's ring; the diagnostics
        // later checked for "walls into" come from this entry.
        Log.Information("[apply] wrote {Count} walls into {Title}", 3, "Tower");
        var form = CaptureForm("The walls of level 2 vanished");

        var result = await _service.Client().PostFeedbackAsync(
            _service.SessionId, _service.SessionToken, form.BeginSend(), null, CancellationToken.None);
        form.Complete(result);

        var filed = Assert.IsType<FeedbackUploadResult.Filed>(result);
        Assert.Equal(FeedbackPhase.Sent, form.Phase);
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(_service.Sessions.FeedbackFolder, filed.FeedbackId + ".json")))!;
        Assert.Equal("The walls of level 2 vanished", (string?)stored["message"]);
        Assert.Equal("project-1", (string?)stored["project_id"]);
        var diagnostics = stored["client_diagnostics"]!;
        Assert.Equal("ribbon", (string?)diagnostics["origin"]);
        Assert.Equal("project-1", (string?)diagnostics["document"]!["project_id"]);
        Assert.Contains("walls into", diagnostics.ToJsonString());
        // No Revit window can be captured here: the capture says so and the report goes without one.
        Assert.Contains(diagnostics["capture_errors"]!.AsArray(), e => ((string?)e)!.StartsWith("screenshot:"));
        Assert.Equal(0, (int)stored["screenshot_bytes"]!);
    }

    [Fact]
    public async Task A_report_under_an_ended_session_is_refused_and_the_form_keeps_it_for_another_try()
    {
        var form = CaptureForm("Please add curtain walls");

        var result = await _service.Client().PostFeedbackAsync(
            _service.SessionId, "not-the-session-token", form.BeginSend(), null, CancellationToken.None);
        form.Complete(result);

        Assert.Equal(401, Assert.IsType<FeedbackUploadResult.Refused>(result).Status);
        Assert.Equal(FeedbackPhase.Failed, form.Phase);
        Assert.Equal("Your session ended. Reopen the chat", form.StatusText);
        Assert.True(form.CanSend);
        Assert.False(Directory.Exists(_service.Sessions.FeedbackFolder));
    }

    [Fact]
    public async Task A_service_that_cannot_be_reached_leaves_the_report_unsent()
    {
        var form = CaptureForm("Slow apply");
        var client = ServiceClient.Create(new AddinConfig { BaseUrl = "http://127.0.0.1:9/" }, RequestTimeouts.CreateClient(), new PendingModelRequests());

        var result = await client.PostFeedbackAsync("s", "t", form.BeginSend(), TimeSpan.FromSeconds(10), CancellationToken.None);

        Assert.IsType<FeedbackUploadResult.Unreachable>(result);
    }

    [Fact]
    public void The_Feedback_button_with_no_session_opens_the_panel_first_and_fails_with_it()
    {
        // Clearing the reverse session sends the button press down the no-session path. The press
        // fails with a message naming WPF, and App is left idle.
        App.CurrentReverseSession = null;

        var (result, message) = _session.Press(RibbonButton.Feedback);

        Assert.Equal(Result.Failed, result);
        Assert.Contains("WPF", message);
        Assert.True(_app.IsIdle);
    }
}
