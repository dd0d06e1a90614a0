/*
 * Saves the active panorama view's settings as a view template. Execute checks that the active
 * view is a 3D view the add-in has registered as a panorama view. If it is not, Execute shows an
 * information dialog and still returns Succeeded. Otherwise, inside one transaction, it snapshots
 * the view's properties and applies that snapshot's template parameters back onto the view, then
 * records the event. Any exception is logged and yields Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;
using System;


namespace GarriVik
{
    [Transaction(TransactionMode.Manual)]
    class CreatePanoViewTemplate : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {   
                // check view type
                var doc = commandData?.Application?.ActiveUIDocument?.Document;
                if (doc == null)
                    return Result.Failed;

                var panoramicView = commandData?.Application?.ActiveUIDocument?.ActiveView as View3D;
                
                DocumentData docData = null;
                // When the active view is not a View3D, the lookup is skipped and docData stays
                // null, so the next check shows the information dialog instead of failing.
                if (panoramicView != null && !PointStreamApp.Instance.m_docData.TryGetValue(doc, out docData))
                    return Result.Failed;

                if (docData == null || !docData.m_panoramicViews.ContainsKey(panoramicView.Id))
                {
                    RaiseNoPanoViewMessage();

                    // Being outside a pano view is treated as a handled case, not as a failure.
                    return Result.Succeeded;
                }

                // The snapshot and the apply run inside one transaction because the command uses
                // manual transaction mode and both steps can change the document.
                using (Transaction t = new Transaction(doc, "Create Pano View Template"))
                {
                    t.Start();
                    var panoViewPropertiesBackup = PanoViewProperties.CreateFromCurrentView(panoramicView);
                    panoramicView.ApplyViewTemplateParameters(panoViewPropertiesBackup.ViewTemplate);
                    t.Commit();
                }
                TrackedEventsRevit.PanoViewTemplateCreated("Local", "Success");
                return Result.Succeeded;


            }
            catch (Exception ex)
            {
                LoggingSentry.CaptureExceptionAndMessage(ex);
                return Result.Failed;
            }

        }
        static void RaiseNoPanoViewMessage()
        {
            // The information dialog only explains the command; it changes nothing.
            TaskDialog dlg = new TaskDialog("Save Pano view as Template");
            dlg.MainInstruction = "Please open inside a pano view.";
            dlg.MainIcon = TaskDialogIcon.TaskDialogIconInformation;
            dlg.CommonButtons = TaskDialogCommonButtons.Ok;
            dlg.MainContent = $"This button allows you to store the active panorama view settings inside a template called \"{PanoViewProperties.PanoViewTemplateName}\". Once created it will be applied to all new panorama views inside the project.\n\nTo generate the template, please use this button inside a panorama view.";
            dlg.Show();
        }
    }
}
