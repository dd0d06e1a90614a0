using Autodesk.Revit.UI.Events;

namespace RevitAddin;

/// <summary>
/// Revit's own text for a dialog raised during the apply callback.
/// This adapter copies the properties callers read rather than
/// retaining the live event object.
/// </summary>
internal static class RevitDialogShown
{
    /// <summary>
    /// The raised dialog's text and, for a Revit message box, its
    /// <c>DialogType</c>; for a task dialog the type is null, and both
    /// are null when the argument is neither kind.
    /// </summary>
    public static (string Message, int? Type) Read(DialogBoxShowingEventArgs args) =>
        args is TaskDialogShowingEventArgs task
            ? (task.Message, null)
            : args is MessageBoxShowingEventArgs box
                ? (box.Message, box.DialogType)
                : ((string)null, (int?)null);
}
