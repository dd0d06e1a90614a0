using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Loader;

namespace RevitAddin;

/// <summary>Feedback: the report window over what the session captured, and its ribbon button.</summary>
public sealed partial class App
{
    private static FeedbackWindow? _feedbackWindow;

    static partial void BindFeedbackCommands(Dictionary<RibbonButton, IExternalCommand> commands) =>
        commands[RibbonButton.Feedback] = new FeedbackCommand();

    /// <summary>
    /// Opens the feedback window over a capture of the session as it is now (host, document, last
    /// operation, recent log, screenshot), prefilled with <paramref name="prefill"/>. An open
    /// window is brought forward instead.
    /// </summary>
    public static void OpenFeedback(FeedbackClientDiagnosticsOrigin origin, string? prefill)
    {
        if (_feedbackWindow is { } open)
        {
            open.Activate();
            return;
        }
        var session = CurrentReverseSession;
        var document = CurrentUiApp is { } app ? ResolveActiveDocument(app) : CurrentDocument;
        var snapshot = RevitFeedbackCapture.Capture(
            origin, document, CurrentBinding?.BoundProjectId, CurrentGuard!, FeedbackLogSink.RingOf(FeedbackLog), RevitMainWindowHandle);
        var window = new FeedbackWindow(new FeedbackForm(snapshot, prefill ?? "", session is not null), session!, RevitMainWindowHandle);
        window.Closed += () => _feedbackWindow = null;
        _feedbackWindow = window;
        window.Show();
    }
}
