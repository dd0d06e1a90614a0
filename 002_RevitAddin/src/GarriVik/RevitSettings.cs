/*
 * Persistence models for render settings, serialized opt-in with Newtonsoft so that only members
 * marked JsonProperty are stored. RenderSettingsStore holds the view-wide values and a map from
 * name to PointCloudProperties; selection, element id and load state on each cloud are
 * runtime-only and are left out. Unknown JSON members go into an extension dictionary and are
 * written back on save.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Media;
using UIComponents;

namespace GarriVik {
  [JsonObject(MemberSerialization.OptIn)]
  public class PointCloudProperties {
    [JsonProperty]
    public string PrettyName { get; set; } = "";

    [JsonProperty]
    public bool Visible { get; set; } = true;

    /// <summary>
    /// Not marked JsonProperty, so selection is false again after loading.
    /// </summary>
    public bool Selected { get; set; } = false;

    [JsonProperty]
    public Color UniformColor { get; set; }

    /// <summary>
    /// Runtime-only, set within this assembly and never saved.
    /// </summary>
    public Autodesk.Revit.DB.ElementId ElementId { get; internal set; } = null;
    public bool Loaded { get; internal set; } = false;
  }

  // This model's purpose is a persistence model for
  // serializing/deserializing render settings to/from extensible storage
  [JsonObject(MemberSerialization.OptIn)]
  public class RenderSettingsStore {
    [JsonProperty]
    public float PointScalePercentage { get; set; }

    [JsonProperty]
    public float Brightness { get; set; }

    [JsonProperty]
    public float Contrast { get; set; }

    [JsonProperty]
    public float TomographicContrast { get; set; }

    [JsonProperty]
    public float Opacity { get; set; } = 1.0f;

    [JsonProperty]
    public CLI.RenderMode RenderMode { get; set; }

    [JsonProperty]
    public bool HasRenderModeOverride { get; set; } = false;

    [JsonProperty]
    public CLI.RenderMode RenderModeOverride { get; set; } = CLI.RenderMode.PASS_FAIL;

    /// <summary>
    /// Holds JSON members this class does not know, so stored data for other fields survives a load
    /// and save.
    /// </summary>
    [JsonExtensionData]
    private Dictionary<string, JToken> _additionalData;

    [JsonProperty]
    public bool UseCloudColorsInTomographicRenderModes { get; set; }

    [JsonProperty]
    public Color TomographicColor { get; set; } = Globals.ColorTomographicDefault;

    [JsonProperty]
    public Dictionary<string, PointCloudProperties> PointCloudProperties {
      get; set;
    } = new Dictionary<string, PointCloudProperties>();

    [JsonProperty]
    [JsonConverter( typeof( CliClippingRegionConverter ) )]
    public CLI.ClippingRegion ClippingRegion { get; set; }

    [JsonProperty]
    public bool PanosHidden { get; set; } = false;

    [JsonProperty]
    public string IsolatedPointCloudName { get; set; }

    [JsonProperty]
    public ColorMapModel CurrentColorMap { get; set; } = new ColorMapModel();

    /// <summary>
    /// Defaults for a view with no stored settings: 100 percent point scale, brightness 0, contrast
    /// 1, full opacity, real colors and no active override. Newtonsoft calls this constructor
    /// before filling in stored values, so any member missing from the JSON keeps these defaults.
    /// </summary>
    public RenderSettingsStore() {
      PointScalePercentage = 100;
      Brightness = 0;
      Contrast = 1;
      TomographicContrast = 0.01f;
      Opacity = 1.0f;
      RenderMode = CLI.RenderMode.REAL_COLORS;
      HasRenderModeOverride = false;
      RenderModeOverride = CLI.RenderMode.PASS_FAIL;
      PointCloudProperties = new Dictionary<string, PointCloudProperties>();
      _additionalData = new Dictionary<string, JToken>();
    }
  }
}
