/*
 * Presses the payload's ribbon commands through a PayloadSession started with a fresh App, whose
 * start ends where the WPF pane would come up. Each test checks the command's Result, the task
 * dialogs captured from standard output by DialogOutput, and what the document or App's static
 * state holds afterwards. App's statics and guard are shared by every test in the process, so this
 * class joins the non-parallel PayloadSession collection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Loader;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// The payload's commands as the loader's ribbon presses them, on stand-in documents.
/// </summary>
[Collection(nameof(PayloadSession))]
public class RibbonCommandTests : IDisposable
{
    private readonly PayloadSession _session = new();
    private readonly App _app = new();

    /// <summary>
    /// Each test gets its own session and App; Dispose stops the App before it detaches the
    /// session's event hub.
    /// </summary>
    public RibbonCommandTests() => _session.Start(_app);

    public void Dispose()
    {
        _app.Stop();
        _session.Dispose();
    }

    [Fact]
    public void Delete_views_finds_the_views_Lanlafen_AI_made_and_leaves_their_deletion_to_Revit()
    {
        var document = _session.NewDocument();
        var views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
        using (var stamping = new Transaction(document, "provision"))
        {
            stamping.Start();
            // Only the first non-template view is stamped as authored, which gives the command a
            // view of its own to find.
            FennoRaViewMark.StampViewAuthored(views[0]);
            stamping.Commit();
        }
        var before = document.AllElements.Count();
        using var dialogs = new DialogOutput();

        var (result, _) = _session.Press(RibbonButton.DeleteViews);

        // Cancelled, not Succeeded: the command stops after telling the user to delete the views
        // in Revit, and the stamp stays on the view.
        Assert.Equal(Result.Cancelled, result);
        Assert.Contains(dialogs.Dialogs, d => d.Contains("Delete the selected views directly in Revit"));
        // Nothing is deleted: the command opens no transaction.
        Assert.Equal(before, document.AllElements.Count());
        Assert.True(FennoRaViewMark.IsViewAuthored(views[0]));
    }

    [Fact]
    public void Delete_views_on_a_document_without_Lanlafen_AI_views_says_so_and_succeeds()
    {
        // A fresh document has views but none of them stamped, so the command ends with Succeeded
        // and a message rather than Cancelled.
        _session.NewDocument();
        using var dialogs = new DialogOutput();

        var (result, _) = _session.Press(RibbonButton.DeleteViews);

        Assert.Equal(Result.Succeeded, result);
        Assert.Contains(dialogs.Dialogs, d => d.Contains("No Lanlafen AI views to delete."));
    }

    [Fact]
    public void A_command_pressed_with_no_document_fails_with_its_message_and_the_payload_is_idle_again()
    {
        // No document has been made or activated in this session, so the command fails with a
        // non-empty message and the payload still returns to idle.
        var (result, message) = _session.Press(RibbonButton.DeleteViews);

        Assert.Equal(Result.Failed, result);
        Assert.NotEmpty(message);
        Assert.True(_app.IsIdle);
    }

    [Fact]
    public void About_names_the_running_build()
    {
        using var dialogs = new DialogOutput();

        var (result, _) = _session.Press(RibbonButton.About);

        Assert.Equal(Result.Succeeded, result);
        Assert.StartsWith("[TaskDialog] About Lanlafen AI: Lanlafen AI for Revit", Assert.Single(dialogs.Dialogs));
        // Payload and loader of one build show one version; the commit is in it.
        var version = RevitAddin.Core.BuildProvenance.DisplayVersion(App.InformationalVersion(typeof(App)));
        Assert.Equal(version, RevitAddin.Core.BuildProvenance.DisplayVersion(App.InformationalVersion(typeof(IPayloadHost))));
        // The version line is checked in Text, not Dialogs, because Dialogs keeps only the opening
        // "[TaskDialog]" line while Text holds the dialog's full body, newline included.
        Assert.Contains("Version " + version + "\n", dialogs.Text);
        Assert.Contains(new App().SourceCommit[..10], version);
    }

    [Fact]
    public void The_panel_that_cannot_be_shown_fails_Cowork_and_the_tour_is_not_requested()
    {
        var tours = 0;
        App.PostProductTourToWidget = () => tours++;
        // WidgetListening marks the page as listening before any press, so a count still at zero
        // after the presses shows that the failed commands posted no tour.
        App.ProductTourPush.WidgetListening();

        var cowork = _session.Press(RibbonButton.Cowork);
        var tour = _session.Press(RibbonButton.ProductTour);

        // Both commands need the pane, which PayloadSession refuses with a
        // PlatformNotSupportedException, so Cowork fails and its message names WPF.
        Assert.Equal(Result.Failed, cowork.Result);
        Assert.Contains("WPF", cowork.Message);
        Assert.Equal(Result.Failed, tour.Result);
        Assert.Equal(0, tours);
        // While the page listens, each request posts the tour.
        App.RequestProductTour();
        App.RequestProductTour();
        Assert.Equal(2, tours);
    }

    [Fact]
    public void Pause_and_Stop_on_a_stopped_guard_resume_it_without_asking()
    {
        // App.CurrentGuard is static and persists across tests, so each turn of the loop stops it
        // first; pressing Terminate or Pause on a stopped guard then resumes it without any answer
        // queued.
        var guard = App.CurrentGuard!;
        foreach (var button in new[] { RibbonButton.Terminate, RibbonButton.Pause })
        {
            guard.Stop();

            var (result, _) = _session.Press(button);

            Assert.Equal(Result.Succeeded, result);
            Assert.Equal(RevitAddin.Core.AddinRunState.Running, guard.State);
        }
    }

    [Fact]
    public void Pause_asks_first_and_the_answer_Yes_pauses_the_running_guard()
    {
        // The answer is queued before the press because the dialog is answered from the queue
        // while the command runs; the captured text records that answer as "-> Yes".
        TaskDialog.QueueAnswer(TaskDialogResult.Yes);
        using var dialogs = new DialogOutput();

        var (result, _) = _session.Press(RibbonButton.Pause);

        Assert.Equal(Result.Succeeded, result);
        Assert.Single(dialogs.Dialogs);
        Assert.Contains("-> Yes", dialogs.Text);
        Assert.True(App.CurrentGuard!.IsPaused);
        // The guard outlives the payload: the next test meets it running again.
        App.CurrentGuard.Resume();
    }
}
