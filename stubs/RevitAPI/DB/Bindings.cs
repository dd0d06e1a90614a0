// Stand-in for Revit's API (Autodesk.Revit.DB): parameter bindings: a shared or project parameter bound
// to categories as an instance or type parameter; bound elements carry it. Each binding is kept on a
// SharedParameterElement/ParameterElement of the document (saved with it).
namespace Autodesk.Revit.DB;

public abstract partial class Binding
{
}

public abstract partial class ElementBinding : Binding
{
    protected ElementBinding(CategorySet categories) => Categories = categories;
    public CategorySet Categories { get; set; }
}

public partial class InstanceBinding : ElementBinding
{
    public InstanceBinding(CategorySet categories) : base(categories) { }
}

public partial class TypeBinding : ElementBinding
{
    public TypeBinding(CategorySet categories) : base(categories) { }
}

public partial class CategorySet : IEnumerable<Category>
{
    private readonly List<Category> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(Category category)
    {
        if (_items.Any(c => c.Id == category.Id)) return false;
        _items.Add(category);
        return true;
    }
    public bool Contains(Category category) => _items.Any(c => c.Id == category.Id);
    public int Erase(Category category) => _items.RemoveAll(c => c.Id == category.Id);
    public void Clear() => _items.Clear();
    public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class ParameterElement : Element
{
    protected ParameterElement() { }

    internal string ParameterName => Get<string>("Name") ?? string.Empty;
    internal ForgeTypeId DataType => new(Get<string>("DataType") ?? string.Empty);
    internal bool IsInstanceBinding => Get<bool>("Instance");
    internal long[] BoundCategories => Get<long[]>("Categories") ?? Array.Empty<long>();
    internal virtual Guid SharedGuid => Guid.Empty;

    public InternalDefinition GetDefinition()
        => new(ParameterName, BuiltInParameter.INVALID, DefinitionFile.StorageOf(DataType)) { DataTypeId = DataType, ParameterElementId = Id };

    internal string SlotKey => SharedGuid != Guid.Empty ? ParameterSlot.KeyOf(SharedGuid) : ParameterSlot.KeyOfName(ParameterName);

    internal bool Binds(Element element)
        => element.Get<long?>("Category") is { } category && BoundCategories.Contains(category) && (element is ElementType) != IsInstanceBinding;

    internal ElementBinding ToBinding()
    {
        var set = new CategorySet();
        foreach (long c in BoundCategories) set.Insert(Document.CategoryFor((BuiltInCategory)c));
        return IsInstanceBinding ? new InstanceBinding(set) : new TypeBinding(set);
    }
}

public partial class SharedParameterElement : ParameterElement
{
    protected SharedParameterElement() { }

    public Guid GuidValue => Get<Guid?>("Guid") ?? Guid.Empty;
    internal override Guid SharedGuid => GuidValue;

    public static SharedParameterElement? Lookup(Document document, Guid guid)
        => document.AllElements.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);

    internal static SharedParameterElement Make(Document document, ExternalDefinition definition)
    {
        var element = document.AddElement(new SharedParameterElement());
        element.Data["Name"] = definition.Name;
        element.Data["Guid"] = definition.GUID;
        element.Data["DataType"] = definition.GetDataType().TypeId;
        return element;
    }
}

public partial class BindingMap : IEnumerable<Binding>
{
    private readonly Document _document;
    internal BindingMap(Document document) => _document = document;

    private IEnumerable<ParameterElement> Bound => _document.AllElements.OfType<ParameterElement>().Where(p => p.BoundCategories.Length > 0);

    private ParameterElement? Find(Definition definition) => definition switch
    {
        ExternalDefinition e => SharedParameterElement.Lookup(_document, e.GUID),
        InternalDefinition { ParameterElementId: var id } i when id != ElementId.InvalidElementId => _document.GetElement(id) as ParameterElement,
        _ => _document.AllElements.OfType<ParameterElement>().FirstOrDefault(p => p.ParameterName == definition.Name),
    };

    public int Size => Bound.Count();
    public bool IsEmpty => Size == 0;
    public bool Contains(Definition definition) => Find(definition) is { BoundCategories.Length: > 0 };
    public Binding? get_Item(Definition definition) => Find(definition) is { BoundCategories.Length: > 0 } p ? p.ToBinding() : null;

