/*
 * Collects the ids of every non-template view in the active document that
 * FennoRaViewMark.IsViewAuthored accepts, then only reports back. When none match, it shows a
 * notice and succeeds. Otherwise it directs the user to Revit's own deletion and deletes nothing.
 */
using System.Linq;
using RevitAddin.Core.Wire;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAddin;

/// <summary>
/// Toolbar affordance for Lanlafen AI views: it finds them, but leaves their deletion
/// to Revit's own command.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DeleteFennoRaViewsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var views = new FilteredElementCollector(uiDoc.Document)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(v => !v.IsTemplate && FennoRaViewMark.IsViewAuthored(v))
            .Select(v => v.Id)
            .ToList();
        if (views.Count == 0)
        {
            TaskDialog.Show("Lanlafen AI", "No Lanlafen AI views to delete.");
            return Result.Succeeded;
        }

        TaskDialog.Show("Lanlafen AI", "Lanlafen AI cannot yet verify the dependent annotations and view content that deletion would remove. Delete the selected views directly in Revit to review their native deletion behavior.");
        // Cancelled signals that the command ended without changing the model.
        return Result.Cancelled;
    }
}
