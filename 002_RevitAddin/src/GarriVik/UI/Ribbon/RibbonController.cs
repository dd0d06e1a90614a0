/*
 * Creates the add-in's ribbon tab and six panels in a fixed order. Each panel is filled from the
 * matching RibbonConfig list. The controller keeps references to the panels so they can be fetched
 * later for license handling. The constructor also creates a static external event and its
 * handler, and each new controller replaces both.
 */
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GarriVik.UI.Ribbon
{
    internal class RibbonController
    {
        private RibbonPanel _panelInsert;
        private RibbonPanel _panelDisplay;
        private RibbonPanel _panelClipping;
        private RibbonPanel _panelAnalyze;
        private RibbonPanel _panelTools;
        private RibbonPanel _panelHelp;

        /// <summary>
        /// These are static and reassigned by every constructor call, so only the most recently
        /// created controller's handler and event stay reachable.
        /// </summary>
        public static RibbonUpdateEventHandler _ribbonUpdateEventHandler;
        public static ExternalEvent _ribbonUpdateEvent;

        public RibbonController()
        {
            _ribbonUpdateEventHandler = new RibbonUpdateEventHandler();
            _ribbonUpdateEvent = ExternalEvent.Create(_ribbonUpdateEventHandler);
        }

        public void BuildRibbon(UIControlledApplication application)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The location of this running assembly is given to every definition, so command and
            // availability type names resolve against this DLL.
            string path = assembly.Location;
            string tabName = "Quabevel";

            application.CreateRibbonTab(tabName);

            _panelInsert = application.CreateRibbonPanel(tabName, "Insert");
            foreach (var definition in RibbonConfig.PanelInsert)
                definition?.Create(_panelInsert, path);

            _panelDisplay = application.CreateRibbonPanel(tabName, "Display");
            foreach (var definition in RibbonConfig.PanelDisplay)
                definition?.Create(_panelDisplay, path);

            _panelClipping = application.CreateRibbonPanel(tabName, "Clipping Region");
            foreach (var definition in RibbonConfig.PanelClipping)
                definition?.Create(_panelClipping, path);

            _panelAnalyze = application.CreateRibbonPanel(tabName, "Analyze");
            foreach (var definition in RibbonConfig.PanelAnalyze)
                definition?.Create(_panelAnalyze, path);

            _panelTools = application.CreateRibbonPanel(tabName, "Tools");
            foreach (var definition in RibbonConfig.PanelTools)
                definition?.Create(_panelTools, path);

            _panelHelp = application.CreateRibbonPanel(tabName, "Help");
            foreach (var definition in RibbonConfig.PanelHelp)
                definition?.Create(_panelHelp, path);
        }

        public List<RibbonPanel> GetLicensedPanels()
        {
            // Insert and Help are left out of the list. Every entry is null until BuildRibbon has
            // run.
            return new List<RibbonPanel>() { _panelDisplay, _panelClipping, _panelAnalyze, _panelTools };
        }

        /// <summary>
        /// Finds the Help panel item named "ButtonLicense". It returns null if that item is missing
        /// or is not a PushButton, and throws if BuildRibbon has not yet set _panelHelp.
        /// </summary>
        public PushButton GetLicenseButton() => _panelHelp.GetItems().FirstOrDefault(item => item.Name == "ButtonLicense")
                                                    as PushButton;
    }
}
