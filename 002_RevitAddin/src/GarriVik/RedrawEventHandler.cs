/*
 * Refreshes the active view when Revit runs this external event, doing nothing without an active
 * document.
 */
using Autodesk.Revit.UI;

namespace GarriVik
{
    class RedrawEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            app?.ActiveUIDocument?.RefreshActiveView();
        }

        public string GetName()
        {
            return "PointStreamRedrawEvent";
        }
    }
}
