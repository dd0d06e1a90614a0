/*
 * Opens a color map list window over the active document's stored color maps and subscribes to its
 * current-map event. When the user picks a map, the result of converting it to ColorMapUnits.Revit
 * becomes the shared render settings' current color map, and the choice is tracked. Execute
 * returns Succeeded as soon as the window is opened, so the selection handling happens later
 * through the event.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;
using System.Collections.Generic;
using Logging;
using UIComponents;
using System.Windows.Markup;

namespace GarriVik;

[Transaction(TransactionMode.ReadOnly)]
class SetColorMapCmd: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var doc = commandData?.Application?.ActiveUIDocument?.Document;
            var activeView = doc?.ActiveView;
            // The active view is only checked here, not used; without a document or view the
            // command fails without setting message.
            if (doc == null || activeView == null)
            {
                return Result.Failed;
            }
            // Any exception from this lookup or from building the window is caught below, logged
            // and returned as Failed.
            List<ColorMapModel>? colorMaps = PointStreamApp.Instance.m_docData[doc].ProjectDataStore.ColorMaps;
            var window = new ColorMapListWindow(colorMaps, AnalysisCmdHelpers.GetUnitSystem(doc), PointStreamApp.EXPERIMENTAL);
            // The handler runs each time the window reports a new current map, which can be long
            // after Execute has returned; a null event argument or a null Current is ignored.
            window.CurrentColorMapChanged += (sender, e) =>
            {
                if (e?.Current == null)
                {
                    return;
                }
                // Only the converted map is stored in the shared view model, while tracking
                // receives the unconverted map's ColorMap value.
                PointStreamApp.Instance.m_renderSettingsViewModel.CurrentColorMap = e.Current.ConvertUnits(ColorMapUnits.Revit);
                TrackedEventsRevit.QualityAnalysisColorMapChanged(e.Current.ColorMap);
            };
            window.IsOpen = true;
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            LoggingSentry.CaptureExceptionAndMessage(ex);
            return Result.Failed;
        }
    }
}
