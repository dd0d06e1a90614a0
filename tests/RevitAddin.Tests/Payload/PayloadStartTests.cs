using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Loader;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// The payload's entry as the loader runs it: created by its name from the payload assembly,
/// started with the loader's surface, stopped again.
/// </summary>
[Collection(nameof(PayloadSession))]
public class PayloadStartTests
{
    private static IPayload CreateAsTheLoaderDoes() =>
        (IPayload)Activator.CreateInstance(typeof(App).Assembly.GetType("RevitAddin.App", throwOnError: true)!)!;

    [Fact]
    public void Start_binds_the_ribbon_buttons_and_the_pace_and_forwards_events_until_Stop()
    {
        using var session = new PayloadSession();
        var payload = CreateAsTheLoaderDoes();

        session.Start(payload);
        Assert.Same(session, App.Host);
        Assert.Equal("2025", App.RevitVersion);
        Assert.Equal("Lanlafen AI", payload.Label);
        Assert.NotEmpty(payload.SourceCommit);
        // Every button the loader builds is bound to its command; each bound one is enabled (the
        // loader builds them disabled), but Disconnect, while no project is bound.
        Assert.Equal(Enum.GetValues<RibbonButton>().ToHashSet(), session.Ribbon.Bound.Keys.ToHashSet());
        Assert.All(session.Ribbon.Bound.Keys, button => Assert.Equal(button != RibbonButton.Disconnect, session.Ribbon.Enabled[button]));
        Assert.NotNull(session.Ribbon.Pace);
        Assert.True(payload.IsIdle);

        // The loader's forwarded DocumentOpened reaches the handler the pane registered.
        var opened = new List<string>();
        App.PaneDocumentOpened = (_, e) => opened.Add(e.Document.Title);
        var path = Path.Combine(Directory.CreateTempSubdirectory("payload-").FullName, "Opened.rvt");
        var made = session.NewDocument();
        made.SaveAs(path);
        made.Close(false);
        session.Ui.Application.OpenDocumentFile(path);
        Assert.Equal(["Opened"], opened);

        payload.Stop();
        Assert.Null(App.Host);
        Assert.Null(App.PaneDocumentOpened);
        session.Ribbon.Unbind();
        Assert.Empty(session.Ribbon.Bound);
        Assert.Contains(session.LogLines.Lines, line => line.Contains("Lanlafen AI") && line.Contains("stopped"));
    }

    [Fact]
    public void Start_builds_what_the_pane_is_handed_before_the_pane_and_the_attacher_takes_a_reopened_document()
    {
        using var session = new PayloadSession();
        var payload = CreateAsTheLoaderDoes();
        var path = Path.Combine(Directory.CreateTempSubdirectory("payload-").FullName, "Reopened.rvt");
        var made = session.NewDocument();
        made.SaveAs(path);
        made.Close(false);

        session.Start(payload);
        try
        {
            Assert.NotNull(App.HighlightApplier);
            Assert.NotNull(App.Busy);
            Assert.NotNull(App.ProjectAttacher);
            Assert.NotNull(App.FamilyQueries?.DrawingActivity);

            var reopened = session.Ui.OpenAndActivateDocument(path).Document;
            ExternalEvent.RunPending(session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}"));

            // The open is flagged as an arrival, and the attacher, subscribed at Start, makes it the session's document.
            Assert.True(RevitDocumentWriteGuard.OpenWasObserved(reopened));
            Assert.Same(reopened, App.CurrentDocument);
        }
        finally
        {
            payload.Stop();
        }
        Assert.Null(App.ProjectAttacher);
    }

    [Fact]
    public void The_session_document_closing_is_let_go_and_the_pane_hears_of_it()
    {
        using var session = new PayloadSession();
        var payload = CreateAsTheLoaderDoes();
        session.Start(payload);
        try
        {
            var document = session.NewDocument();
            App.PublishSessionDocument(document);
            Document? closing = null;
            App.PaneDocumentClosing = d => closing = d;

            Assert.Same(document, App.ResolveActiveDocument(session.Ui));
            document.Close(false);

            Assert.Same(document, closing);
            Assert.Null(App.CurrentDocument);
        }
        finally
        {
            payload.Stop();
        }
    }

    [Fact]
    public void Stop_while_a_command_runs_leaves_the_payload_busy_until_the_command_returns()
    {
        using var session = new PayloadSession();
        var payload = CreateAsTheLoaderDoes();
        session.Start(payload);
        bool? idleDuringCommand = null;
        // The About dialog is shown from inside the command: the loader stops the payload then.
        using var dialogs = new DialogOutput(line =>
        {
            if (!line.Contains("About Lanlafen AI") || idleDuringCommand is not null) return;
            payload.Stop();
            idleDuringCommand = payload.IsIdle;
        });

        var (result, _) = session.Press(RibbonButton.About);

        Assert.Equal(Result.Succeeded, result);
        Assert.False(idleDuringCommand);
        Assert.True(payload.IsIdle);
    }
}
