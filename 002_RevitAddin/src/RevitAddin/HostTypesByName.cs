using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;
/// <summary>
/// The document's laidup host types of one class (<c>WallType</c> or <c>FloorType</c>), grouped
/// by catalog-normalised name. The most-rejected host-type candidate is the one swapping the
/// exact <c>Name</c> string, so candidate lookup runs on this index rather than walking the live
/// collector per candidate inside the per-element solve's rejection sweep.
///
/// Bound to one <c>Document</c>: a widened lookup against another model's collector answers an
/// empty list rather than a wrong one (<see cref="Reads"/>).
/// </summary>
internal sealed class HostTypesByName
{
    private readonly Document _doc;
    private readonly Dictionary<Type, Dictionary<RevitName, List<HostObjAttributes>>> _byClass = new();

    public HostTypesByName(Document doc) => _doc = doc;

    /// <summary>Per-class indexings built, for the profile's per-actuation collector accounting.</summary>
    internal static int Collections { get; private set; }

    /// <summary>True when the index reads this collector's document.</summary>
    public bool Reads(Document doc) => ReferenceEquals(_doc, doc);

    public IEnumerable<HostObjAttributes> All(Type typeClass) =>
        ByName(typeClass).Values.SelectMany(types => types);

    public IEnumerable<HostObjAttributes> Named(Type typeClass, RevitName name) =>
        ByName(typeClass).TryGetValue(name, out var types) ? types : [];

    private Dictionary<RevitName, List<HostObjAttributes>> ByName(Type typeClass)
    {
        // Each class is indexed from the collector on its first request and reused after that, so
        // Collections counts one build per class however many lookups follow.
        if (!_byClass.TryGetValue(typeClass, out var byName))
        {
            Collections++;
            byName = new FilteredElementCollector(_doc)
                .OfClass(typeClass)
                .Cast<HostObjAttributes>()
                .GroupBy(type => RevitName.FromDsl(type.Name))
                .ToDictionary(group => group.Key, group => group.ToList());
            _byClass[typeClass] = byName;
        }
        return byName;
    }

    /// <summary>A type this session minted, so later elements lookups — and the uniqueness
    /// sweep — see it. Only classes already indexed get the type slipped in; an unindexed
    /// class builds its index later, from the collector, which by then holds the type.</summary>
    public void Register(Type typeClass, HostObjAttributes type)
    {
        if (!_byClass.TryGetValue(typeClass, out var byName))
            return;
        var name = RevitName.FromDsl(type.Name);
        if (!byName.TryGetValue(name, out var types))
        {
            // A new type is added to the existing list rather than replacing it, so earlier types
            // with the same normalised name stay visible to the uniqueness sweep.
            types = [];
            byName[name] = types;
        }
        types.Add(type);
    }
}
