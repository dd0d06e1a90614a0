// Stand-in for Revit's API (Autodesk.Revit.DB): the layers of a host type, exterior to interior,
// with its shells and core; each layer is its own region (no vertical compounding here).
using System.Text.Json;

namespace Autodesk.Revit.DB;

public partial class CompoundStructure : IStoredValue
{
    private readonly List<CompoundStructureLayer> _layers = new();
    private int _exteriorShell;
    private int _interiorShell;

    private CompoundStructure() { }

    public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
    {
        if (layers is null || layers.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("A compound structure needs layers.");
        var structure = new CompoundStructure();
        structure.SetLayers(layers);
        return structure;
    }

    public int LayerCount => _layers.Count;
    public double CutoffHeight { get; set; }
    public double SampleHeight { get; set; } = 20.0;
    public EndCapCondition EndCap { get; set; } = EndCapCondition.NoEndCap;
    public OpeningWrappingCondition OpeningWrapping { get; set; } = OpeningWrappingCondition.None;
    public int StructuralMaterialIndex { get; set; } = -1;
    public int VariableLayerIndex { get; set; } = -1;
    /// <summary>
    /// Always true in this stub, unlike Revit, where it turns false once the object has been
    /// disposed or is otherwise no longer valid.
    /// </summary>
    public bool IsValidObject => true;

    public IList<CompoundStructureLayer> GetLayers() => _layers.Select(l => l.Copy()).ToList();

    public void SetLayers(IList<CompoundStructureLayer> layers)
    {
        _layers.Clear();
        int id = 0;
        foreach (CompoundStructureLayer layer in layers)
        {
            CompoundStructureLayer copy = layer.Copy();
            copy.LayerId = id++;
            _layers.Add(copy);
        }
        _exteriorShell = Math.Min(_exteriorShell, _layers.Count);
        _interiorShell = Math.Min(_interiorShell, _layers.Count - _exteriorShell);
        if (StructuralMaterialIndex >= _layers.Count) StructuralMaterialIndex = -1;
    }

    public double GetWidth() => _layers.Sum(l => l.Width);

    public double GetLayerWidth(int layerIndex) => Layer(layerIndex).Width;

    public void SetLayerWidth(int layerIndex, double width)
    {
        if (width < 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(width), "A layer width cannot be negative.");
        Layer(layerIndex).Width = width;
    }

    public ElementId GetMaterialId(int layerIndex) => Layer(layerIndex).MaterialId;
    public void SetMaterialId(int layerIndex, ElementId materialId) => Layer(layerIndex).MaterialId = materialId;
    public MaterialFunctionAssignment GetLayerFunction(int layerIndex) => Layer(layerIndex).Function;

    private CompoundStructureLayer Layer(int index)
        => index >= 0 && index < _layers.Count ? _layers[index] : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));

    public int GetNumberOfShellLayers(ShellLayerType shellLayerType) => shellLayerType == ShellLayerType.Exterior ? _exteriorShell : _interiorShell;

    public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers)
    {
        int other = shellLayerType == ShellLayerType.Exterior ? _interiorShell : _exteriorShell;
        if (numLayers < 0 || numLayers + other > _layers.Count)
            throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(numLayers), "The shells cannot hold more layers than the structure has.");
        if (shellLayerType == ShellLayerType.Exterior) _exteriorShell = numLayers; else _interiorShell = numLayers;
    }

    public int GetFirstCoreLayerIndex() => _exteriorShell;
    public int GetLastCoreLayerIndex() => _layers.Count - 1 - _interiorShell;

    /// <summary>
    /// Both values are fixed here (never vertically compound, always vertically homogeneous),
    /// whereas Revit reports them from the structure's actual regions.
    /// </summary>
    public bool IsVerticallyCompound => false;
    public bool IsVerticallyHomogeneous() => true;
    public bool HasStructuralDeck => _layers.Any(l => l.Function == MaterialFunctionAssignment.StructuralDeck);

    public IList<int> GetRegionIds() => Enumerable.Range(0, _layers.Count).ToList();
    public int GetLayerAssociatedToRegion(int regionId) => regionId >= 0 && regionId < _layers.Count ? regionId : -1;
    /// <summary>
    /// Every region counts as rectangular in this stub, whatever its id; Revit checks the actual
    /// shape of the region.
    /// </summary>
    public bool IsRectangularRegion(int regionId) => true;

    /// <summary>The region of a layer in the (offset from exterior, height) plane.</summary>
    public BoundingBoxUV GetRegionEnvelope(int regionId)
    {
        double start = _layers.Take(regionId).Sum(l => l.Width);
        return new BoundingBoxUV(start, 0, start + Layer(regionId).Width, SampleHeight);
    }

    /// <summary>
    /// Both return an empty list in this stub whatever the argument, whereas Revit lists the
    /// structure's extendable regions and its wall sweeps or reveals of the given type.
    /// </summary>
    public IList<int> GetExtendableRegionIds(bool top) => new List<int>();
    public IList<WallSweepInfo> GetWallSweepsInfo(WallSweepType wallSweepType) => new List<WallSweepInfo>();

    internal CompoundStructure Copy()
    {
        var copy = new CompoundStructure
        {
            CutoffHeight = CutoffHeight,
            SampleHeight = SampleHeight,
            EndCap = EndCap,
            OpeningWrapping = OpeningWrapping,
            StructuralMaterialIndex = StructuralMaterialIndex,
            VariableLayerIndex = VariableLayerIndex,
        };
        copy._layers.AddRange(_layers.Select(l => l.Copy()));
        copy._exteriorShell = _exteriorShell;
        copy._interiorShell = _interiorShell;
        return copy;
    }

    void IStoredValue.WriteStored(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteNumber("exteriorShell", _exteriorShell);
        writer.WriteNumber("interiorShell", _interiorShell);
        writer.WriteNumber("structuralMaterialIndex", StructuralMaterialIndex);
        writer.WriteNumber("variableLayerIndex", VariableLayerIndex);
        writer.WriteNumber("sampleHeight", SampleHeight);
        writer.WriteNumber("cutoffHeight", CutoffHeight);
        writer.WriteString("endCap", EndCap.ToString());
        writer.WriteString("openingWrapping", OpeningWrapping.ToString());
        writer.WriteStartArray("layers");
        foreach (CompoundStructureLayer layer in _layers)
        {
            writer.WriteStartObject();
            writer.WriteNumber("width", layer.Width);
            writer.WriteString("function", layer.Function.ToString());
            writer.WriteNumber("material", layer.MaterialId.Value);
            writer.WriteBoolean("capFlag", layer.LayerCapFlag);
            writer.WriteNumber("deckProfile", layer.DeckProfileId.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    internal static object ReadStored(JsonElement json)
    {
        var layers = json.GetProperty("layers").EnumerateArray().Select(l => new CompoundStructureLayer(
            l.GetProperty("width").GetDouble(), Enum.Parse<MaterialFunctionAssignment>(l.GetProperty("function").GetString()!),
            new ElementId(l.GetProperty("material").GetInt64()))
        {
            LayerCapFlag = l.GetProperty("capFlag").GetBoolean(),
            DeckProfileId = new ElementId(l.GetProperty("deckProfile").GetInt64()),
        }).ToList();
        var structure = new CompoundStructure
        {
            StructuralMaterialIndex = json.GetProperty("structuralMaterialIndex").GetInt32(),
            VariableLayerIndex = json.GetProperty("variableLayerIndex").GetInt32(),
            SampleHeight = json.GetProperty("sampleHeight").GetDouble(),
            CutoffHeight = json.GetProperty("cutoffHeight").GetDouble(),
            EndCap = Enum.Parse<EndCapCondition>(json.GetProperty("endCap").GetString()!),
            OpeningWrapping = Enum.Parse<OpeningWrappingCondition>(json.GetProperty("openingWrapping").GetString()!),
        };
        structure.SetLayers(layers);
        structure._exteriorShell = json.GetProperty("exteriorShell").GetInt32();
        structure._interiorShell = json.GetProperty("interiorShell").GetInt32();
        return structure;
    }
}

public partial class WallSweepInfo
{
    public WallSweepInfo(WallSweepType type, bool vertical)
    {
        WallSweepType = type;
        IsVertical = vertical;
    }

    public WallSweepType WallSweepType { get; }
    public bool IsVertical { get; }
    public double Distance { get; set; }
    public ElementId ProfileId { get; set; } = ElementId.InvalidElementId;
    public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
}
