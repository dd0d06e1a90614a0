// Stand-in for Revit's API (Autodesk.Revit.UI.Events): the host is about to show a dialog; a handler may answer it.
namespace Autodesk.Revit.UI.Events;

public partial class DialogBoxShowingEventArgs : EventArgs
{
    public DialogBoxShowingEventArgs(string dialogId, string message)
    {
        DialogId = dialogId;
        Message = message;
    }

    public string DialogId { get; }

    public string Message { get; }

    /// <summary>The result a handler chose, or null when the dialog is shown to the user.</summary>
    public int? OverriddenResult { get; private set; }

    public bool OverrideResult(int resultCode)
    {
        OverriddenResult = resultCode;
        return true;
    }
}
