using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GarriVik
{
    /// <summary>
    /// Watches the documents whose pano camera symbols the add-in keeps in step with their point
    /// clouds. A document is registered once, however often it is opened or created.
    /// </summary>
    internal class PanoCamUpdater
    {
        private readonly AddInId m_addInId;
        private readonly HashSet<Document> m_documents = new HashSet<Document>();

        public PanoCamUpdater(AddInId addInId)
        {
            m_addInId = addInId;
        }

        public bool IsRegistered(Document doc) => m_documents.Contains(doc);

        public void RegisterUpdater(Document doc)
        {
            if (doc != null)
                m_documents.Add(doc);
        }

        public void UnregisterUpdater(Document doc)
        {
            if (doc != null)
                m_documents.Remove(doc);
        }
    }
}
