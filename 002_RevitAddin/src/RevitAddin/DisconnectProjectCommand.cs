using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// An explicit command, not a quiet action: disconnecting asks for confirmation
/// first, and declining it ends the command without an error.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DisconnectProjectCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Declining returns Succeeded, so nothing is disconnected and no error is shown.
        if (!OperationConfirmationDialog.Confirm(ProjectDisconnectPrompts.Confirmation)) return Result.Succeeded;
        try
        {
            App.DisconnectActiveDocument(commandData.Application);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Revit shows this message for a Failed result. The full exception goes only to the
            // log.
            message = ex.Message;
            Log.Error(ex, "Disconnect Project failed");
            return Result.Failed;
        }
    }
}
