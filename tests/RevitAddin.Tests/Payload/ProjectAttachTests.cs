using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Loader;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// The widget's session report binds the session's document to the service project; the
/// stamp lives in the document's storage and reads back after a save and reopen. The pane's
/// bridge requests (unbind, open project) run through the same attacher on Revit's turn.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class ProjectAttachTests : AppWithServiceTests
{
    private readonly RevitProjectAttacher _attacher;
    /// <summary>
    /// Holds the saved .rvt and template files; Dispose deletes it recursively after the base
    /// teardown.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("attach-").FullName;

    // The attacher App built for the pane, over the service client the pane signs in with.
    public ProjectAttachTests() => _attacher = App.ProjectAttacher!;

    public override void Dispose()
    {
        // These pane hooks are static on App and outlive this instance, so the ones a test sets
        // are cleared before the base teardown; otherwise the next test in the collection would
        // still call this test's handlers.
        App.RequestPaneSwitchProject = null;
        App.ReconnectRequested = null;
        base.Dispose();
        Directory.Delete(_folder, true);
    }

    private Document SessionDocument()
    {
        var document = _session.NewDocument();
        // Publishing makes the new document the session's document, the one that argument-less
        // requests such as RequestUnbind act on.
        App.PublishSessionDocument(document);
        return document;
    }

    private Document Attached(string projectId = "project-1")
    {
        var document = SessionDocument();
        // The report names the project and the session token; the stamp is read only after
        // HostGoesIdle lets the host run its pending turn.
        _attacher.ReportWidgetSession(projectId, _service.SessionToken, document);
        HostGoesIdle();
        return document;
    }

    [Fact]
    public void A_session_report_binds_the_document_and_the_stamp_reads_back_after_save_and_reopen()
    {
        var document = Attached();

        // The binding is checked both in the document's own storage and as App's current binding,
        // and the Disconnect button becomes enabled once a project is bound.
        Assert.Equal("project-1", ProjectBinding.Read(document)?.BoundProjectId);
        Assert.Equal("project-1", App.CurrentBinding?.BoundProjectId);
        Assert.True(_session.Ribbon.Enabled[RibbonButton.Disconnect]);

        var path = Path.Combine(_folder, "attached.rvt");
        document.SaveAs(path);
        // Close(false) closes without saving again, so the stamp read from the reopened copy comes
        // only from what SaveAs wrote to the file.
        Assert.True(document.Close(false));
        var reopened = _session.Ui.Application.OpenDocumentFile(path);

        var stamp = ProjectBinding.Read(reopened);
        Assert.Equal("project-1", stamp?.BoundProjectId);
        Assert.Equal(ProjectBindingState.Bound, stamp?.State);
    }

    [Fact]
    public void The_panes_unbind_request_disconnects_a_bound_document_and_the_button_follows()
    {
        var document = Attached();

        _attacher.RequestUnbind();
        HostGoesIdle();

        var stamp = ProjectBinding.Read(document);
        Assert.Equal(ProjectBindingState.Unbound, stamp?.State);
        // Unbinding flips only the state and keeps the project id on the stamp, which is what lets
        // a later reconnect find the previous project.
        Assert.Equal("project-1", stamp?.ProjectId);
        Assert.False(_session.Ribbon.Enabled[RibbonButton.Disconnect]);
    }

    [Fact]
    public void Disconnect_of_a_document_with_no_project_is_refused_with_the_users_sentence()
    {
        var document = SessionDocument();
        using var dialogs = new DialogOutput();

        _attacher.RequestUnbind();
        HostGoesIdle();

        Assert.Null(ProjectBinding.Read(document));
        // The document was never attached, so it has no stamp; the refusal is a single task dialog
        // holding the NotConnected sentence for the document's title, and the document stays
        // unstamped.
        Assert.Contains(ProjectDisconnectPrompts.NotConnected(document.Title), Assert.Single(dialogs.Dialogs));
    }

    [Fact]
    public void The_disconnect_button_asks_first_and_declining_leaves_the_document_bound()
    {
        var document = Attached();
        using var dialogs = new DialogOutput();

        // No answer is queued, so the confirmation dialog goes unaccepted; the command still
        // reports Succeeded and the stamp stays Bound.
        var (result, _) = _session.Press(RibbonButton.Disconnect);

        Assert.Equal(Result.Succeeded, result);
        Assert.Contains(ProjectDisconnectPrompts.Confirmation.Title, Assert.Single(dialogs.Dialogs));
        Assert.Equal(ProjectBindingState.Bound, ProjectBinding.Read(document)?.State);
    }

    [Fact]
    public void The_disconnect_button_answered_Yes_unbinds_the_document_and_the_button_follows()
    {
        var document = Attached();
        // The queued Yes answers the confirmation the Disconnect command shows, so the unbind runs
        // within the press and needs no HostGoesIdle.
        TaskDialog.QueueAnswer(TaskDialogResult.Yes);

        var (result, _) = _session.Press(RibbonButton.Disconnect);

        Assert.Equal(Result.Succeeded, result);
        Assert.Equal(ProjectBindingState.Unbound, ProjectBinding.Read(document)?.State);
        Assert.False(_session.Ribbon.Enabled[RibbonButton.Disconnect]);
    }

    [Fact]
    public void A_document_bound_to_another_project_is_not_rebound_and_the_pane_is_asked_to_switch_to_its_own()
    {
        var document = Attached("project-1");
        Document? switchAsked = null;
        App.RequestPaneSwitchProject = asked => switchAsked = asked;

        // A second report for project-2 on a document stamped with project-1 leaves the stamp as
        // it is and hands the document to the pane's switch hook instead.
        _attacher.ReportWidgetSession("project-2", _service.SessionToken, document);
        HostGoesIdle();

        Assert.Equal("project-1", ProjectBinding.Read(document)?.BoundProjectId);
        Assert.Same(document, switchAsked);
    }

    [Fact]
    public void The_panes_open_project_request_makes_a_project_document_for_it_from_the_default_template()
    {
        var template = Path.Combine(_folder, "default.rte");
        var seed = _session.Ui.Application.NewProjectDocument(UnitSystem.Metric);
        seed.SaveAs(template);
        seed.Close(false);
        // The open-project request builds its document from the application's default template, so
        // a saved seed project is set as that template.
        _session.Ui.Application.DefaultProjectTemplate = template;
        Document? switchAsked = null;
        App.RequestPaneSwitchProject = asked => switchAsked = asked;

        _attacher.RequestOpenProject("project-7", "Tower / North");
        HostGoesIdle();

        var opened = _session.Ui.ActiveUIDocument!.Document;
        Assert.Same(opened, switchAsked);
        // The project name "Tower / North" comes out as the file name "Tower North.rvt".
        Assert.EndsWith("Tower North.rvt", opened.PathName);
        // The new document's key is remembered against project-7 in App.ProjectMemory, so
        // resolving that key gives the project the pane should open.
        Assert.Equal("project-7", App.ProjectMemory.Resolve(RevitDocumentKeys.KeyFor(opened, _session.Logger), null));
        File.Delete(opened.PathName);
    }
}
