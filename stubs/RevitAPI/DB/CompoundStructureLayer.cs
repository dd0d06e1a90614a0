// Stand-in for Revit's API (Autodesk.Revit.DB): one layer of a compound structure.
namespace Autodesk.Revit.DB;

public partial class CompoundStructureLayer
{
    public CompoundStructureLayer() { }

    public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
    {
        if (width < 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(width), "A layer width cannot be negative.");
        Width = width;
        Function = function;
        MaterialId = materialId;
    }

    public double Width { get; set; }
    public MaterialFunctionAssignment Function { get; set; }
    public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    public int LayerId { get; internal set; }
    public bool LayerCapFlag { get; set; } = true;
    public ElementId DeckProfileId { get; set; } = ElementId.InvalidElementId;
    public DeckEmbeddingType DeckEmbeddingType { get; set; }
    /// <summary>
    /// Always true in this stub, unlike Revit, where it turns false once the object is disposed.
    /// </summary>
    public bool IsValidObject => true;

    internal CompoundStructureLayer Copy() => new(Width, Function, MaterialId)
    {
        LayerId = LayerId,
        LayerCapFlag = LayerCapFlag,
        DeckProfileId = DeckProfileId,
        DeckEmbeddingType = DeckEmbeddingType,
    };
}
