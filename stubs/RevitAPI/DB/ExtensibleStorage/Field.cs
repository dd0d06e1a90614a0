// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): a field of a schema.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.ExtensibleStorage;

public partial class Field
{
    private readonly ForgeTypeId? _spec;

    internal Field(Schema schema, string fieldName, ContainerType container, Type? keyType, Type valueType, ForgeTypeId? spec,
        string documentation, Guid subSchemaGuid)
    {
        Schema = schema;
        FieldName = fieldName;
        ContainerType = container;
        KeyType = keyType;
        ValueType = valueType;
        _spec = spec;
        Documentation = documentation;
        SubSchemaGUID = subSchemaGuid;
    }

    public Schema Schema { get; }
    public string FieldName { get; }
    public ContainerType ContainerType { get; }
    public Type? KeyType { get; }
    public Type ValueType { get; }
    public string Documentation { get; }
    public Guid SubSchemaGUID { get; }
    public bool IsValidObject => true;

    public ForgeTypeId GetSpecTypeId() => _spec ?? new ForgeTypeId(string.Empty);
    public Schema? SubSchema => SubSchemaGUID == Guid.Empty ? null : Schema.Lookup(SubSchemaGUID);
    /// <summary>
    /// Sub-entity access is always granted here; Revit checks the sub-schema's access levels
    /// against the calling add-in.
    /// </summary>
    public bool SubEntityReadAccessGranted() => true;
    public bool SubEntityWriteAccessGranted() => true;

    /// <summary>The .NET type a value of this field has in Entity.Get/Set.</summary>
    internal Type StoredType => ContainerType switch
    {
        ContainerType.Array => typeof(IList<>).MakeGenericType(ValueType),
        ContainerType.Map => typeof(IDictionary<,>).MakeGenericType(KeyType!, ValueType),
        _ => ValueType,
    };
}
