// Stand-in for Revit's API (Autodesk.Revit.DB): an array of model curves.
namespace Autodesk.Revit.DB;

public partial class ModelCurveArray : IEnumerable<ModelCurve>
{
    private readonly List<ModelCurve> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(ModelCurve curve) => _items.Add(curve);
    public ModelCurve this[int index] => _items[index];
    public IEnumerator<ModelCurve> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
