// Stand-in for Revit's API (Autodesk.Revit.DB): a roof.
namespace Autodesk.Revit.DB;

public partial class RoofBase : HostObject
{
    protected RoofBase() { }

    internal override Type? TypeClass => typeof(RoofType);

    public RoofType RoofType
    {
        get => (RoofType)Document.GetElement(GetTypeId())!;
        set => ChangeTypeId(value.Id);
    }

    public override ElementId LevelId => ParameterValue<ElementId>(BuiltInParameter.ROOF_BASE_LEVEL_PARAM) ?? base.LevelId;

    /// <summary>
    /// Always null in this stub; Revit gives the grids of a roof that has them, such as sloped
    /// glazing.
    /// </summary>
    public CurtainGridSet? CurtainGrids => null;

    internal override void OnTypeChanged() => Set("Name", RoofType.Name);
}

public partial class CurtainGridSet : IEnumerable<CurtainGrid>
{
    private readonly List<CurtainGrid> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public IEnumerator<CurtainGrid> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
