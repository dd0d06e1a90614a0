/*
 * Code-behind for the render settings window, bound to a RenderSettingsViewModel. The constructor
 * snapshots several settings values. On close, each value that differs from its snapshot is
 * reported once through TrackedEventsRevit, so intermediate slider positions are not reported. It
 * also handles the tomographic color toggles and the reset button.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using ModernWpf.Controls.Primitives;


namespace GarriVik;

//---------------------------------------------------------------------
public partial class RenderSettingsWindow
{
    /// <summary>
    /// Opacity and render mode are not snapshotted, so they are never reported on close.
    /// </summary>
    readonly float _initialPointSize;
    readonly float _initialBrightness;
    readonly float _initialContrast;
    readonly float _initialTomoContrast;
    readonly bool  _initialUseCloudColorsInTomographicRenderModes;
    readonly System.Windows.Media.Color _initialTomographicColor;

    //---------------------------------------------------------------------
    public RenderSettingsWindow(RenderSettingsViewModel settingsModel)
    {
        InitializeComponent();
        DataContext = settingsModel;
        _initialPointSize = settingsModel.RenderSettings.PointScalePercentage;
        _initialBrightness = settingsModel.RenderSettings.Brightness;
        _initialContrast = settingsModel.RenderSettings.Contrast;
        _initialTomoContrast = settingsModel.RenderSettings.TomographicContrast;
        _initialUseCloudColorsInTomographicRenderModes =
            settingsModel.RenderSettings.UseCloudColorsInTomographicRenderModes;
        _initialTomographicColor = settingsModel.RenderSettings.TomographicColor;
    }


    //---------------------------------------------------------------------
    protected override void OnClosed(EventArgs e)
    {
        var vm = DataContext as RenderSettingsViewModel;
        var rs = vm?.RenderSettings;
        // When the DataContext is not the view model or it has no settings, reporting is skipped
        // but the base close still runs.
        if (rs == null)
        {
            base.OnClosed(e);
            return;
        }

        // Exact float comparison: a value moved away and then back to its start counts as
        // unchanged.
        if (_initialPointSize != rs.PointScalePercentage)
            TrackedEventsRevit.PointSizeChanged(rs.PointScalePercentage, false);
        if (_initialBrightness != rs.Brightness)
            TrackedEventsRevit.BrightnessChanged(rs.Brightness);
        if (_initialContrast != rs.Contrast)
            TrackedEventsRevit.ContrastChanged(rs.Contrast);
        if (_initialTomoContrast != rs.TomographicContrast)
            TrackedEventsRevit.ContrastXRayChanged(rs.TomographicContrast);
        if (_initialUseCloudColorsInTomographicRenderModes != rs.UseCloudColorsInTomographicRenderModes)
            TrackedEventsRevit.UseCloudColorsInTomographicRenderModesChanged(
                rs.UseCloudColorsInTomographicRenderModes);
        if (_initialTomographicColor != rs.TomographicColor)
            TrackedEventsRevit.TomographicColorChanged(rs.TomographicColor);
        base.OnClosed(e);
    }

    //---------------------------------------------------------------------
    void TomoCloud_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Swallows the left press on a toggle that is already checked, so clicking it again cannot
        // uncheck it. An unchecked toggle handles the press normally.
        if (sender is ToggleButton { IsChecked: true })
        {
            e.Handled = true;
            return;
        }
    }

    //---------------------------------------------------------------------
    void TomoUniform_BnClick(object sender, RoutedEventArgs e)
    {
        var tb = (ToggleButton)sender;
        var fo = (ModernWpf.Controls.Flyout)FlyoutBase.GetAttachedFlyout(tb);
        // Shows the flyout attached to the toggle and then forces IsChecked to true, so the button
        // stays checked even if the click toggled it off.
        FlyoutBase.ShowAttachedFlyout(tb);
        tb.IsChecked           = true;
        return ;
    }

        //---------------------------------------------------------------------

        void OnBnReset_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is RenderSettingsViewModel vm)
            {
                // The reset goes through the view model, so Revit is notified and a reset event is
                // tracked. When the window closes, each default that differs from its snapshot is
                // reported as well.
                vm.ResetToDefaults();
                TrackedEventsRevit.RenderSettingsReset();
            }
        }
}
