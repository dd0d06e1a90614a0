// Stand-in for Revit's API (Autodesk.Revit.DB): an array of curve arrays (profiles).
namespace Autodesk.Revit.DB;

public partial class CurveArrArray : IEnumerable<CurveArray>
{
    private readonly List<CurveArray> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(CurveArray curves) => _items.Add(curves);
    public CurveArray this[int index] => _items[index];
    public IEnumerator<CurveArray> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
