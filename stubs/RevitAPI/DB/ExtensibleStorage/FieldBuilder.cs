// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): builds one field of a schema.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.ExtensibleStorage;

public partial class FieldBuilder
{
    internal FieldBuilder(string fieldName, ContainerType container, Type? keyType, Type valueType)
    {
        FieldName = fieldName;
        Container = container;
        KeyType = keyType;
        ValueType = valueType;
    }

    internal string FieldName { get; }
    internal ContainerType Container { get; }
    internal Type? KeyType { get; }
    internal Type ValueType { get; }
    internal ForgeTypeId? Spec { get; private set; }
    internal string Documentation { get; private set; } = string.Empty;
    internal Guid SubSchemaGuid { get; private set; }

    public FieldBuilder SetSpec(ForgeTypeId specTypeId)
    {
        Spec = specTypeId;
        return this;
    }

    public FieldBuilder SetDocumentation(string documentation)
    {
        Documentation = documentation;
        return this;
    }

    public FieldBuilder SetSubSchemaGUID(Guid guid)
    {
        SubSchemaGuid = guid;
        return this;
    }

    internal Field Build(Schema schema) => new(schema, FieldName, Container, KeyType, ValueType, Spec, Documentation, SubSchemaGuid);
}
