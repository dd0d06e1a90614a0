/*
 * Queues ribbon actions from any thread and runs them in arrival order when Revit executes this
 * external event.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using Logging;

namespace GarriVik
{
    class RibbonUpdateEventHandler : IExternalEventHandler
    {
        protected ConcurrentQueue<Action> m_eventQueue = new ConcurrentQueue<Action>();
        public void Execute(UIApplication app)
        {
            try
            {
                while (true)
                {
                    // The loop ends only when the queue is empty, so actions added during the
                    // drain also run.
                    if (!m_eventQueue.TryDequeue(out Action action))
                        break;
                    action?.Invoke();
                }
            }
            catch (Exception e)
            {
                // A throwing action stops the drain; the remaining actions stay queued for the
                // next Execute.
                LoggingSentry.CaptureException(e);
            }
        }

        public string GetName() => "RibbonUpdateEventHandler";

        internal void PrepareForNextEvent(Action action)
        {
            m_eventQueue.Enqueue(action);
        }
    }
}
