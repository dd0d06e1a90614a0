using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Holds Revit's dialogs closed for the duration of one library-load
/// guard: while subscribed, every dialog Revit shows is answered
/// instead of stalling the callback until someone closes it.
/// Scoped so the normal load path keeps Revit's own handling.
/// </summary>
internal sealed class RevitDialogCancelGuard : ILibraryLoadGuard, IDisposable
{
    private readonly UIApplication _app;
    private readonly ILogger _log;
    private readonly string _context;
    private readonly EventHandler<DialogBoxShowingEventArgs> _handler;

    public string CanceledDialogId { get; private set; }
    public int CanceledCount { get; private set; }

    public RevitDialogCancelGuard(UIApplication app, ILogger log, string context)
    {
        _app = app;
        _log = log;
        _context = context;
        // The delegate is kept so Dispose removes the same handler that was added here.
        _handler = Cancel;
        // Subscribing starts as soon as the guard is built, and every dialog is answered until
        // Dispose runs.
        app.DialogBoxShowing += _handler;
    }

    public void Dispose() => _app.DialogBoxShowing -= _handler;

    private void Cancel(object sender, DialogBoxShowingEventArgs e)
    {
        // A task dialog is answered 2, falling back to 1 when that result
        // is refused; any other dialog is answered 1. OverrideResult
        // reports whether the result was accepted, and DialogId can be
        // empty, in which case the dialog logs as "(unnamed)".
        var overridden = e is TaskDialogShowingEventArgs
            ? e.OverrideResult(2) || e.OverrideResult(1)
            : e.OverrideResult(1);
        var dialogId = string.IsNullOrEmpty(e.DialogId) ? "(unnamed)" : e.DialogId;
        // Only the most recent dialog id is kept; CanceledCount counts every dialog answered while
        // subscribed.
        CanceledDialogId = dialogId;
        CanceledCount++;
        _log.Warning("{Context}: canceling Revit dialog '{Dialog}' (override accepted: {Accepted})",
            _context, dialogId, overridden);
    }
}
