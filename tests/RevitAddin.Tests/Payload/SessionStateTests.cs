/*
 * Each test starts a payload session with its own App and checks what the running App keeps:
 * events logged through Serilog's static Log reach both the host's log lines and the feedback
 * ring, Stop detaches the feedback sink, and saves update the saved-state table and the pane
 * callback.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// What the running payload keeps of the session beneath the pane: the recent log a feedback
/// report carries and whether each document differs from its saved file.
/// </summary>
[Collection(nameof(PayloadSession))]
public class SessionStateTests : IDisposable
{
    private readonly PayloadSession _session = new();
    private readonly App _app = new();

    public SessionStateTests() => _session.Start(_app);

    public void Dispose()
    {
        _app.Stop();
        _session.Dispose();
    }

    [Fact]
    public void The_payload_log_reaches_the_host_log_and_the_recent_events_a_feedback_report_carries()
    {
        Log.Information("[apply] wrote {Count} walls into {Title}", 3, "Tower");

        // Serilog's default rendering quotes string properties, hence "Tower" in quotes in the
        // expected line.
        Assert.Contains("[apply] wrote 3 walls into \"Tower\"", _session.LogLines.Lines);
        var captured = FeedbackLogSink.RingOf(App.FeedbackLog).Snapshot();
        // The ring keeps the unrendered message template, so the entry is matched on the template.
        var entry = Assert.Single(captured, e => e.Detailed.Template == "[apply] wrote {Count} walls into {Title}");
        Assert.Equal("Information", entry.Detailed.Level);
    }

    [Fact]
    public void After_Stop_the_payload_log_no_longer_feeds_the_feedback_events()
    {
        // The App is restarted at the end so that Dispose's Stop still meets a running App.
        _app.Stop();
        var before = FeedbackLogSink.RingOf(App.FeedbackLog).Snapshot().Count;

        Log.Information("after stop");

        Assert.Equal(before, FeedbackLogSink.RingOf(App.FeedbackLog).Snapshot().Count);
        _session.Start(_app);
    }

    [Fact]
    public void A_save_is_read_into_the_documents_saved_state_and_the_pane_is_told_once_per_change()
    {
        var document = _session.NewDocument();
        var told = new List<string>();
        App.PaneDocumentSavedStateChanged = told.Add;
        var folder = Directory.CreateTempSubdirectory("payload-").FullName;

        // Two saves happen here, yet the single entry in told shows the pane heard of the change
        // once.
        document.SaveAs(Path.Combine(folder, "House.rvt"));
        document.Save();

        var key = Assert.Single(told);
        Assert.Equal(DocumentSaveState.SavedLocally, App.DocumentSavedStates.Read(key).State);
    }
}
