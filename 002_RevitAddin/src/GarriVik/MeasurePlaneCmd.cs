using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;

namespace GarriVik
{
    /// <summary>
    /// Fits a plane to the point cloud around a picked point and makes it the view's work plane.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MeasurePlaneCmd : IExternalCommand
    {
        public static float FitPlaneInlierThresholdInMeters { get; set; } = 0.01f;
        public static uint FitPlaneWindowSize { get; set; } = 10;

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

                var picked = PickHelper.PickPlane(FitPlaneWindowSize, (float)(FitPlaneInlierThresholdInMeters * Globals.ScaleMetersToFeet), uiDoc);
                if (picked.Cancelled)
                    return Result.Succeeded;
                if (picked.Failed)
                {
                    s_failures[picked.Reason.ToString()] = s_failures.TryGetValue(picked.Reason.ToString(), out var n) ? n + 1 : 1;
                    message = $"No plane found: {picked.Reason}";
                    return Result.Failed;
                }

                var plane = picked.Result;
                using (var t = new Transaction(doc, "Measure plane"))
                {
                    t.Start();
                    var revitPlane = Plane.CreateByNormalAndOrigin(plane.Normal.ToXYZ().Normalize(), plane.Origin.ToXYZ());
                    var sketchPlane = SketchPlane.Create(doc, revitPlane);
                    doc.ActiveView.SketchPlane = sketchPlane;
                    t.Commit();
                }
                s_successCount++;
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                LoggingSentry.CaptureExceptionAndMessage(ex);
                return Result.Failed;
            }
        }

        public static void TrackEvents()
        {
            if (s_successCount == 0 && s_failures.Count == 0)
                return;
            TrackedEventsRevit.MeasuredPlanes(s_successCount, new Dictionary<string, int>(s_failures));
            s_successCount = 0;
            s_failures.Clear();
        }
    }
}
