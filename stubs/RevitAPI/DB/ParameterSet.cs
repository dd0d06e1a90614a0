// Stand-in for Revit's API (Autodesk.Revit.DB): a set of parameters.
namespace Autodesk.Revit.DB;

public partial class ParameterSet : IEnumerable<Parameter>
{
    private readonly List<Parameter> _items = new();

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    /// <summary>
    /// Duplicates are added and true is always returned; Revit's set returns false for an item it
    /// already holds.
    /// </summary>
    public bool Insert(Parameter item) { _items.Add(item); return true; }
    public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
