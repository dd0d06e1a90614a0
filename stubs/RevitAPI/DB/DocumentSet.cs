// Stand-in for Revit's API (Autodesk.Revit.DB): a set of documents (the application's open documents).
namespace Autodesk.Revit.DB;

public partial class DocumentSet : IEnumerable<Document>
{
    private readonly List<Document> _items;

    public DocumentSet() => _items = new List<Document>();
    internal DocumentSet(IEnumerable<Document> items) => _items = items.ToList();

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Contains(Document document) => _items.Contains(document);
    public bool Insert(Document document)
    {
        if (_items.Contains(document)) return false;
        _items.Add(document);
        return true;
    }
    public IEnumerator<Document> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