    public bool Insert(Definition definition, Binding binding) => Insert(definition, binding, GroupTypeId.Data);

    /// <summary>
    /// The group id is ignored in this stub, so the bound parameter carries no group, whereas Revit
    /// places the parameter under the given group.
    /// </summary>
    public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
    {
        if (Contains(definition)) return false;
        Bind(definition, binding);
        return true;
    }

    public bool ReInsert(Definition definition, Binding binding) => ReInsert(definition, binding, GroupTypeId.Data);

    /// <summary>
    /// As with Insert, the group id is ignored in this stub, whereas Revit moves the parameter to
    /// the given group.
    /// </summary>
    public bool ReInsert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
    {
        if (!Contains(definition)) return false;
        Bind(definition, binding);
        return true;
    }

    public bool Remove(Definition definition)
    {
        if (Find(definition) is not { BoundCategories.Length: > 0 } parameter) return false;
        string key = parameter.SlotKey;
        parameter.Set("Categories", Array.Empty<long>());
        foreach (Element element in _document.AllElements.Where(e => e.Data.ContainsKey("p:" + key)).ToList()) element.Remove("p:" + key);
        return true;
    }

    private void Bind(Definition definition, Binding binding)
    {
        if (binding is not ElementBinding elementBinding) throw new Autodesk.Revit.Exceptions.ArgumentException("The binding is not an element binding.");
        if (elementBinding.Categories.IsEmpty) throw new Autodesk.Revit.Exceptions.ArgumentException("The binding has no categories.");
        ParameterElement parameter = Find(definition) ?? (definition is ExternalDefinition external
            ? SharedParameterElement.Make(_document, external)
            : throw new Autodesk.Revit.Exceptions.ArgumentException("Only shared parameters can be bound in this stand-in."));
        parameter.Set("Categories", elementBinding.Categories.Select(c => c.Id.Value).ToArray());
        parameter.Set("Instance", binding is InstanceBinding);
        foreach (Element element in _document.AllElements.ToList()) element.MaterializeBound(parameter, recorded: true);
    }

    public DefinitionBindingMapIterator ForwardIterator() => new(Bound.Select(p => (p.GetDefinition() as Definition, p.ToBinding() as Binding)).ToList());
    public IEnumerator<Binding> GetEnumerator() => Bound.Select(p => (Binding)p.ToBinding()).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class DefinitionBindingMapIterator
{
    private readonly List<(Definition Key, Binding Value)> _items;
    private int _index = -1;
    internal DefinitionBindingMapIterator(List<(Definition, Binding)> items) => _items = items;
    public bool MoveNext() => ++_index < _items.Count;
    public void Reset() => _index = -1;
    public Definition Key => _items[_index].Key;
    public object Current => _items[_index].Value;
}

public partial class Document
{
    public BindingMap ParameterBindings => new(this);
}

public partial class Element
{
    /// <summary>Gives the element the bound parameter when its category is bound and it lacks it.</summary>
    internal void MaterializeBound(ParameterElement parameter, bool recorded = false)
    {
        if (!parameter.Binds(this) || Data.ContainsKey("p:" + parameter.SlotKey)) return;
        var slot = new ParameterSlot(parameter.SlotKey, parameter.ParameterName, DefinitionFile.StorageOf(parameter.DataType), null, false,
            BuiltInParameter.INVALID, parameter.SharedGuid, parameter.DataType.TypeId);
        // A lazy read adds the empty slot without recording a change (a rollback to a state without it reads the same).
        if (recorded) Set("p:" + slot.Key, slot);
        else Data["p:" + slot.Key] = slot;
    }

    /// <summary>Bound parameters are materialized on first read for elements made after the binding.</summary>
    internal void MaterializeAllBound()
    {
        if (Document is null || !Document.Holds(this) || this is ParameterElement) return;
        foreach (ParameterElement parameter in Document.AllElements.OfType<ParameterElement>().Where(p => p.BoundCategories.Length > 0))
            MaterializeBound(parameter);
    }
}
