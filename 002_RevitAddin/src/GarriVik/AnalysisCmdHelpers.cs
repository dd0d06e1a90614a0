using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UIComponents;

namespace GarriVik
{
    /// <summary>
    /// Messages and unit lookup shared by the quality analysis and tessellate commands.
    /// </summary>
    internal static class AnalysisCmdHelpers
    {
        /// <summary>
        /// Metric documents get millimetre colour maps, imperial ones inch colour maps.
        /// </summary>
        public static ColorMapUnits GetUnitSystem(Document doc)
        {
            return doc.DisplayUnitSystem == UnitSystem.Metric ? ColorMapUnits.Millimeters : ColorMapUnits.Inches;
        }

        public static void RaiseNoSelectionError()
        {
            var dlg = new TaskDialog("No Selection");
            dlg.MainInstruction = "Select the model elements to compare with the point cloud.";
            dlg.MainContent = "The analysis uses the geometry of the selected elements. Select one or more elements and run the command again.";
            dlg.CommonButtons = TaskDialogCommonButtons.Ok;
            dlg.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            dlg.Show();
        }

        public static void RaiseNoPointCloudRendererError()
        {
            var dlg = new TaskDialog("Unsupported View");
            dlg.MainInstruction = "A point cloud view is required for the analysis.";
            dlg.MainContent = "Open a view that shows Quabevel point clouds and run the command again.";
            dlg.CommonButtons = TaskDialogCommonButtons.Ok;
            dlg.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            dlg.Show();
        }

        public static void RaiseTessellationFailedError(UIDocument uiDoc, TessellateResult result)
        {
            var dlg = new TaskDialog("Tessellation Failed");
            dlg.MainInstruction = "No mesh could be created from the selection.";
            dlg.MainContent = $"Reason: {result.Reason}.";
            if (result.FailedElements.Count > 0)
                dlg.ExpandedContent = string.Join("\n", result.FailedElements.Select(f => $"{f.Item1}: {f.Item2}"));
            dlg.CommonButtons = TaskDialogCommonButtons.Ok;
            dlg.MainIcon = TaskDialogIcon.TaskDialogIconError;
            dlg.Show();
        }

        /// <summary>
        /// Some elements gave no mesh; they are named so the user can check them.
        /// </summary>
        public static void RaiseTessellationWarning(UIDocument uiDoc, Autodesk.Revit.UI.Selection.Selection selection, TessellateResult result)
        {
            var dlg = new TaskDialog("Tessellation Incomplete");
            dlg.MainInstruction = $"{result.FailedElements.Count} of the selected elements gave no mesh.";
            dlg.MainContent = $"{result.SuccessfulElements.Count} elements were tessellated, {result.IgnoredElements.Count} were left out.";
            dlg.ExpandedContent = string.Join("\n", result.FailedElements.Select(f => $"{f.Item1}: {f.Item2}"));
            dlg.CommonButtons = TaskDialogCommonButtons.Ok;
            dlg.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            dlg.Show();
        }
    }
}
