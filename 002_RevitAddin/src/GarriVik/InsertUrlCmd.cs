/*
 * Inserts a point cloud from a URL. Execute shows the insert URL dialog and offers the
 * relative-to-last-placed option only when the document already has a point cloud instance. It
 * then passes the dialog's single result to the app's InsertPointClouds. A dismissed dialog
 * returns Cancelled, and an insert that reports failure or any exception returns Failed without
 * showing a message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;
using System.Collections.Generic;
using System.Linq;
using UIComponents;
using UIComponents.Dialogs;

namespace GarriVik
{
    [Transaction(TransactionMode.Manual)]
    public class InsertUrlCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var insertUrlDialog = new InsertUrlDialog { DialogMode = InsertUrlDialogMode.Normal };
            try
            {
                var pointClouds = from Element el in 
                        new FilteredElementCollector(commandData.Application.ActiveUIDocument.Document)
                        .OfClass(typeof(PointCloudInstance))
                        select el as PointCloudInstance;
                insertUrlDialog.ShowInsertModeOriginToLastPlaced = pointClouds.Any();


                // ShowDialog returns a nullable bool, so both false and null count as a cancel.
                if(insertUrlDialog.ShowDialog() != true)
                {
                    return Result.Cancelled;
                }
                var success = PointStreamApp.Instance.InsertPointClouds(commandData.Application, new List<InsertResultType>() { insertUrlDialog.InsertResult});
                if (success.Item1)
                {
                    return Result.Succeeded;
                }
            }
            catch
            {
                return Result.Failed;
            }
            return Result.Failed;
        }
    }
}
