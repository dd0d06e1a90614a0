// Stand-in for Revit's API (Autodesk.Revit.DB): a set of categories (those of the selected elements).
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class CategorySet : IEnumerable
{
    private readonly List<Category> _items = new();

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;

    public bool Insert(Category category)
    {
        if (category == null || Contains(category)) return false;
        _items.Add(category);
        return true;
    }

    public bool Contains(Category category) => _items.Any(c => c.Id == category.Id);

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
