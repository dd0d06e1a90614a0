/*
 * Drains the queued document and view pairs and passes each to its document data's ViewLoaded
 * along with the application. Pairs with an invalid document, a null view id or an untracked
 * document are dropped.
 */
using Autodesk.Revit.UI;

namespace GarriVik
{
    class ViewLoadedEventHandler : ViewEventHandler, IExternalEventHandler
    {
        public override void Execute(UIApplication app)
        {
            while (m_eventQueue.Count > 0)
            {
                var (doc, viewId) = m_eventQueue.Dequeue();
                if (doc == null || !doc.IsValidObject || viewId == null)
                    continue;
                if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out var docData))
                {
                    continue;
                }
                docData.ViewLoaded(viewId, app);
            }
        }

        public override string GetName()
        {
            return "QuabevelViewLoadedEventHandler";
        }
    }
}
