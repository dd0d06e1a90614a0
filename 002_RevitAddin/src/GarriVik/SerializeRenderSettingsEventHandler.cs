/*
 * Writes one render settings object into the active document through a transaction when Revit runs
 * this external event, but only if it has unsaved changes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;
using System;

namespace GarriVik
{
    class SerializeRenderSettingsEventHandler : IExternalEventHandler
    {
        RenderSettings m_renderSettings;

        public SerializeRenderSettingsEventHandler(RenderSettings renderSettings)
        {
            m_renderSettings = renderSettings;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app?.ActiveUIDocument;
                Document doc = uidoc?.Document;
                if (doc == null || !doc.IsValidObject) return;

                // A clean or missing settings object skips the transaction entirely.
                if (m_renderSettings == null || !m_renderSettings.IsDirty)
                    return;

                using (var t = new Transaction(doc, "Save view settings"))
                {
                    t.Start();
                    // Serialize is called between Start and Commit, so any document changes it
                    // makes are saved as one transaction.
                    m_renderSettings.Serialize();
                    t.Commit();
                }
            }
            catch (Exception e)
            {
                LoggingSentry.CaptureException(e);
            }
        }

        public string GetName()
        {
            return "PointStreamRenderSettingsChangedEvent";
        }
    }
}
