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

    /// <summary>Disconnect is offered only while the attached document is bound to a project.</summary>
    public static void RefreshDisconnectButton(ProjectBindingData? binding) =>
        Host?.Ribbon.Update(RibbonButton.Disconnect, ButtonText(RibbonButton.Disconnect), ButtonToolTip(RibbonButton.Disconnect),
            enabled: binding is { State: ProjectBindingState.Bound }, visible: true);

    public static void RefreshDisconnectButtonFor(Document document) =>
        RefreshDisconnectButton(ProjectBinding.ReadForDisplay(document, Log.Logger));

    static partial void OnSessionDocumentChanged(DocumentChangedEventArgs e)
    {
        // Only an undo or redo that replayed the binding stamp concerns the pane.
        if (ProjectBinding.StampUndoneOrRedoneIn(e) is { } document) PaneStampUndoneOrRedone?.Invoke(document);
    }
}
