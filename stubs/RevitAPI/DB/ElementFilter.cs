// Stand-in for Revit's API (Autodesk.Revit.DB): a test an element passes or not; the filters below are the ones called.
namespace Autodesk.Revit.DB;

public abstract partial class ElementFilter : IDisposable
{
    protected ElementFilter(bool inverted) => Inverted = inverted;

    public bool Inverted { get; }
    /// <summary>
    /// This is always true in this stub, even after Dispose, which does nothing. In Revit a
    /// disposed filter reports false.
    /// </summary>
    public bool IsValidObject => true;

    internal abstract bool Test(Element element);

    public bool PassesFilter(Element element) => Test(element) != Inverted;

    public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is { } element && PassesFilter(element);

    public void Dispose() { }
}

public abstract partial class ElementQuickFilter : ElementFilter
{
    protected ElementQuickFilter(bool inverted) : base(inverted) { }
}

public abstract partial class ElementSlowFilter : ElementFilter
{
    protected ElementSlowFilter(bool inverted) : base(inverted) { }
}

public partial class ElementClassFilter : ElementQuickFilter
{
    public ElementClassFilter(Type type) : this(type, false) { }
    public ElementClassFilter(Type type, bool inverted) : base(inverted)
    {
        // This stub accepts any Element subclass. Revit rejects some classes, such as Room, which
        // must be filtered through a native base class.
        if (!typeof(Element).IsAssignableFrom(type)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{type.Name} is not an element class.");
        ElementType = type;
    }

    public Type ElementType { get; }
    internal override bool Test(Element element) => ElementType.IsInstanceOfType(element);
}

public partial class ElementMulticlassFilter : ElementQuickFilter
{
    private readonly List<Type> _types;
    public ElementMulticlassFilter(IList<Type> types) : this(types, false) { }
    public ElementMulticlassFilter(IList<Type> types, bool inverted) : base(inverted) => _types = types.ToList();
    internal override bool Test(Element element) => _types.Any(t => t.IsInstanceOfType(element));
}

public partial class ElementCategoryFilter : ElementQuickFilter
{
    public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
    public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
    public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
    public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) => CategoryId = categoryId;

    public ElementId CategoryId { get; }
    internal override bool Test(Element element) => element.Get<long?>("Category") is { } category && category == CategoryId.Value;
}

public partial class ElementMulticategoryFilter : ElementQuickFilter
{
    private readonly HashSet<long> _categories;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted)
        => _categories = categories.Select(c => (long)c).ToHashSet();
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted)
        => _categories = categoryIds.Select(c => c.Value).ToHashSet();
    internal override bool Test(Element element) => element.Get<long?>("Category") is { } category && _categories.Contains(category);
}

public partial class ElementIsElementTypeFilter : ElementQuickFilter
{
    public ElementIsElementTypeFilter() : this(false) { }
    public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
    internal override bool Test(Element element) => element is ElementType;
}

public partial class ElementOwnerViewFilter : ElementQuickFilter
{
    private readonly ElementId _viewId;
    public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
    public ElementOwnerViewFilter(ElementId viewId, bool inverted) : base(inverted) => _viewId = viewId;
    internal override bool Test(Element element) => element.OwnerViewId == _viewId;
}

public partial class BoundingBoxIntersectsFilter : ElementQuickFilter
{
    private readonly Outline _outline;
    private readonly double _tolerance;
    public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
    public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
    public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
    public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted)
    {
        _outline = outline;
        _tolerance = tolerance;
    }
    internal override bool Test(Element element)
        => element.get_BoundingBox(null) is { } box && _outline.Intersects(new Outline(box.Transform.OfPoint(box.Min), box.Transform.OfPoint(box.Max)), _tolerance);
}

public partial class ExtensibleStorageFilter : ElementQuickFilter
{
    private readonly Guid _schemaGuid;
    public ExtensibleStorageFilter(Guid schemaGuid) : this(schemaGuid, false) { }
    public ExtensibleStorageFilter(Guid schemaGuid, bool inverted) : base(inverted) => _schemaGuid = schemaGuid;
    internal override bool Test(Element element) => element.GetEntitySchemaGuids().Contains(_schemaGuid);
}

public partial class LogicalOrFilter : ElementLogicalFilter
{
    public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 }, false) { }
    public LogicalOrFilter(IList<ElementFilter> filters) : this(filters, false) { }
    public LogicalOrFilter(IList<ElementFilter> filters, bool inverted) : base(filters, inverted) { }
    internal override bool Test(Element element) => Filters.Any(f => f.PassesFilter(element));
}

public partial class LogicalAndFilter : ElementLogicalFilter
{
    public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 }, false) { }
    public LogicalAndFilter(IList<ElementFilter> filters) : this(filters, false) { }
    public LogicalAndFilter(IList<ElementFilter> filters, bool inverted) : base(filters, inverted) { }
    internal override bool Test(Element element) => Filters.All(f => f.PassesFilter(element));
}

public abstract partial class ElementLogicalFilter : ElementFilter
{
    protected ElementLogicalFilter(IList<ElementFilter> filters, bool inverted) : base(inverted)
    {
        if (filters.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("A logical filter needs filters.");
        Filters = filters.ToList();
    }

    internal List<ElementFilter> Filters { get; }
    public IList<ElementFilter> GetFilters() => Filters.ToList();
}
