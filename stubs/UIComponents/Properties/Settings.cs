// Stand-in for the product UI library (UIComponents.Properties): the user settings, kept as JSON under the user's
// application data folder.
using Newtonsoft.Json;

namespace UIComponents.Properties;

public class Settings
{
    public static string FilePath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quabevel", "settings.json");

    private static Settings? s_default;
    public static Settings Default => s_default ??= Load();

    public int RevitPointCloudQueryApiSupport { get; set; }
    public int RevitPointCloudQueryMaxLevel { get; set; } = 22;
    public float RevitPointCloudQuerySpacing { get; set; } = 0f;
    public double RevitPanoFarPlane { get; set; } = 100.0;
    public float RevitFitPlaneInlierThreshold { get; set; } = 0.01f;
    public uint RevitFitPlaneWindowSize { get; set; } = 10;
    public bool RevitTessellateViewSpecific { get; set; }
    public string RevitTessellateDetailLevel { get; set; } = "Fine";
    public bool RevitTessellateIncludeNonVisibleObjects { get; set; }

    private static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (JsonException) { }
        return new Settings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
