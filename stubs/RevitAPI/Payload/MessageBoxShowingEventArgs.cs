// Stand-in for Revit's API (Autodesk.Revit.UI.Events): the host is about to show a message box; its DialogType is the Win32 MB_* style the box was raised with.
namespace Autodesk.Revit.UI.Events;

public partial class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
{
    public MessageBoxShowingEventArgs(string dialogId, string message, int dialogType) : base(dialogId, message) =>
        DialogType = dialogType;

    public int DialogType { get; }
}
