/*
 * Opens the clip manager for the active document's clip settings through a ClipManagerSession. The
 * command saves nothing itself and starts no transaction. A missing document, or a document with
 * no entry, returns Failed without a message. Exceptions are sent to Sentry logging before the
 * command returns Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Media.Media3D;

namespace GarriVik
{
    [Transaction(TransactionMode.Manual)]
    class ClipManageCmd : Autodesk.Revit.UI.IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                var activeDoc = commandData?.Application?.ActiveUIDocument?.Document;
                if (activeDoc == null)
                    return Result.Failed;

                if (!PointStreamApp.Instance.m_docData.TryGetValue(activeDoc, out var docData))
                    return Result.Failed;

                var clipSettingsStore = docData.ClipSettingsStore;
                var clipSettings = clipSettingsStore?.ClipSettings;
                if (clipSettings == null)
                {
                    message = "No clip data found in the active document";
                    return Result.Failed;
                }

                // The session is given the settings object taken from this document's entry.
                var manager = new ClipManagerSession(clipSettings);
                manager.Open();

                // Succeeded is returned as soon as Open returns.
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                Logging.LoggingSentry.CaptureExceptionAndMessage(e);
                return Result.Failed;
            }
        }

    }
}
