// Stand-in for Revit's API (Autodesk.Revit.UI.Events): the host is about to show a task dialog (a dialog
// with numbered buttons); a handler may answer it as any other dialog.
namespace Autodesk.Revit.UI.Events;

public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
{
    public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId, message)
    {
    }
}
