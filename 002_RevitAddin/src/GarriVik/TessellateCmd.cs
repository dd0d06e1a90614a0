/*
 * Tessellates the currently selected elements of the active document into a mesh and lets the user
 * save it as a .glb file. A cancelled tessellation ends quietly with Succeeded. A failed one is
 * reported and returns Failed. Partial failures raise a warning but the mesh is still offered for
 * saving.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;
using Logging;

namespace GarriVik;

[Transaction(TransactionMode.ReadOnly)]
class TessellateCmd: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (doc == null)
            {
                message = "No active document found.";
                return Result.Failed;
            }
            var selection = uiDoc?.Selection;
            // An empty or invalidated selection stops the command before any tessellation work
            // starts.
            if (selection == null || !selection.IsValidObject || selection.GetElementIds().Count == 0)
            {
                AnalysisCmdHelpers.RaiseNoSelectionError();
                return Result.Failed;
            }

            var tessellator = new Tessellator();
            var result = tessellator.TessellateSelection(doc, selection);
            // User cancellation is checked before Failed, so a cancelled run never shows the
            // failure error.
            if (result.UserCancelled)
            {
                return Result.Succeeded;
            }
            if (result.Failed)
            {
                AnalysisCmdHelpers.RaiseTessellationFailedError(uiDoc, result);
                return Result.Failed;
            }
            // Some elements failing does not stop the export; the warning is shown and the
            // remaining mesh is still saved.
            if (result.FailedElements.Count > 0)
            {
                AnalysisCmdHelpers.RaiseTessellationWarning(uiDoc, selection, result);
            }

            // AddExtension with DefaultExt means a name typed without an extension is saved as
            // name.glb, and OverwritePrompt asks before replacing an existing file.
            var save = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "mesh",
                DefaultExt = ".glb",
                AddExtension = true,
                OverwritePrompt = true,
                Title = "Save As",
            };
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as cancel; declining to save still returns Succeeded.
            if (save.ShowDialog() == true)
            {
                result.Mesh.saveAsGlb(save.FileName);
            }            

            return Result.Succeeded;
        }
        catch (Exception ex) 
        {
            LoggingSentry.CaptureExceptionAndMessage(ex);
            return Result.Failed;
        }
    }
}
