/*
 * When Revit runs this external event, it opens the point cloud manager for the active document
 * and passes it Revit's main window handle; without an open document it does nothing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System;
using System.Windows;
using GarriVik.UI;

namespace GarriVik
{
    class ManagePointCloudsEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            Document doc = app?.ActiveUIDocument?.Document;
            if (doc == null)
                return;

            IntPtr mainWindowHandle = app.MainWindowHandle;

            ManagePointCloudsCmd.RunManager(doc, mainWindowHandle);
        }

        public string GetName()
        {
            return "QuabevelManagePointCloudsEventHandler";
        }
    }
}
