/*
 * Ties Revit's child view windows to a document and view id and turns their Loaded and IsClosing
 * window events into external events. RegisterEvents attaches one untracked window. The window
 * events enqueue the stored pair on the matching handler and raise its event. Revit later runs
 * that handler's Execute, where the API may be used. HwndFromViewId reads the same mapping, and
 * UnregisterEvents detaches everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using System.Windows;
using System.Windows.Interop;
using UIFramework;

namespace GarriVik
{
    class ViewEvents
    {
        public ViewEvents()
        {
            m_contentNames = new Dictionary<object, Tuple<Document, ElementId>>();

            m_viewClosingEventHandler = new ViewClosingEventHandler();
            m_viewClosingEvent = ExternalEvent.Create(m_viewClosingEventHandler);

            m_viewLoadedEventHandler = new ViewLoadedEventHandler();
            m_viewLoadedEvent = ExternalEvent.Create(m_viewLoadedEventHandler);
        }

        public void RegisterEvents(Document doc, ElementId observedViewId)
        {
            MainWindow mainWnd = UIFramework.MainWindow.getMainWnd();
            if (mainWnd != null)
            {
                // Binds the given view id to the first open window not already tracked, then
                // stops; tracked windows are skipped so handlers are never attached twice.
                foreach (MFCMDIChildFrameControl childWnd in mainWnd.getAllViews())
                {
                    if (childWnd == null || childWnd.isClosing)
                    {
                        continue;
                    }
                    
                    if (!m_contentNames.Keys.Contains(childWnd))
                    {
                        m_contentNames.Add(childWnd, new Tuple<Document, ElementId>(doc, observedViewId));
                        childWnd.IsClosing += Child_IsClosing;
                        childWnd.Loaded += Child_Loaded;
                        break;
                    }
                }
            }
        }

        public IntPtr HwndFromViewId(ElementId id)
        {
            // With no match, FirstOrDefault yields a default pair whose key is null, so the result
            // is IntPtr.Zero.
            var key = (MFCMDIChildFrameControl)m_contentNames.FirstOrDefault(v => v.Value.Item2 == id).Key;
            return key?.hostHWnd ?? IntPtr.Zero;
        }

        public void UnregisterEvents()
        {
            foreach (object obj in m_contentNames.Keys)
            {
                MFCMDIChildFrameControl child = obj as MFCMDIChildFrameControl;
                // Every key was added as MFCMDIChildFrameControl in RegisterEvents.
                child.IsClosing -= Child_IsClosing;
                child.Loaded -= Child_Loaded;
            }
            m_contentNames.Clear();
        }

        private void Child_Loaded(object sender, EventArgs e)
        {
            MFCMDIChildFrameControl child = sender as MFCMDIChildFrameControl;
            if (m_contentNames.Keys.Contains(sender))
            {
                Tuple<Document, ElementId> documentView = m_contentNames[sender];
                // The pair is queued before Raise so it is waiting when Revit runs Execute.
                m_viewLoadedEventHandler.PrepareForNextEvent(documentView.Item1, documentView.Item2);
                m_viewLoadedEvent.Raise();
            }
        }

        private void Child_IsClosing(object sender, EventArgs e)
        {
            MFCMDIChildFrameControl child = sender as MFCMDIChildFrameControl;
            if (m_contentNames.Keys.Contains(sender))
            {
                Tuple<Document, ElementId> documentView = m_contentNames[sender];
                m_viewClosingEventHandler.PrepareForNextEvent(documentView.Item1, documentView.Item2);
                m_viewClosingEvent.Raise();
                // Dropping the entry means HwndFromViewId no longer returns this window's handle.
                m_contentNames.Remove(sender);
            }
        }

        /// <summary>
        /// Keyed by window object; each value is the document and view id bound to that window.
        /// </summary>
        public Dictionary<object, Tuple<Document, ElementId>> m_contentNames = null;
        private ViewClosingEventHandler m_viewClosingEventHandler = null;
        private ExternalEvent m_viewClosingEvent = null;
        private ViewLoadedEventHandler m_viewLoadedEventHandler = null;
        private ExternalEvent m_viewLoadedEvent = null;
    }
}
