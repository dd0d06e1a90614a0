/*
 * An external command that switches the add-in between running and stopped. It resumes a stopped
 * guard straight away, and otherwise asks for confirmation before a hard stop.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;

namespace RevitAddin;

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class OperationControlCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var guard = App.CurrentGuard;
        if (IsTerminalHold(guard))
        {
            // Resuming needs no prompt. Any other state, including having no guard at all, falls
            // through to the stop confirmation.
            guard.Resume();
            return Result.Succeeded;
        }

        if (OperationConfirmationDialog.Confirm(OperationControlAction.Stop))
            App.HardStop();

        return Result.Succeeded;
    }

    private static bool IsTerminalHold(OperationGuard? guard)
    {
        return guard is not null && guard.State == AddinRunState.Stopped;
    }
}
