using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Loader;

namespace RevitAddin;

/// <summary>The session's operation guard and the buttons that act on it (Pause, Stop).</summary>
public sealed partial class App
{
    /// <summary>
    /// The guard every apply and read pass runs under; the Pause and Stop buttons act on it. Null
    /// while no session has started one.
    /// </summary>
    public static OperationGuard? CurrentGuard { get; internal set; }

    static partial void BindOperationCommands(Dictionary<RibbonButton, IExternalCommand> commands)
    {
        CurrentGuard ??= new OperationGuard();
        CurrentGuard.StateChanged -= OnGuardResumed;
        CurrentGuard.StateChanged += OnGuardResumed;
        commands[RibbonButton.Pause] = new OperationPauseCommand();
        commands[RibbonButton.Terminate] = new OperationControlCommand();
    }

    /// <summary>
    /// Resume (Apply Changes after a Stop) is the person's go-ahead for the latest design: it
    /// authorizes new changes in the session's document through the attacher, as a sent request does, so a design parked
    /// under the authorization the stopped pass's rollback left applies again.
    /// </summary>
    private static void OnGuardResumed(OperationGuardTransition transition)
    {
        if (!transition.IsResume || CurrentDocument is not { IsValidObject: true } document) return;
        ProjectAttacher?.AuthorizeNewChanges(document, RevitDocumentWriteGuard.CaptureAuthorization(document));
    }

    /// <summary>The Stop button's confirmed stop: the guard stops every operation it runs.</summary>
    public static void HardStop() => CurrentGuard?.Stop();
}
