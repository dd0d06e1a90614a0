// Stand-in for Revit's API (Autodesk.Revit.DB): a query over a document's elements (all, those in a
// view, or a given set), narrowed by class, category and filters.
namespace Autodesk.Revit.DB;

public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
{
    private readonly Document _document;
    private readonly Func<IEnumerable<Element>> _source;
    private readonly List<Func<Element, bool>> _tests = new();
    private bool _typesOrInstancesChosen;

    public FilteredElementCollector(Document document)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        _source = () => _document.AllElements;
    }

    /// <summary>The elements seen in a view: model elements and the view's own annotation, never types.</summary>
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        if (document.GetElement(viewId) is not View view) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
        _source = () => _document.AllElements.Where(e => e is not ElementType && e is not View
            && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId) && !view.HiddenElementIds.Contains(e.Id));
        _typesOrInstancesChosen = true;
    }

    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        if (elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The id set is empty.");
        List<ElementId> ids = elementIds.ToList();
        _source = () => ids.Select(id => _document.GetElement(id)).OfType<Element>();
    }

    private FilteredElementCollector Add(Func<Element, bool> test)
    {
        _tests.Add(test);
        return this;
    }

    public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
    public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => WherePasses(new ElementCategoryFilter(categoryId));
    public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter.PassesFilter);

    public FilteredElementCollector WhereElementIsElementType()
    {
        _typesOrInstancesChosen = true;
        return Add(e => e is ElementType);
    }

    public FilteredElementCollector WhereElementIsNotElementType()
    {
        _typesOrInstancesChosen = true;
        return Add(e => e is not ElementType);
    }

    public FilteredElementCollector WhereElementIsViewIndependent() => Add(e => e.OwnerViewId == ElementId.InvalidElementId);

    public FilteredElementCollector OwnedByView(ElementId viewId) => Add(e => e.OwnerViewId == viewId);

    public FilteredElementCollector Excluding(ICollection<ElementId> elementIds)
    {
        var excluded = elementIds.ToHashSet();
        return Add(e => !excluded.Contains(e.Id));
    }

    public FilteredElementCollector UnionWith(FilteredElementCollector other)
    {
        var mine = Collect().Select(e => e.Id).ToHashSet();
        var theirs = other.Collect().Select(e => e.Id).ToHashSet();
        mine.UnionWith(theirs);
        // Builds and returns a new collector over the merged ids and leaves this one unchanged,
        // whereas Revit's UnionWith changes this collector and returns it.
        var union = new FilteredElementCollector(_document, mine.Count == 0 ? new[] { ElementId.InvalidElementId } : mine.ToList());
        union._typesOrInstancesChosen = true;
        return union;
    }

    public FilteredElementCollector IntersectWith(FilteredElementCollector other)
    {
        var theirs = other.Collect().Select(e => e.Id).ToHashSet();
        return Add(e => theirs.Contains(e.Id));
    }

    private IEnumerable<Element> Collect()
    {
        if (_tests.Count == 0 && !_typesOrInstancesChosen)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The collector needs a filter before it is iterated.");
        // Results come sorted by id here; Revit promises no order.
        return _source().Where(e => _tests.All(test => test(e))).OrderBy(e => e.Id.Value).ToList();
    }

    public IList<Element> ToElements() => Collect().ToList();
    public ICollection<ElementId> ToElementIds() => Collect().Select(e => e.Id).ToList();
    public Element? FirstElement() => Collect().FirstOrDefault();
    public ElementId FirstElementId() => Collect().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    public int GetElementCount() => Collect().Count();
    public IEnumerator<Element> GetEnumerator() => Collect().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public FilteredElementIdIterator GetElementIdIterator() => new(ToElementIds().ToList());
    public bool IsValidObject => true;
    /// <summary>
    /// Does nothing here; Revit's Dispose frees the collector's native resources.
    /// </summary>
    public void Dispose() { }
}

public partial class FilteredElementIdIterator : IEnumerator<ElementId>
{
    private readonly List<ElementId> _ids;
    private int _index = -1;
    internal FilteredElementIdIterator(List<ElementId> ids) => _ids = ids;
    public ElementId Current => _ids[_index];
    object System.Collections.IEnumerator.Current => Current;
    public bool MoveNext() => ++_index < _ids.Count;
    public void Reset() => _index = -1;
    public void Dispose() { }
}
