/*
 * Drains the queued document and view pairs and tells each document's data that the view is
 * closing. Pairs with an invalid document, a null view id or an untracked document are dropped.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace GarriVik
{
    class ViewClosingEventHandler : ViewEventHandler, IExternalEventHandler
    {
        public override void Execute(UIApplication app)
        {
            while (m_eventQueue.Count > 0)
            {
                (Document doc, ElementId viewId) = m_eventQueue.Dequeue();
                if (doc == null || !doc.IsValidObject || viewId == null)
                    continue;
                if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out var docData))
                {
                    continue;
                }
                docData.ViewClosing(viewId, doc);
            }
        }

        public override string GetName()
        {
            return "QuabevelViewClosingEventHandler";
        }
    }
}
