/*
 * Base for external event handlers that take document and view pairs through PrepareForNextEvent
 * and drain them in arrival order in Execute.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GarriVik
{
    abstract class ViewEventHandler : IExternalEventHandler
    {
        protected Queue<(Document, ElementId)> m_eventQueue = new Queue<(Document, ElementId)>();

        public abstract void Execute(UIApplication app);
        public abstract string GetName();

        internal void PrepareForNextEvent(Document doc, ElementId loadedViewId)
        {
            m_eventQueue.Enqueue((doc, loadedViewId));
        }
    }
}
