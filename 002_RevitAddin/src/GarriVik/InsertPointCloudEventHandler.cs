using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Logging;
using UIComponents;

namespace GarriVik
{
    /// <summary>
    /// Inserts the point clouds a headless request prepared, in the host's API context.
    /// </summary>
    internal class InsertPointCloudEventHandler : IExternalEventHandler
    {
        private List<InsertResultType> m_toInsert;

        public (bool, string) LastResult { get; private set; }

        internal void PrepareForNextEvent(List<InsertResultType> toInsert)
        {
            m_toInsert = toInsert;
        }

        public void Execute(UIApplication app)
        {
            var toInsert = m_toInsert;
            m_toInsert = null;
            if (toInsert == null || toInsert.Count == 0)
                return;
            try
            {
                LastResult = PointStreamApp.Instance.InsertPointClouds(app, toInsert);
                if (!LastResult.Item1)
                {
                    var dlg = new TaskDialog("Insert Point Cloud Error");
                    dlg.MainInstruction = "The point cloud could not be inserted.";
                    dlg.MainContent = LastResult.Item2;
                    dlg.CommonButtons = TaskDialogCommonButtons.Ok;
                    dlg.MainIcon = TaskDialogIcon.TaskDialogIconError;
                    dlg.Show();
                }
            }
            catch (Exception ex)
            {
                LastResult = (false, ex.Message);
                LoggingSentry.CaptureExceptionAndMessage(ex);
            }
        }

        public string GetName() => "QuabevelInsertPointCloudEventHandler";
    }
}
