/*
 * Refreshes the active view, then spreads the active view's point cloud colors and clipping region
 * to every other view's render settings in the same document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace GarriVik
{
    class RenderSettingsChangedEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            try
            {
                // Using the 'app' parameter of the event handler
                UIDocument uidoc = app?.ActiveUIDocument;

                Document doc = uidoc?.Document;
                if (doc == null || !doc.IsValidObject) return;

                // The refresh happens before the checks below, so it runs even when nothing gets
                // copied.
                uidoc.RefreshActiveView();

                View view = uidoc.ActiveView;
                if (view == null) return;

                var docData = PointStreamApp.Instance.m_docData.GetValueOrDefault(doc);
                if (docData == null) return;

                // Without settings for the active view there is no source, so nothing is copied.
                if (!docData.m_renderSettings.TryGetValue(view.Id, out var renderSettings))
                    return;
                
                // colors are shared
                // we could also share other render settings here...
                foreach (var renderSetting in docData.m_renderSettings.Values)
                {
                    // Reference comparison skips the source itself.
                    if (renderSetting == renderSettings)
                        continue;
                    
                    renderSetting.CopyPointCloudColorsFrom(renderSettings);
                    renderSetting.CopyClippingRegionFrom(renderSettings);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the external event call returns normally.
                LoggingSentry.CaptureException(e);
            }
        }

        public string GetName()
        {
            return "PointStreamRenderSettingsChangedEvent";
        }
    }
}
