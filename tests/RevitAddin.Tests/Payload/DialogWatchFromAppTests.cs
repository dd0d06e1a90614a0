using Autodesk.Revit.UI.Events;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// The running payload's dialog watch: App times a dialog Revit shows from the host's
/// DialogBoxShowing and closes it when Revit goes idle again.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class DialogWatchFromAppTests : IDisposable
{
    private readonly PayloadSession _session = new();
    private readonly App _app = new();

    public DialogWatchFromAppTests() => _session.Start(_app);

    public void Dispose()
    {
        _app.Stop();
        _session.Dispose();
    }

    [Fact]
    public void A_dialog_Revit_shows_is_watched_until_Revit_is_idle_again()
    {
        _session.Ui.RaiseDialogBoxShowing(new TaskDialogShowingEventArgs("TaskDialog_Save_File", "Save the changes?"));

        Assert.Equal("TaskDialog_Save_File", App.DialogWatch.BlockingDialogId);
        _session.Ui.RaiseIdling();

        Assert.Null(App.DialogWatch.BlockingDialogId);
        Assert.Contains(_session.LogLines.Lines, line => line.Contains("TaskDialog_Save_File") && line.Contains("held Revit"));
    }
}
