/*
 * Makes sure the authoring pane is open, then asks App to open the feedback page with the Ribbon
 * origin.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core.Wire;

namespace RevitAddin;

/// <summary>Opens the authoring panel straight onto its feedback page.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class FeedbackCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        App.CurrentUiApp = commandData.Application;
        if (App.CurrentReverseSession is null)
        {
            // The pane is opened only when there is no reverse session, and a failed open returns
            // its result before feedback is requested.
            var opened = new OpenPanelCommand().Execute(commandData, ref message, elements);
            if (opened is not Result.Succeeded) return opened;
        }
        App.OpenFeedback(FeedbackClientDiagnosticsOrigin.Ribbon, null);
        return Result.Succeeded;
    }
}
