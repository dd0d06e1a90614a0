// Stand-in for Revit's API (Autodesk.Revit.DB): an element of a document. Its whole state lives in
// one bag of immutable values, so a transaction can snapshot it and a rollback can put it back.
namespace Autodesk.Revit.DB;

public partial class Element : IDisposable
{
    internal Dictionary<string, object?> Data = new(StringComparer.Ordinal);

    /// <summary>Every element class keeps a parameterless constructor: a saved document is read back through it.</summary>
    protected Element() { }

    public Document Document { get; internal set; } = null!;
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

    public string UniqueId => Get<string>("UniqueId") ?? string.Empty;

    public virtual string Name
    {
        get => Get<string>("Name") ?? string.Empty;
        set => Set("Name", value);
    }

    public virtual Category? Category
    {
        get
        {
            long? category = Get<long?>("Category");
            return category is { } value && Document is not null ? Category.GetCategory(Document, new ElementId(value)) : null;
        }
    }

    public bool IsValidObject => Document is not null && Document.IsValidObject && Document.Holds(this);

    /// <summary>
    /// Dispose does nothing in this stub. In Revit it releases the native object behind the
    /// wrapper, and IsValidObject then reports false.
    /// </summary>
    public void Dispose() { }

    // ---- the state bag ----
    internal T? Get<T>(string key)
    {
        if (!Data.TryGetValue(key, out object? value) || value is null) return default;
        if (value is T typed) return typed;
        Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (target.IsEnum) return (T)Enum.ToObject(target, Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture));
        return (T)Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    internal void Set(string key, object? value)
    {
        Document?.NoteModified(this);
        Data[key] = value;
        if (Document is not null && Document.Holds(this)) Data["VersionGuid"] = Guid.NewGuid();
    }

    internal void Remove(string key)
    {
        if (!Data.ContainsKey(key)) return;
        Document?.NoteModified(this);
        Data.Remove(key);
    }

    internal void SetCategory(BuiltInCategory category) => Set("Category", (long)category);

    /// <summary>Elements deleted with this one (Revit deletes what depends on a deleted element).</summary>
    internal virtual IEnumerable<ElementId> GetDependentIds() => Array.Empty<ElementId>();

    /// <summary>True when this element goes with the given one: its host, owner or level.</summary>
    internal virtual bool DependsOn(ElementId id)
        => Data.TryGetValue("HostId", out object? host) && id.Equals(host)
           || Data.TryGetValue("OwnerId", out object? owner) && id.Equals(owner)
           || Data.TryGetValue("LevelId", out object? level) && id.Equals(level);

    // ---- parameters ----
    internal IEnumerable<ParameterSlot> ParameterSlots
    {
        get
        {
            MaterializeAllBound();
            return Data.Values.OfType<ParameterSlot>();
        }
    }

    internal ParameterSlot DeclareParameter(BuiltInParameter parameter, StorageType storageType, object? value = null, bool readOnly = false, string? name = null)
    {
        string key = ParameterSlot.KeyOf(parameter);
        var slot = new ParameterSlot(key, name ?? ParameterNames.Of(parameter), storageType, value, readOnly, parameter, Guid.Empty);
        Set("p:" + key, slot);
        return slot;
    }

    internal ParameterSlot DeclareParameter(string name, StorageType storageType, object? value = null, bool readOnly = false, Guid guid = default)
    {
        string key = guid != Guid.Empty ? ParameterSlot.KeyOf(guid) : ParameterSlot.KeyOfName(name);
        var slot = new ParameterSlot(key, name, storageType, value, readOnly, BuiltInParameter.INVALID, guid);
        Set("p:" + key, slot);
        return slot;
    }

    internal ParameterSlot? FindSlot(string key)
    {
        if (Data.TryGetValue("p:" + key, out object? slot)) return slot as ParameterSlot;
        if (key.StartsWith("guid:", StringComparison.Ordinal) || key.StartsWith("name:", StringComparison.Ordinal))
        {
            MaterializeAllBound();
            if (Data.TryGetValue("p:" + key, out slot)) return slot as ParameterSlot;
        }
        return null;
    }

    internal void WriteSlot(ParameterSlot slot) => Set("p:" + slot.Key, slot);

    /// <summary>The value of a built-in parameter the element holds, or the fallback.</summary>
    internal T? ParameterValue<T>(BuiltInParameter parameter, T? fallback = default)
    {
        ParameterSlot? slot = FindSlot(ParameterSlot.KeyOf(parameter));
        if (slot?.Value is null) return fallback;
        if (slot.Value is T typed) return typed;
        Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(slot.Value, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    internal void SetParameterValue(BuiltInParameter parameter, StorageType storageType, object? value)
    {
        ParameterSlot? slot = FindSlot(ParameterSlot.KeyOf(parameter));
        if (slot is null) DeclareParameter(parameter, storageType, value);
        else WriteSlot(slot with { Value = value });
    }

    public Parameter? get_Parameter(BuiltInParameter parameter)
        => FindSlot(ParameterSlot.KeyOf(parameter)) is { } slot ? new Parameter(this, slot.Key) : null;

    public Parameter? get_Parameter(Guid guid)
        => FindSlot(ParameterSlot.KeyOf(guid)) is { } slot ? new Parameter(this, slot.Key) : null;

    public Parameter? get_Parameter(Definition definition)
    {
        // A null definition gives null in this stub, unlike Revit, which throws an
        // ArgumentNullException.
        if (definition is null) return null;
        if (definition is ExternalDefinition external && get_Parameter(external.GUID) is { } shared) return shared;
        if (definition is InternalDefinition { BuiltInParameter: not BuiltInParameter.INVALID } builtIn)
            return get_Parameter(builtIn.BuiltInParameter);
        return LookupParameter(definition.Name);
    }

    public Parameter? LookupParameter(string name)
        => ParameterSlots.FirstOrDefault(slot => string.Equals(slot.Name, name, StringComparison.Ordinal)) is { } slot
            ? new Parameter(this, slot.Key)
            : null;

    public IList<Parameter> GetParameters(string name)
        => ParameterSlots.Where(slot => string.Equals(slot.Name, name, StringComparison.Ordinal))
            .Select(slot => new Parameter(this, slot.Key)).ToList();

    public ParameterSet Parameters
    {
        get
        {
            var set = new ParameterSet();
            foreach (ParameterSlot slot in ParameterSlots.ToList()) set.Insert(new Parameter(this, slot.Key));
            return set;
        }
    }

    /// <summary>
    /// This stub returns every parameter slot in the order of the state bag. Revit orders them as
    /// the Properties palette shows them.
    /// </summary>
    public IList<Parameter> GetOrderedParameters() => ParameterSlots.Select(slot => new Parameter(this, slot.Key)).ToList();

    public override string ToString() => $"{GetType().Name} {Id}";
}
