using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;

namespace GarriVik
{
    /// <summary>
    /// Writes the active document's clip settings into the document after the clipping manager
    /// closes (the manager edits them outside an API context).
    /// </summary>
    internal class ClipSettingsSerializeEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            try
            {
                var doc = app?.ActiveUIDocument?.Document;
                if (doc == null || !doc.IsValidObject)
                    return;
                if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out var docData))
                    return;

                using (var t = new Transaction(doc, "Save clipping regions"))
                {
                    t.Start();
                    var (success, error) = docData.ClipSettingsStore.Serialize(doc);
                    if (success)
                    {
                        t.Commit();
                    }
                    else
                    {
                        t.RollBack();
                        LoggingSentry.Write("ClipSettingsSerializeEventHandler", "Serialize", error);
                    }
                }
            }
            catch (Exception e)
            {
                LoggingSentry.CaptureException(e);
            }
        }

        public string GetName() => "QuabevelClipSettingsSerializeEventHandler";
    }
}
