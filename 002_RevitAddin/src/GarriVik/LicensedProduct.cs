/*
 * Runs the license and update checks off Revit's thread and hands the results to Revit through an
 * external event. RunLicenseCheck stores the results on the shared LicenseEventHandler and raises
 * the event. That handler's Execute then updates the ribbon and copies the values back into this
 * object's properties. ShowLicenseDialogOnce shows a first-license window at most once per
 * instance and follows it with a non-quiet check.
 */
using Autodesk.Revit.UI;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CLI;

namespace GarriVik
{
    class LicensedProduct
    {
        private LicenseEventHandler m_licenseEventHandler = null;
        private ExternalEvent m_licenseEvent = null;
        private PushButton m_btnLicense = null;
        private List<RibbonPanel> m_licensedRibbonPanels = null;
        /// <summary>
        /// The Lazy factory runs at most once, so the window shows at most once; its bool result is
        /// unused.
        /// </summary>
        Lazy<bool> m_showLicenseDialogOnce = null;

        public LicensedProduct(PushButton btnLicense, List<RibbonPanel> licensedRibbonPanels)
        {
            m_btnLicense = btnLicense;
            m_licensedRibbonPanels = licensedRibbonPanels;
            m_licenseEventHandler = new LicenseEventHandler(m_btnLicense, m_licensedRibbonPanels);
            m_licenseEvent = ExternalEvent.Create(m_licenseEventHandler);
            m_showLicenseDialogOnce = new Lazy<bool>(() =>
            {
                var licenseWindow = new UIComponents.FirstLicenseWindow();
                licenseWindow.ShowDialog();
                RunLicenseCheck(false);
                return true;
            });
        }
        public string CurrentVersion { get; set; } = "";

        public string LatestVersion { get; set; } = "";

        /// <summary>
        /// Holds license_init_error until the handler's Execute copies in a real result.
        /// </summary>
        public CLI.LicenseCheckResult LicenseValid { get; set; } = CLI.LicenseCheckResult.license_init_error;

        public bool UpdateAvailable()
        {
            return LatestVersion != "" && new Version(CurrentVersion) < new Version(LatestVersion);
        }

        public void RunLicenseCheck(bool quiet = true)
        {
            // Set before the task starts so the later Execute reads the caller's choice.
            m_licenseEventHandler.Quiet = quiet;

            Task.Run(() =>
            {
                try
                {
                    CheckForLicense();
                    CheckForUpdate();
                    // Raised only if both checks finish; an exception is logged and the ribbon
                    // stays as it was.
                    FireLicenseEvent();
                }
                catch (Exception e)
                {
                    Logging.LoggingSentry.CaptureExceptionAndMessage(e);
                }
            });
        }

        public void ShowLicenseDialogOnce()
        {
            // Once the window has been shown, later calls do nothing even while the license stays
            // invalid.
            if (LicenseValid != CLI.LicenseCheckResult.valid)
            {
                // this shows the dialog,
                // see the lazy construct invocation in the initializer
                var ret = m_showLicenseDialogOnce.Value;
            }
        }

        private CLI.LicenseCheckResult CheckForLicense()
        {
            CLI.QuabevelForRevitLicenseCheck qForRevitChecker = new CLI.QuabevelForRevitLicenseCheck();
            LicenseCheckResult licenseValid = qForRevitChecker.check();
            CLI.Obf.Update();
            m_licenseEventHandler.LicenseValid = licenseValid;
            return licenseValid;
        }

        private bool CheckForUpdate()
        {
            CLI.QuabevelForRevitLicenseCheck qForRevitChecker = new CLI.QuabevelForRevitLicenseCheck();
            m_licenseEventHandler.CurrentVersion = qForRevitChecker.CurrentVersion;
            CLI.ProductInfo productInfo = new CLI.ProductInfo();
            var fetchVersionResult = qForRevitChecker.latestVersion(ref productInfo, "release", "win64");
            // A failed fetch or a null version leaves LatestVersion empty, which the handler reads
            // as no update.
            if (fetchVersionResult != CLI.LicenseCheckResult.valid)
                m_licenseEventHandler.LatestVersion = "";
            else
                m_licenseEventHandler.LatestVersion = productInfo.Version ?? "";

            return UpdateAvailable();
        }

        private void FireLicenseEvent()
        {
            m_licenseEvent.Raise();
        }

    }
}
