/*
 * Shows or hides the panorama symbols in the active view according to the shared render settings,
 * inside one transaction run from an external event.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GarriVik
{
    internal class PanoVisibilityEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            Document doc = app?.ActiveUIDocument?.Document;
            var view = app?.ActiveUIDocument?.ActiveView;
            // Stops when either the active view or the document is missing or no longer valid.
            if (!(view != null && doc != null && view.IsValidObject && doc.IsValidObject))
                return;

            if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out var docData) || docData == null)
                return;

            var panoSymbols  = docData.m_panoSymbols;
            var renderSettings = PointStreamApp.Instance.m_renderSettingsViewModel.RenderSettings;
            if (renderSettings == null)
                return;

            using (var t = new Transaction(doc, "hide panos"))
            {
                t.Start();
                // Hiding everything or hiding panos hides all symbols and skips the per-cloud
                // pass.
                if (renderSettings.Hidden || renderSettings.PanosHidden)
                {
                    panoSymbols.SetVisibility(view, false);
                }
                else
                {
                    // All symbols are shown first, then each point cloud's symbols are set to
                    // whether that cloud is effectively visible, so a hidden cloud's symbols end
                    // up hidden.
                    panoSymbols.SetVisibility(view, true);
                    foreach (var kvp in renderSettings.PointCloudProperties)
                    {
                        var pcKey         = kvp.Key;
                        var pcProperties  = kvp.Value;

                        if (pcProperties == null || pcProperties.ElementId == null)
                            continue;

                        // Null when the id does not resolve to a point cloud instance; it is
                        // passed on as is.
                        var pci = doc.GetElement(pcProperties.ElementId) as PointCloudInstance;

                        bool pcIsReallyVisible = renderSettings.IsPointCloudEffectivelyVisible(pcKey, pcProperties);

                        panoSymbols.SetVisibility(view, pci, pcIsReallyVisible);
                    }
                }

                t.Commit();
            }
        }

        public string GetName()
        {
            return "QuabevelPanoVisibilityEventHandler";
        }
    }
}
