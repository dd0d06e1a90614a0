using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Logging;

namespace GarriVik
{
    /// <summary>
    /// Places a point symbol (family Globals.PickPointFamilySymbolName, loaded from the add-in's
    /// assets where the document lacks it) on each point the user picks on the point cloud, until
    /// the pick is cancelled. Counts are reported at shutdown.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MeasurePointsCmd : IExternalCommand
    {
        private static int s_successCount;
        private static readonly Dictionary<string, int> s_failures = new Dictionary<string, int>();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiDoc = commandData?.Application?.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (doc == null)
                {
                    message = "No active document found.";
                    return Result.Failed;
                }

                var symbol = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .FirstOrDefault(s => s.FamilyName == Globals.PickPointFamilySymbolName);

                while (true)
                {
                    var picked = PickHelper.PickPoint(uiDoc, "Pick a point on the point cloud");
                    if (picked.Cancelled)
                        return Result.Succeeded;
                    if (picked.Failed)
                    {
                        CountFailure(picked.Reason.ToString());
                        message = $"Could not pick a point: {picked.Reason}";
                        return Result.Failed;
                    }

                    using (var t = new Transaction(doc, "Measure point"))
                    {
                        t.Start();
                        // The family ships with the add-in; a document that lacks it gets it loaded.
                        if (symbol == null)
                            symbol = new DocumentUtils(doc).LoadFamilySymbol(Globals.PickPointFamilySymbolName);
                        if (!symbol.IsActive)
                            symbol.Activate();
                        doc.Create.NewFamilyInstance(picked.Result, symbol, StructuralType.NonStructural);
                        t.Commit();
                    }
                    s_successCount++;
                }
            }
            catch (Exception ex)
            {
                LoggingSentry.CaptureExceptionAndMessage(ex);
                return Result.Failed;
            }
        }

        private static void CountFailure(string reason)
        {
            s_failures[reason] = s_failures.TryGetValue(reason, out var n) ? n + 1 : 1;
        }

        /// <summary>
        /// Sends the counts gathered in this session and starts counting anew.
        /// </summary>
        public static void TrackEvents()
        {
            if (s_successCount == 0 && s_failures.Count == 0)
                return;
            TrackedEventsRevit.MeasuredPoints(s_successCount, new Dictionary<string, int>(s_failures));
            s_successCount = 0;
            s_failures.Clear();
        }
    }
}
