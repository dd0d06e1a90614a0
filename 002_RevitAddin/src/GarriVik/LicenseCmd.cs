/*
 * Opens the settings window on the update page when an update is available, and on the license
 * page otherwise. The window is owned by Revit's main window. After it closes, the license check
 * runs quietly, and any exception is logged and returns Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;
using System;
using UIComponents;

namespace GarriVik
{

    [Transaction(TransactionMode.Manual)]
    public class LicenseCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                var dlg = new SettingsWindow();
                var licensedProduct = PointStreamApp.Instance.LicensedProduct ;
                if (licensedProduct.UpdateAvailable())
                    dlg.OpenUpdateSettingsPage();
                else
                    dlg.OpenLicenseSettingsPage();

                var wih = new System.Windows.Interop.WindowInteropHelper(dlg);
                wih.Owner = commandData.Application.MainWindowHandle;
                dlg.ShowDialog();
                // The check runs after the window closes in every case, whatever the user did in
                // it.
                licensedProduct.RunLicenseCheck(quiet: true);
                return Result.Succeeded;
            }
            catch (Exception ex) {
                LoggingSentry.CaptureExceptionAndMessage(ex);
                return Result.Failed; 
            }
        }
    }
}
