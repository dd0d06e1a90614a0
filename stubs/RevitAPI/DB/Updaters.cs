// Stand-in for Revit's API (Autodesk.Revit.DB): the updater registry, change types and the data an
// updater is given; Transaction.Commit runs the matching updaters before failure handling.
namespace Autodesk.Revit.DB;

public partial class UpdaterId : IEquatable<UpdaterId>
{
    public UpdaterId(Autodesk.Revit.UI.AddInId addInId, Guid guid)
    {
        AddInId = addInId;
        Guid = guid;
    }

    public Autodesk.Revit.UI.AddInId AddInId { get; }
    public Guid Guid { get; }
    public Guid GetGUID() => Guid;
    public bool Equals(UpdaterId? other) => other is not null && other.Guid == Guid && other.AddInId.GetGUID() == AddInId.GetGUID();
    public override bool Equals(object? obj) => obj is UpdaterId other && Equals(other);
    public override int GetHashCode() => Guid.GetHashCode();
}

public partial class ChangeType
{
    internal ChangeType(string kind, string? parameterKey = null)
    {
        Kind = kind;
        ParameterKey = parameterKey;
    }

    internal string Kind { get; }
    internal string? ParameterKey { get; }
}

public partial class Element
{
    public static ChangeType GetChangeTypeAny() => new("any");
    public static ChangeType GetChangeTypeElementAddition() => new("added");
    public static ChangeType GetChangeTypeElementDeletion() => new("deleted");
    public static ChangeType GetChangeTypeGeometry() => new("geometry");

    /// <summary>A change of one parameter: a built-in one (negative id) or that of a parameter element.</summary>
    public static ChangeType GetChangeTypeParameter(ElementId parameterId)
        => new("parameter", parameterId.Value < 0 ? "p:" + ParameterSlot.KeyOf((BuiltInParameter)parameterId.Value) : "pe:" + parameterId.Value);

    public static ChangeType GetChangeTypeParameter(Parameter parameter) => GetChangeTypeParameter(parameter.Id);
}

public static partial class UpdaterRegistry
{
    private sealed record Registration(IUpdater Updater, bool Optional, List<(ElementFilter Filter, ChangeType Change)> Triggers);

    private static readonly Dictionary<Guid, Registration> Registered = new();

    public static void RegisterUpdater(IUpdater updater) => RegisterUpdater(updater, false);

    public static void RegisterUpdater(IUpdater updater, bool isOptional)
    {
        Guid id = updater.GetUpdaterId().Guid;
        if (Registered.ContainsKey(id)) throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is already registered.");
        Registered[id] = new Registration(updater, isOptional, new List<(ElementFilter, ChangeType)>());
    }

    public static bool IsUpdaterRegistered(UpdaterId id) => Registered.ContainsKey(id.Guid);

    public static void UnregisterUpdater(UpdaterId id)
    {
        if (!Registered.Remove(id.Guid)) throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.");
    }

    public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
    {
        if (!Registered.TryGetValue(id.Guid, out Registration? registration)) throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.");
        registration.Triggers.Add((filter, change));
    }

    public static void RemoveAllTriggers(UpdaterId id)
    {
        if (Registered.TryGetValue(id.Guid, out Registration? registration)) registration.Triggers.Clear();
    }

    /// <summary>Runs each updater whose triggers match the frame's changes (in priority order).</summary>
    internal static void Run(Document document, ChangeFrame frame)
    {
        foreach (Registration registration in Registered.Values.OrderBy(r => r.Updater.GetChangePriority()).ToList())
        {
            var added = new HashSet<ElementId>();
            var modified = new HashSet<ElementId>();
            var deleted = new HashSet<ElementId>();
            foreach (var (filter, change) in registration.Triggers)
            {
                if (change.Kind is "added" or "any")
                    foreach (Element e in frame.Added.Where(document.Holds).Where(filter.PassesFilter)) added.Add(e.Id);
                if (change.Kind is "deleted" or "any")
                    foreach (Element e in frame.Deleted.Where(filter.PassesFilter)) deleted.Add(e.Id);
                // Geometry here means only a changed location curve, location point or rotation
                // (see Changed). In Revit, a change of shape, such as a new wall height, also
                // counts as a geometry change.
                if (change.Kind is "any" or "geometry" or "parameter")
                {
                    foreach (var (element, before) in frame.Snapshots)
                    {
                        if (!document.Holds(element) || frame.Added.Contains(element) || !filter.PassesFilter(element)) continue;
                        if (Changed(document, change, before, element.Data)) modified.Add(element.Id);
                    }
                }
            }
            if (added.Count + modified.Count + deleted.Count == 0) continue;
            // Any exception from Execute is not caught here, so it leaves Run. Revit catches
            // exceptions thrown by updaters and reports them as a failure.
            registration.Updater.Execute(new UpdaterData(document, added, modified, deleted));
        }
    }

    private static bool Changed(Document document, ChangeType change, Dictionary<string, object?> before, Dictionary<string, object?> after)
    {
        IEnumerable<string> keys = change.Kind switch
        {
            "parameter" when change.ParameterKey!.StartsWith("pe:", StringComparison.Ordinal)
                => document.GetElement(new ElementId(long.Parse(change.ParameterKey[3..], System.Globalization.CultureInfo.InvariantCulture))) is ParameterElement pe
                    ? new[] { "p:" + pe.SlotKey } : Array.Empty<string>(),
            "parameter" => new[] { change.ParameterKey! },
            "geometry" => new[] { LocationCurve.CurveKey, LocationPoint.PointKey, LocationPoint.RotationKey },
            _ => before.Keys.Union(after.Keys).Where(k => k != "VersionGuid"),
        };
        foreach (string key in keys)
        {
            before.TryGetValue(key, out object? a);
            after.TryGetValue(key, out object? b);
            if (!Equals(a, b)) return true;
        }
        return false;
    }
}

public partial class UpdaterData
{
    private readonly Document _document;
    private readonly ICollection<ElementId> _added, _modified, _deleted;

    internal UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
    {
        _document = document;
        _added = added;
        _modified = modified;
        _deleted = deleted;
    }

    public Document GetDocument() => _document;
    public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
    public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
    public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
}
