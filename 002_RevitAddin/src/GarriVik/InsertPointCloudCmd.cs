/*
 * Runs the interactive point cloud insert. Execute shows the main window as a modal child of
 * Revit. If the user confirms, it runs the license check and inserts the chosen point clouds
 * through the app singleton. The option to place relative to the last placed cloud is offered only
 * when the document already holds a point cloud instance. A failed insert is reported through
 * RaiseInsertError, and any exception is logged and returns Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;
using Logging;
using System;
using System.Linq;
using System.Windows.Interop;
using UIComponents;
using UIComponents.Dialogs;

namespace GarriVik
{
    [Transaction(TransactionMode.Manual)]
    public class InsertPointCloudCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                MainWindow mainUI = new MainWindow();

                var pointClouds = from Element el in
                        new FilteredElementCollector(commandData.Application.ActiveUIDocument.Document)
                        .OfClass(typeof(PointCloudInstance))
                                  select el as PointCloudInstance;
                mainUI.Model.EnableInsertModeOriginToLastPlaced = pointClouds.Count() > 0;


                // Making Revit's main window the owner keeps the modal window tied to Revit.
                var wih = new WindowInteropHelper(mainUI);
                wih.Owner = commandData.Application.MainWindowHandle;
                mainUI.ShowDialog();
                // insert point cloud if needed
                var success = (true, string.Empty);
                if (mainUI.DialogResult ?? false)
                {
                    // The license check runs with its argument set to true before every confirmed
                    // insert.
                    PointStreamApp.Instance.LicensedProduct.RunLicenseCheck(true);
                    success = PointStreamApp.Instance.InsertPointClouds(commandData.Application, mainUI.Model.Result);
                }

                // return the result
                if (success.Item1)
                {
                    return Result.Succeeded;
                }
                else
                {
                    RaiseInsertError(success.Item2);
                    return Result.Failed;
                }
            }
            catch (Exception ex)
            {
                LoggingSentry.CaptureExceptionAndMessage(ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The expanded section is shown only when expandedContent is non-empty.
        /// </summary>
        internal static void RaiseInsertError(string msg, string expandedContent="")
        {
            TaskDialog dlg = new TaskDialog("Insert Point Cloud Error");
            dlg.MainInstruction = "The point cloud could not be inserted.";
            dlg.MainContent = msg;
            if (!string.IsNullOrEmpty(expandedContent))
                dlg.ExpandedContent = expandedContent;
            dlg.CommonButtons = TaskDialogCommonButtons.Ok;
            dlg.MainIcon = TaskDialogIcon.TaskDialogIconError;
            dlg.Show();
        }
    }
}
