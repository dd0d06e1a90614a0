/*
 * Exposes the fields of a RenderSettings object as bindable properties, marking the settings dirty
 * and raising PropertyChanged on every change. OnPropertyChanged then chooses how Revit is told
 * about the change. Hidden flags raise external events at once. Render mode, tomographic color
 * mode, clipping region and replacement of the whole settings object go through a 100 ms
 * single-shot timer, so a burst of changes raises the settings event once, after the last change.
 * Most other properties raise the settings event immediately. Every getter dereferences
 * m_renderSettings, so the constructor creates one before the view model is used.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;
using ModernWpf.Controls;
using ModernWpf.Controls.Primitives;
using Timer = System.Timers.Timer;

namespace GarriVik;

//---------------------------------------------------------------------
public class RenderSettingsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Each ExternalEvent is created with its handler in the constructor. Raise queues the handler
    /// to run in Revit's API context, not on the calling thread.
    /// </summary>
    ExternalEvent                      m_renderSettingsChangedEvent;
    RenderSettingsChangedEventHandler  m_renderSettingsChangedHandler;
    ExternalEvent                      m_panoVisibilityEvent;
    PanoVisibilityEventHandler         m_panoVisibilityEventHandler;
    const  int                         m_debounceDelay   = 100;
    /// <summary>
    /// Holds the action for the most recent debounced change. Each such change overwrites it, so
    /// only the latest action runs when the timer fires.
    /// </summary>
    Action                             m_debounceAction;
    readonly Timer                     m_debounceTimer;


    //---------------------------------------------------------------------
    public RenderSettingsViewModel()
    {
        // With AutoReset false, the timer fires once per Start, and the Stop/Start pairs below
        // restart the 100 ms countdown. System.Timers.Timer raises Elapsed on a thread-pool
        // thread.
        m_debounceTimer = new Timer
        {
            Interval = m_debounceDelay,
            AutoReset = false
        };
        m_debounceTimer.Elapsed += (s, e) => { m_debounceAction?.Invoke(); };

        // The timer must exist before this assignment, because the setter reaches
        // OnPropertyChanged, which restarts the timer. The events are still null here, so their ?.
        // guards skip them. The queued lambda reads the event field only when it runs 100 ms
        // later, after the event has been created.
        RenderSettings                  = new();
        m_renderSettingsChangedHandler  = new();
        m_renderSettingsChangedEvent    = ExternalEvent.Create(m_renderSettingsChangedHandler);
        m_panoVisibilityEventHandler    = new();
        m_panoVisibilityEvent           = ExternalEvent.Create(m_panoVisibilityEventHandler);
    }


    //---------------------------------------------------------------------
    RenderSettings m_renderSettings;

    //---------------------------------------------------------------------
    public RenderSettings RenderSettings
    {
        get => m_renderSettings;
        set
        {
            // Compares references, so reassigning the same instance does nothing. Assigning null
            // stores it silently, and any later property access then throws.
            if (m_renderSettings == value) return;
            m_renderSettings = value;
            if (null != m_renderSettings)
                OnPropertyChanged(nameof(RenderSettings));
        }
    }

    //---------------------------------------------------------------------
    public float PointScalePercentage
    {
        get => m_renderSettings.PointScalePercentage;
        set
        {
            if(m_renderSettings.PointScalePercentage == value) return;
            m_renderSettings.PointScalePercentage = value;
            OnPropertyChanged();

        }
    }

    //---------------------------------------------------------------------
    public float Brightness
    {
        get => m_renderSettings.Brightness;
        set
        {
            if(m_renderSettings.Brightness == value) return;
            m_renderSettings.Brightness = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public float Contrast
    {
        get => m_renderSettings.Contrast;
        set
        {
            if(m_renderSettings.Contrast == value) return;
            m_renderSettings.Contrast = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public float Opacity
    {
        get => m_renderSettings.Opacity;
        set
        {
            if(m_renderSettings.Opacity == value) return;
            m_renderSettings.Opacity = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public float TomographicContrast
    {
        get => m_renderSettings.TomographicContrast;
        set
        {
            if (m_renderSettings.TomographicContrast == value) return;
            m_renderSettings.TomographicContrast = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public bool AnalysisOn => HasRenderModeOverride && RenderModeOverride == RenderMode.Analysis;

    //---------------------------------------------------------------------
    public RenderMode RenderMode
    {
        get => m_renderSettings.RenderMode;
        set
        {
            if (m_renderSettings.RenderMode == value) return;
            m_renderSettings.RenderMode = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public bool HasRenderModeOverride
    {
        get => m_renderSettings.HasRenderModeOverride;
        set
        {
            if(m_renderSettings.HasRenderModeOverride == value)  return;
            m_renderSettings.HasRenderModeOverride = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public RenderMode RenderModeOverride
    {
        get => m_renderSettings.RenderModeOverride;
        set
        {
            if(m_renderSettings.RenderModeOverride == value) return;
            m_renderSettings.RenderModeOverride = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public TriangleMesh TriangleMesh
    {
        get => m_renderSettings.TriangleMesh;
        set
        {
            // Has no equality check, so even reassigning the same mesh notifies and, through the
            // final else branch, raises the settings event immediately.
            m_renderSettings.TriangleMesh = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public ClippingRegion ClippingRegion
    {
        get => m_renderSettings.ClippingRegion;
        set
        {
            // Has no equality check, so every assignment restarts the debounce timer.
            m_renderSettings.ClippingRegion = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public bool IsTomographicEnabled => m_renderSettings.RenderMode is
        RenderMode.Tomographic
        or RenderMode.TomographicColoring;

    //---------------------------------------------------------------------
    public TomographicColorMode TomographicColorMode
    {
        get
        {
            // The enum is a view over one bool flag: Cloud means true and Uniform means false.
            if (m_renderSettings.UseCloudColorsInTomographicRenderModes)
            {
                return TomographicColorMode.Cloud;
            }
            return TomographicColorMode.Uniform;
            
        }
        set
        {
            // Returns early when the requested mode already matches the flag. Below, any value
            // other than Cloud clears the flag.
            if((value == TomographicColorMode.Cloud && m_renderSettings.UseCloudColorsInTomographicRenderModes)
               || (value == TomographicColorMode.Uniform && !m_renderSettings.UseCloudColorsInTomographicRenderModes)) return;
            
            if(value == TomographicColorMode.Cloud)
            {
                m_renderSettings.UseCloudColorsInTomographicRenderModes = true;
            }
            else
            {
                m_renderSettings.UseCloudColorsInTomographicRenderModes = false;
            }
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public System.Windows.Media.Color TomographicColor
    {
        get => m_renderSettings.TomographicColor;
        set
        {
            // Color equality compares all four channels.
            if(value == m_renderSettings.TomographicColor) return;
            m_renderSettings.TomographicColor = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public bool IsRgbEnabled => m_renderSettings.RenderMode == RenderMode.Rgb;

    //---------------------------------------------------------------------
    public UIComponents.ColorMapModel CurrentColorMap
    {
        get => m_renderSettings.CurrentColorMap;
        set
        {
            m_renderSettings.CurrentColorMap = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public bool Hidden
    {
        get => m_renderSettings.Hidden;
        set
        {
            if(m_renderSettings.Hidden == value) return;
            m_renderSettings.Hidden = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public bool PanosHidden
    {
        get => m_renderSettings.PanosHidden;
        set
        {
            if(m_renderSettings.PanosHidden == value) return;
            m_renderSettings.PanosHidden = value;
            OnPropertyChanged();
        }
    }

        //---------------------------------------------------------------------

        DisplayStyle _displayStyle;

    //---------------------------------------------------------------------
    public DisplayStyle DisplayStyle
    {
        // Kept in the view model, not in RenderSettings. A change still marks the settings dirty
        // through OnPropertyChanged.
        get => _displayStyle;
        set
        {
            if(value== _displayStyle) return;
            _displayStyle = value;
            OnPropertyChanged();
        }
    }

    //---------------------------------------------------------------------
    public event PropertyChangedEventHandler PropertyChanged;

    //---------------------------------------------------------------------
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // Runs first for every property name, so the settings are dirty before listeners or Revit
        // see the change. It goes through the RenderSettings property, which must be non-null.
        RenderSettings.IsDirty = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        // Hidden is checked outside the else-if chain below, so it also reaches the final else
        // branch.
        if (propertyName == nameof(Hidden))
        {
            m_renderSettingsChangedEvent?.Raise();
            m_panoVisibilityEvent?.Raise();
        }
        if (propertyName == nameof(PanosHidden))
        {
            m_panoVisibilityEvent?.Raise();
        }
        else if (propertyName == nameof(RenderSettings))
        {
            // Replacing the whole settings object is debounced like the changes in the branch
            // below.
            m_debounceAction = () =>  m_renderSettingsChangedEvent?.Raise();
            m_debounceTimer.Stop();
            m_debounceTimer.Start();
        }
        else if (propertyName == nameof(RenderMode)
                 || propertyName == nameof(TomographicColorMode)
                 || propertyName == nameof(ClippingRegion))
        {
            m_debounceAction = () => m_renderSettingsChangedEvent?.Raise();
            m_debounceTimer.Stop();
            m_debounceTimer.Start();
        }
        else if (propertyName == nameof(DisplayStyle))
        {
            // Only Rendering and FlatColors are reported to TrackedEventsRevit. No external event
            // is raised for a display style change.
            if(DisplayStyle == DisplayStyle.Rendering || DisplayStyle == DisplayStyle.FlatColors)
                TrackedEventsRevit.DisplayStyleSet(DisplayStyle);
        }
        else if (propertyName == nameof(RenderSettings.PointCloudProperties))
        {
            // nameof yields just "PointCloudProperties", which is the name matched here. The
            // result is the same immediate raise as the final else.
            m_renderSettingsChangedEvent?.Raise();
        }
        else
        {
            m_renderSettingsChangedEvent?.Raise();
        }
    }


    //---------------------------------------------------------------------
    public void ViewUpdated()
    {
        // Copies the settings' display style into the local field. It notifies, and may report the
        // style, only when the value differs.
        DisplayStyle = m_renderSettings.DisplayStyle;
        Hidden       = m_renderSettings.Hidden;
    }

    //---------------------------------------------------------------------
    public void ResetToDefaults()
    {
        // Goes through the property setters, so each value that actually changes notifies Revit;
        // the tomographic color mode change is debounced. Render mode, overrides, clipping and the
        // hidden flags are left as they are.
        PointScalePercentage = 100F;
        Brightness           = 0F;
        Contrast             = 1F;
        TomographicContrast  = 0.01F;
        Opacity              = 1F;
        TomographicColorMode = TomographicColorMode.Uniform;
        TomographicColor     = Globals.ColorTomographicDefault;
    }
}
