// Stand-in for Revit's API (Autodesk.Revit.DB): a material (colour, transparency, patterns, assets).
namespace Autodesk.Revit.DB;

public partial class Material : Element
{
    protected Material() { }

    /// <summary>
    /// Only blank names and names already in use are refused here. Revit also refuses material
    /// names that contain characters not allowed in element names.
    /// </summary>
    public static ElementId Create(Document document, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A material name cannot be empty.");
        if (document.AllElements.OfType<Material>().Any(m => m.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The material name '{name}' is already in use.");
        var material = document.AddElement(new Material(), BuiltInCategory.OST_Materials);
        material.Data["Name"] = name;
        material.Data["Color"] = new Color(127, 127, 127);
        return material.Id;
    }

    public override string Name
    {
        get => base.Name;
        set
        {
            if (Document.AllElements.OfType<Material>().Any(m => !ReferenceEquals(m, this) && m.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The material name '{value}' is already in use.");
            base.Name = value;
        }
    }

    public Material Duplicate(string name) => (Material)Document.GetElement(CopyAs(name))!;

    private ElementId CopyAs(string name)
    {
        ElementId id = Create(Document, name);
        var copy = (Material)Document.GetElement(id)!;
        foreach (var (key, value) in Data)
            if (key is not "UniqueId" and not "Name" and not "VersionGuid") copy.Set(key, value);
        return id;
    }

    public Color Color { get => Get<Color>("Color") ?? Color.InvalidColorValue; set => Set("Color", value); }
    public int Transparency
    {
        get => Get<int>("Transparency");
        set
        {
            if (value is < 0 or > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(value), "Transparency is 0 to 100.");
            Set("Transparency", value);
        }
    }
    public int Shininess { get => Get<int>("Shininess"); set => Set("Shininess", value); }
    public int Smoothness { get => Get<int?>("Smoothness") ?? 50; set => Set("Smoothness", value); }
    public bool UseRenderAppearanceForShading { get => Get<bool>("UseRenderAppearanceForShading"); set => Set("UseRenderAppearanceForShading", value); }
    public string MaterialCategory { get => Get<string>("MaterialCategory") ?? string.Empty; set => Set("MaterialCategory", value); }
    public string MaterialClass { get => Get<string>("MaterialClass") ?? string.Empty; set => Set("MaterialClass", value); }
    public ElementId AppearanceAssetId { get => IdOf("AppearanceAssetId"); set => Set("AppearanceAssetId", value); }
    public ElementId StructuralAssetId { get => IdOf("StructuralAssetId"); set => Set("StructuralAssetId", value); }
    public ElementId ThermalAssetId { get => IdOf("ThermalAssetId"); set => Set("ThermalAssetId", value); }
    public ElementId CutBackgroundPatternId { get => IdOf("CutBackgroundPatternId"); set => Set("CutBackgroundPatternId", value); }
    public ElementId CutForegroundPatternId { get => IdOf("CutForegroundPatternId"); set => Set("CutForegroundPatternId", value); }
    public ElementId SurfaceBackgroundPatternId { get => IdOf("SurfaceBackgroundPatternId"); set => Set("SurfaceBackgroundPatternId", value); }
    public ElementId SurfaceForegroundPatternId { get => IdOf("SurfaceForegroundPatternId"); set => Set("SurfaceForegroundPatternId", value); }

    private ElementId IdOf(string key) => Get<ElementId>(key) ?? ElementId.InvalidElementId;
}
