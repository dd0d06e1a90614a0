/*
 * Asks the user a Yes/No question in a Revit task dialog before an operation-control action goes
 * ahead.
 */
using Autodesk.Revit.UI;
using RevitAddin.Core;

namespace RevitAddin;

internal static class OperationConfirmationDialog
{
    public static bool Confirm(OperationControlAction action)
    {
        var prompt = OperationControlPrompts.Confirmation(action);
        // An action that has no confirmation prompt is allowed without asking.
        return prompt is null || Confirm(prompt.Value);
    }

    public static bool Confirm(OperationConfirmation prompt)
    {
        var dialog = new TaskDialog(prompt.Title)
        {
            MainInstruction = prompt.Title,
            MainContent = prompt.Message,
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
            DefaultButton = TaskDialogResult.No,
        };
        // Only Yes counts as consent, and No is preselected.
        return dialog.Show() == TaskDialogResult.Yes;
    }
}
