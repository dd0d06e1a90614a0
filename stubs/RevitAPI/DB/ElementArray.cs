// Stand-in for Revit's API (Autodesk.Revit.DB): an array of elements.
namespace Autodesk.Revit.DB;

public partial class ElementArray : IEnumerable<Element>
{
    private readonly List<Element> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Element element) => _items.Add(element);
    public Element this[int index] => _items[index];
    public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
