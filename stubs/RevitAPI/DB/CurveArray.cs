// Stand-in for Revit's API (Autodesk.Revit.DB): an array of curves.
namespace Autodesk.Revit.DB;

public partial class CurveArray : IEnumerable<Curve>
{
    private readonly List<Curve> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Curve curve) => _items.Add(curve);
    public void Clear() => _items.Clear();
    public Curve this[int index] => _items[index];
    public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
