/*
 * Records the UIApplication and Revit's main window handle on App, then shows the dockable pane
 * registered under App.PaneHost.Id. The feedback and product tour commands call Execute directly
 * to make sure the pane is open.
 */
using System;
using RevitAddin.Core;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Serilog;

namespace RevitAddin;

[Transaction(TransactionMode.Manual)]
public sealed class OpenPanelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        try
        {
            App.CurrentUiApp = commandData.Application;
            // Windows the add-in opens later are owned by Revit's main window.
            App.RevitMainWindowHandle = commandData.Application.MainWindowHandle;
            var pane = commandData.Application.GetDockablePane(App.PaneHost.Id);
            pane.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            Log.Error(ex, "Failed to show authoring pane");
            return Result.Failed;
        }
    }
}
