using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Loader;
using Serilog;

namespace RevitAddin;

/// <summary>The active document's project binding and the Disconnect button that follows it.</summary>
public sealed partial class App
{
    /// <summary>The user's standing request to reconnect a disconnected document; null when none.</summary>
    public static ReconnectRequest? ReconnectRequested { get; set; }

    /// <summary>The pane's switch to a document's project (the page asks again for it); null while no pane listens.</summary>
    public static Action<Document?>? RequestPaneSwitchProject { get; set; }

    /// <summary>The pane's close of a project's session; null while no pane listens.</summary>
    public static Action<string>? RequestPaneCloseProject { get; set; }

    // The pane's answers to the attacher, one slot each, filled by the newest pane (null: no pane listens).
    public static Action<Document>? RequestPaneReattach { get; set; }
    public static Action? RequestPaneImportOffer { get; set; }
    public static Action<Document>? RequestPaneCentralRecheck { get; set; }
    public static Action<ProjectBindingData?>? RequestPaneEndSessionForReconnectCard { get; set; }
    public static Action<Document>? RequestPaneBindingResync { get; set; }
    public static Action<string?>? RequestPaneClaimConflict { get; set; }
    public static Action<HostDocumentReleaseNotice>? RequestPaneHostDocumentReleaseNotice { get; set; }

    static partial void BindProjectCommands(Dictionary<RibbonButton, IExternalCommand> commands) =>
        commands[RibbonButton.Disconnect] = new DisconnectProjectCommand();

    /// <summary>
    /// Disconnects the active document from its project: its stamp turns disconnected (kept once
    /// the document is saved) and the Disconnect button follows. A document that is not connected
    /// throws with the sentence the user sees.
    /// </summary>
    public static void DisconnectActiveDocument(UIApplication app)
    {
        var document = ResolveActiveDocument(app)
                       ?? throw new InvalidOperationException("Open a project to disconnect it from Lanlafen AI.");
        var disconnected = ProjectBinding.Disconnect(document, DateTimeOffset.UtcNow);
        CurrentBinding = disconnected;
        RefreshDisconnectButton(disconnected);
        Log.Information("[project] {Title} disconnected from its project", document.Title);
    }

    /// <summary>
    /// Asks to reconnect the active, disconnected document (or one whose stored state cannot be read,
    /// by recovering it) to <paramref name="target"/>: the
    /// request stands until a session it admits binds the document, and the pane asks the page
    /// for that project. Any other document throws with the user's sentence.
    /// </summary>
    public static void ReconnectActiveDocument(UIApplication app, ReconnectTarget target)
    {
        var document = ResolveActiveDocument(app)
                       ?? throw new InvalidOperationException("Open a project to reconnect it to Lanlafen AI.");
        ReconnectRequested = ProjectBinding.ReconnectRequestFor(document, target, Log.Logger);
        Log.Information("[project] {Title}: reconnect to the {Target} project requested", document.Title, target);
        RequestPaneSwitchProject?.Invoke(document);
    }

    /// <summary>Disconnect is offered only while the attached document is bound to a project.</summary>
    public static void RefreshDisconnectButton(ProjectBindingData? binding) =>
        Host?.Ribbon.Update(RibbonButton.Disconnect, ButtonText(RibbonButton.Disconnect), ButtonToolTip(RibbonButton.Disconnect),
            enabled: binding is { State: ProjectBindingState.Bound }, visible: true);

    /// <summary>The document's stamp, as it reads now, becomes the session's binding and the Disconnect button follows it.</summary>
    public static void PublishProjectStamp(Document document)
    {
        CurrentBinding = ProjectBinding.ReadForDisplay(document, Log.Logger);
        RefreshDisconnectButton(CurrentBinding);
    }

    public static void RefreshDisconnectButtonFor(Document document) =>
        RefreshDisconnectButton(ProjectBinding.ReadForDisplay(document, Log.Logger));

    static partial void OnSessionDocumentChanged(DocumentChangedEventArgs e)
    {
        // Only an undo or redo that replayed the binding stamp concerns the pane.
        if (ProjectBinding.StampUndoneOrRedoneIn(e) is { } document) PaneStampUndoneOrRedone?.Invoke(document);
    }
}
