/*
 * Ties a Revit element's lifetime to a using block: Dispose deletes the element from its document
 * in a transaction of its own, so disposal has to happen while no other transaction is open on
 * that document.
 */
using GarriVik;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GarriVik
{
    class ScopedElement : IDisposable
    {
        private ElementId m_elementId;
        private Document m_doc;

        public ScopedElement(ElementId elementId, Document doc)
        {
            m_elementId = elementId;
            m_doc = doc;
        }

        /// <summary>
        /// Leaves the document null and the id invalid, so Dispose deletes nothing.
        /// </summary>
        public ScopedElement()
        {
            m_elementId = ElementId.InvalidElementId;
        }

        public void Dispose()
        {
            if (m_elementId!= null && m_doc != null && m_elementId != null && m_elementId != ElementId.InvalidElementId)
            {
                using (Transaction trans = new Transaction(m_doc, "Delete element"))
                {
                    trans.Start();
                    m_doc.Delete(m_elementId);
                    trans.Commit();
                }
            }
        }

        public ElementId ElementId { get => m_elementId; }
    }
}
