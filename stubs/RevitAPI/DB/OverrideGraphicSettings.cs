// Stand-in for Revit's API (Autodesk.Revit.DB): graphic overrides of an element or category in a view.
namespace Autodesk.Revit.DB;

public partial class OverrideGraphicSettings : IStoredValue
{
    public const int InvalidPenNumber = -1;

    public OverrideGraphicSettings() { }

    public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
    public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
    public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public Color CutBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
    public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public ElementId CutBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public int ProjectionLineWeight { get; private set; } = InvalidPenNumber;
    public int CutLineWeight { get; private set; } = InvalidPenNumber;
    public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
    public bool IsSurfaceBackgroundPatternVisible { get; private set; } = true;
    public bool IsCutForegroundPatternVisible { get; private set; } = true;
    public bool IsCutBackgroundPatternVisible { get; private set; } = true;
    public bool Halftone { get; private set; }
    public int Transparency { get; private set; }
    public ViewDetailLevel DetailLevel { get; private set; } = ViewDetailLevel.Undefined;

    public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { SurfaceBackgroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetCutBackgroundPatternColor(Color color) { CutBackgroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
    public OverrideGraphicSettings SetCutLinePatternId(ElementId id) { CutLinePatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { SurfaceBackgroundPatternId = id; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId id) { CutBackgroundPatternId = id; return this; }
    /// <summary>
    /// Any weight is stored here, unlike Revit, which throws ArgumentOutOfRangeException unless the
    /// pen number is 1 to 16 or InvalidPenNumber; SetCutLineWeight below does the same.
    /// </summary>
    public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
    public OverrideGraphicSettings SetCutLineWeight(int weight) { CutLineWeight = weight; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternVisible(bool visible) { IsSurfaceBackgroundPatternVisible = visible; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
    public OverrideGraphicSettings SetCutBackgroundPatternVisible(bool visible) { IsCutBackgroundPatternVisible = visible; return this; }
    public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }

    public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
    {
        if (transparency is < 0 or > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(transparency), "Transparency is 0 to 100.");
        Transparency = transparency;
        return this;
    }

    public OverrideGraphicSettings SetDetailLevel(ViewDetailLevel detailLevel) { DetailLevel = detailLevel; return this; }

    internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();

    private static readonly System.Reflection.PropertyInfo[] Stored = typeof(OverrideGraphicSettings).GetProperties()
        .Where(p => p.CanRead && p.GetSetMethod(true) is not null).OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();

    void IStoredValue.WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        foreach (System.Reflection.PropertyInfo property in Stored)
        {
            writer.WritePropertyName(property.Name);
            DocumentFile.WriteValue(writer, property.GetValue(this));
        }
        writer.WriteEndObject();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
    {
        var settings = new OverrideGraphicSettings();
        foreach (System.Reflection.PropertyInfo property in Stored)
            if (json.TryGetProperty(property.Name, out System.Text.Json.JsonElement value))
                property.SetValue(settings, DocumentFile.ReadValue(value));
        return settings;
    }
}
