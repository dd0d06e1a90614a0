/*
 * Applies license-check results to the ribbon and to the point cloud views. A background check
 * writes CurrentVersion, LatestVersion, LicenseValid and Quiet through the internal setters and
 * then raises an external event. Revit later calls Execute on its own thread. Execute picks one of
 * three button states and mirrors the results into the app's LicensedProduct. It then either
 * strips point clouds from every renderer or creates point cloud views for the active view.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;
using Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GarriVik
{
    class LicenseEventHandler : IExternalEventHandler
    {
        private PushButton m_licenseButton = null;
        private IEnumerable<RibbonPanel> m_licensedPanels = null;

        public LicenseEventHandler(PushButton licenseButton, IEnumerable<RibbonPanel> licensedPanels)
        {
            m_licenseButton = licenseButton;
            m_licensedPanels = licensedPanels;
            // Starts quiet, so the not-activated dialog stays hidden until a caller sets Quiet to
            // false.
            Quiet = true;
        }

        public String CurrentVersion { get; internal set; }

        public String LatestVersion { get; internal set; }

        public CLI.LicenseCheckResult LicenseValid { get; internal set; }

        public bool Quiet { get; internal set; }

        public void Execute(UIApplication app)
        {
            // An invalid license wins over an available update, and any nonzero result counts as
            // invalid. An empty LatestVersion marks a failed version fetch and also keeps new
            // Version from being handed an empty string. Version compares numerically, so 1.2
            // against 1.10 selects the update branch.
            if (LicenseValid != 0)
                LicenseNotValidUi();
            else if (LatestVersion != "" && new Version(CurrentVersion) < new Version(LatestVersion))
                UpdateAvailableUi();
            else
                SetDefaultUi();

            // Copies the results so code reading LicensedProduct sees what this handler just
            // applied.
            LicensedProduct licensedProduct = PointStreamApp.Instance.LicensedProduct;
            licensedProduct.CurrentVersion = CurrentVersion;
            licensedProduct.LatestVersion = LatestVersion;
            licensedProduct.LicenseValid = LicenseValid;

            // if license invalid remove the point clouds from all open views
            if (LicenseValid != 0)
            {
                // Clears clouds in every tracked document and view, not only the active one.
                foreach (DocumentData docData in PointStreamApp.Instance.m_docData.Values)
                {
                    foreach(ViewRenderer viewRenderer in docData.m_viewRendererCollection.m_viewRendererDict.Values)
                    {
                        viewRenderer.RemoveAllPointClouds();
                    }
                }
            }
            else
            {
                ElementId id = app.ActiveUIDocument?.ActiveView?.Id;
                Document doc = app.ActiveUIDocument?.Document;
                if (doc != null && id != null)
                {
                    var docData = PointStreamApp.Instance.m_docData.GetValueOrDefault(doc);
                    // A document without an entry also gives null here, so it falls into the
                    // creation branch.
                    var panoData = docData?.m_panoramicViews.GetValueOrDefault(id);

                    // if license valid, but there is no panodata for this view -> if that's a point cloud, create render view
                    if (panoData == null)
                    {
                        // Creates a cloud view on the active view for each point cloud instance in
                        // the document.
                        var foundPCs = new FilteredElementCollector(doc)
                            .OfClass(typeof(PointCloudInstance)).Select(el => el as PointCloudInstance);
                        foreach (var foundPC in foundPCs)
                        {
                            PointStreamApp.Instance.CreatePointCloudView(foundPC, doc, id, null);
                        }
                    }
                }
            }

            app.ActiveUIDocument?.UpdateAllOpenViews();
        }

        void SetDefaultUi()
        {
            m_licenseButton.LargeImage = ResourceHelper.LoadBitmapFromResource("icons/config-light-32.png", Assembly.GetExecutingAssembly());
            m_licenseButton.ToolTip = "Show license information";
            foreach (RibbonPanel panel in m_licensedPanels)
            {
                panel.Enabled = true;
            }
        }

        void LicenseNotValidUi()
        {
            m_licenseButton.LargeImage = ResourceHelper.LoadBitmapFromResource("icons/config-overlay-excltri-light-32.png", Assembly.GetExecutingAssembly());
            m_licenseButton.ToolTip = "License not activated, low quality rendering only.";
            foreach (RibbonPanel panel in m_licensedPanels)
            {
                panel.Enabled = false;
            }

            // The dialog needs a non-quiet run and at least one engine access object.
            if (!Quiet && PointStreamApp.Instance.PointStreamEngine.AccessObjects.Any())
            {
                TaskDialog dialog = new TaskDialog("License not active");
                dialog.MainInstruction = "Disabling advanced point cloud rendering!";
                dialog.MainContent = "Please activate your license, request a trial version or purchase a license to enjoy the full point cloud rendering quality.";
                dialog.CommonButtons = TaskDialogCommonButtons.Ok;
                dialog.Show();
            }
        }

        void UpdateAvailableUi()
        {
            m_licenseButton.LargeImage = ResourceHelper.LoadBitmapFromResource("icons/config-overlay-ball-light-32.png", Assembly.GetExecutingAssembly());
            m_licenseButton.ToolTip = "New version " + LatestVersion + " available";
            foreach (RibbonPanel panel in m_licensedPanels)
            {
                panel.Enabled = true;
            }
        }

        public string GetName()
        {
            // Identifier Revit reports for this external event handler.
            return "QuabevelUpdateAvailableEventHandler";
        }
    }
}
