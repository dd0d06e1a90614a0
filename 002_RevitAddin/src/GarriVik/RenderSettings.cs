/*
 * RenderSettings is a facade over a RenderSettingsStore that holds the persisted values, plus an
 * optional Revit View. Most properties just forward to the store, so replacing the store, as
 * Deserialize does, swaps every such value at once. Point cloud hiding and the display style are
 * read from the View instead. Serialize and Deserialize move the whole store to and from the
 * view's extensible storage. DpiScale, IsDirty and TriangleMesh live only on this object and are
 * never stored.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;
using UIComponents;
using System.Linq;

namespace GarriVik {

  public partial class RenderSettings {
    public RenderSettingsStore RenderSettingsStore {
      get; set;
    }

    /// <summary>
    /// Copies only UniformColor, and only for clouds that both settings have under the same name;
    /// clouds found only in the other settings are not added, and other properties stay unchanged.
    /// </summary>
    internal void CopyPointCloudColorsFrom( RenderSettings otherRenderSettings ) {
      if( otherRenderSettings == null )
        return;

      foreach( var kvp in this.PointCloudProperties ) {
        string key = kvp.Key;
        if( otherRenderSettings.PointCloudProperties.ContainsKey( key ) ) {
          // Assigns onto the existing PointCloudProperties object, so any other holder of that
          // object sees the new color.
          kvp.Value.UniformColor = otherRenderSettings.PointCloudProperties[key].UniformColor;
        }
      }
    }

    internal void CopyClippingRegionFrom( RenderSettings otherRenderSettings ) {
      // A null source or a null source region clears this region; otherwise the result of Clone is
      // stored, not the source's instance.
      this.ClippingRegion = otherRenderSettings?.ClippingRegion?.Clone();
    }
  }

  // links the stored render settings (RenderSettingStore) with the Revit geometry (View)
  public partial class RenderSettings {
    /// <summary>
    /// Null when built with the parameterless constructor; then Hidden reads false, DisplayStyle is
    /// Undefined, setting Hidden does nothing, and Serialize and Deserialize return at once.
    /// </summary>
    private View mView;
    public RenderSettings() {
      RenderSettingsStore = new RenderSettingsStore();
      mView = null;
    }

    public RenderSettings(View view) {
      RenderSettingsStore = new RenderSettingsStore();
      mView = view;
    }

    public List<PointCloudProperties> PointCloudPropertiesList {
      // Builds a new list on each call, so adding to or removing from it leaves the store
      // unchanged.
      get => RenderSettingsStore.PointCloudProperties.Values.ToList();
    }
    public Dictionary<string, PointCloudProperties> PointCloudProperties {
      // Returns the store's live dictionary, so edits go straight into what Serialize saves; a
      // later Deserialize swaps in a different dictionary.
      get => RenderSettingsStore.PointCloudProperties;
    }
    public PointCloudProperties GetPointCloudProperties( string name ) {
      // A missing name gives null rather than an exception.
      if( RenderSettingsStore.PointCloudProperties.TryGetValue( name, out PointCloudProperties props ) )
        return props;
      else
        return null;
    }
    public void SetPointCloudProperties( string name, PointCloudProperties props ) {
      // Adds a new entry or replaces the one with that name.
      RenderSettingsStore.PointCloudProperties[name] = props;
    }

    public float PointScalePercentage {
      get => RenderSettingsStore.PointScalePercentage;
      set => RenderSettingsStore.PointScalePercentage = value;
    }

    public float Brightness {
      get => RenderSettingsStore.Brightness;
      set => RenderSettingsStore.Brightness = value;
    }

    public float Contrast {
      get => RenderSettingsStore.Contrast;
      set => RenderSettingsStore.Contrast = value;
    }

    public float Opacity {
      get => RenderSettingsStore.Opacity;
      set => RenderSettingsStore.Opacity = value;
    }

    public float TomographicContrast {
      get => RenderSettingsStore.TomographicContrast;      
      set => RenderSettingsStore.TomographicContrast = value;      
    }

    public CLI.RenderMode RenderMode {
      get => RenderSettingsStore.RenderMode;
      set => RenderSettingsStore.RenderMode = value;
    }

    public bool HasRenderModeOverride {
      get => RenderSettingsStore.HasRenderModeOverride;
      set => RenderSettingsStore.HasRenderModeOverride = value;
    }
    public CLI.RenderMode RenderModeOverride {
      get => RenderSettingsStore.RenderModeOverride;
      set => RenderSettingsStore.RenderModeOverride = value;
    }

		/// <summary>
		/// Not stored; RevitRenderServer multiplies it into the maximum point size and the octree
		/// priority threshold.
		/// </summary>
		public float DpiScale {
			get; set;
		} = 1.0f;

    /// <summary>
    /// Serialize clears it; nothing in this class sets it to true.
    /// </summary>
    public bool IsDirty {
      get; set;
    } = false;

    public CLI.TriangleMesh TriangleMesh {
      get; set;
    } = null;

    public CLI.ClippingRegion ClippingRegion {
      get => RenderSettingsStore.ClippingRegion;
      set => RenderSettingsStore.ClippingRegion = value;
    }

    public bool UseCloudColorsInTomographicRenderModes {
      get => RenderSettingsStore.UseCloudColorsInTomographicRenderModes;
      set => RenderSettingsStore.UseCloudColorsInTomographicRenderModes = value;
    }
    public System.Windows.Media.Color TomographicColor {
      get => RenderSettingsStore.TomographicColor;
      set => RenderSettingsStore.TomographicColor = value;
    }

    /// <summary>
    /// Control the visibility of Real Capture point clouds within a view.
    /// Hiding the presence of the point cloud does not prevent the rendering
    /// of the triangle mesh.
    /// </summary>
    public bool Hidden {
      // Reads the view's own flag and not the store; false when there is no valid view.
      get => mView != null && mView.IsValidObject ? mView.ArePointCloudsHidden : false;
      set {
        // A transaction is opened only when the value actually differs, so setting the current
        // value does nothing.
        if( mView != null && mView.IsValidObject && mView.ArePointCloudsHidden != value ) {
          // Changing the view's property needs an open transaction on its document; the using
          // block disposes it after the commit.
          using( var tr = new Transaction( mView.Document, "set point clouds visibility" ) ) {
            tr.Start();
            mView.ArePointCloudsHidden = value;
            tr.Commit();
          }
          // Reads the flag again after the commit: if the view still has the old value, the change
          // was not applied, and the user gets a dialog instead of an exception.
          if( mView.ArePointCloudsHidden != value ) {
            RaiseHiddenCannotBeChangedError();
          }
        }
      }
    }

    public bool PanosHidden {
      get => RenderSettingsStore.PanosHidden;
      set => RenderSettingsStore.PanosHidden = value;
    }

    public string IsolatedPointCloudName {
      get => RenderSettingsStore.IsolatedPointCloudName;
      set => RenderSettingsStore.IsolatedPointCloudName = value;
    }

    public bool IsPointCloudEffectivelyVisible( string pointCloudName, PointCloudProperties props ) {
      // With no isolated cloud, each cloud's own Visible flag decides, and null props count as
      // hidden. With one isolated, only the exact name matches, whatever the flags say: with
      // IsolatedPointCloudName "A", "A" is visible and "B" is hidden even when its Visible is
      // true.
      if( string.IsNullOrEmpty( IsolatedPointCloudName ) ) {
        return props?.Visible ?? false;
      }
      else {
        return pointCloudName == IsolatedPointCloudName;
      }
    }

    public DisplayStyle DisplayStyle {
      get {
        if( mView != null && mView.IsValidObject )
          return mView.DisplayStyle;
        else
          return DisplayStyle.Undefined;
      }
    }
    public View View {
      get => mView;
    }

    public ColorMapModel CurrentColorMap {
      get => RenderSettingsStore.CurrentColorMap;
      set => RenderSettingsStore.CurrentColorMap = value;
    }

    // save/load render settings into extensible storage
    static void RaiseHiddenCannotBeChangedError() {
      // Modal dialog with a single OK button; Show blocks until it is closed.
      var task = new TaskDialog( "Cannot modify point cloud visibility" );
      task.MainInstruction = "Visibility cannot be modified for this view";
      task.MainContent =
          "This may occur due to one of the following reasons:\n" +
          "(1) The property is read-only. This may be controlled by a view template assigned to the view.\n" +
          "(2) Point clouds are not supported in the current view type.\n" +
          "(3) Another view setting or condition is preventing the change\n\n" +
          "Please verify the view type and settings, and ensure point cloud support is available before trying again.";
      task.CommonButtons = TaskDialogCommonButtons.Ok;
      task.Show();
    }

    internal void Deserialize() {
      // Needs a live view; otherwise the current store is kept.
      if( mView == null || !mView.IsValidObject )
        return;


      RenderSettingsStore settings = mView.LoadObjectFromExtensibleStorage<RenderSettingsStore>();
      // With nothing stored on the view, the current values stay in place.
      if( settings == null )
        return;

      // Replaces the whole store, so dictionaries or regions taken from the old store are no
      // longer the ones this object uses.
      this.RenderSettingsStore = settings;
      // The override is thus session-only: even if it was saved as true, it reads false after
      // loading.
      this.RenderSettingsStore.HasRenderModeOverride = false; // always turn off
    }

    internal void Serialize() {
      if( mView == null || !mView.IsValidObject )
        return;

      // Writes the entire store, point cloud entries included, then marks the settings clean.
      mView.SaveObjectToExtensibleStorage<RenderSettingsStore>( RenderSettingsStore );
      IsDirty = false;
    }

    internal void RemoveAllPointclouds() {
      // Clears only the stored per-cloud properties.
      RenderSettingsStore.PointCloudProperties.Clear();
    }

    internal void RemovePointcloud( string pcname ) {
      // A name that is not present is ignored by Dictionary.Remove.
      RenderSettingsStore.PointCloudProperties.Remove( pcname );
    }
  }
}
