/*
 * Four commands set the point cloud render mode to RGB, Normal, Cloud or XRay through one shared
 * helper. The helper writes the mode into the shared render settings view model. It then runs
 * SerializeRenderSettingsEventHandler on the resulting settings with the Revit application and
 * tracks the new mode.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;
using CLI;

namespace GarriVik;

public static class ToggleColorCmdHelper
{
    /// <summary>
    /// Unlike the other commands here it has no try/catch, so any exception reaches Revit instead
    /// of becoming Result.Failed, and it returns Succeeded otherwise.
    /// </summary>
    public static Result SetRenderMode(ExternalCommandData commandData, RenderMode renderMode)
    {
        PointStreamApp.Instance.m_renderSettingsViewModel.RenderMode = renderMode;
        // The handler is built after the mode is set, so the settings it receives already carry
        // the new mode.
        var renderSettingsEventHandler = new SerializeRenderSettingsEventHandler(PointStreamApp.Instance.m_renderSettingsViewModel?.RenderSettings);
        renderSettingsEventHandler.Execute(commandData?.Application);
        // The tracked value is read back from the view model rather than taken from the parameter.
        TrackedEventsRevit.RenderModeSet(PointStreamApp.Instance.m_renderSettingsViewModel.RenderMode);
        return Result.Succeeded;
    }
}

[Transaction(TransactionMode.Manual)]
public class ToggleColorRgb: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        ToggleColorCmdHelper.SetRenderMode(commandData, RenderMode.RGB);
}

[Transaction(TransactionMode.Manual)]
public class ToggleColorNormal: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        ToggleColorCmdHelper.SetRenderMode(commandData, RenderMode.Normal);
}

[Transaction(TransactionMode.Manual)]
public class ToggleColorCloud: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        ToggleColorCmdHelper.SetRenderMode(commandData, RenderMode.Cloud);
}

[Transaction(TransactionMode.Manual)]
public class ToggleColorXray: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        ToggleColorCmdHelper.SetRenderMode(commandData, RenderMode.XRay);
}
