// Stand-in for Revit's API (Autodesk.Revit.DB): a set of elements.
namespace Autodesk.Revit.DB;

public partial class ElementSet : IEnumerable<Element>
{
    private readonly List<Element> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(Element element)
    {
        if (_items.Contains(element)) return false;
        _items.Add(element);
        return true;
    }
    public bool Contains(Element element) => _items.Contains(element);
    public void Clear() => _items.Clear();
    public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
