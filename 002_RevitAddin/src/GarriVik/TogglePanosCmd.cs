/*
 * Holds two toggles on the shared render settings view model: panorama visibility and point cloud
 * visibility. The panorama toggle also runs SerializeRenderSettingsEventHandler with the
 * application, while the visibility toggle only flips the flag. Both record a tracking event and
 * turn exceptions into Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;
using UIComponents;
using Logging;
using System.Dynamic;

namespace GarriVik;

[Transaction(TransactionMode.Manual)]
class TogglePanosCmd: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // The flag is flipped before the handler is created, so the serialized settings
            // reflect the new state and tracking reports it.
            PointStreamApp.Instance.m_renderSettingsViewModel.PanosHidden = !PointStreamApp.Instance.m_renderSettingsViewModel.PanosHidden;
            var renderSettingsEventHandler = new SerializeRenderSettingsEventHandler(PointStreamApp.Instance.m_renderSettingsViewModel?.RenderSettings);
            renderSettingsEventHandler.Execute(commandData?.Application);
            TrackedEventsRevit.PanosHidden(PointStreamApp.Instance.m_renderSettingsViewModel.PanosHidden);
            return Result.Succeeded;
        }
        catch (Exception ex) 
        {
            LoggingSentry.CaptureExceptionAndMessage(ex);
            return Result.Failed;
        }
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class ToggleVisibilityCmd: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
         try
         {
            // Only the Hidden flag changes; no serializing handler runs, unlike the panorama
            // toggle.
            PointStreamApp.Instance.m_renderSettingsViewModel.Hidden = !(PointStreamApp.Instance.m_renderSettingsViewModel.Hidden);
            TrackedEventsRevit.VisibilityToggled();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            LoggingSentry.CaptureExceptionAndMessage(ex);
            return Result.Failed;
        }
    }
}
