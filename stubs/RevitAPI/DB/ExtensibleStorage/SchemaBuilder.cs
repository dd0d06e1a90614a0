// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): builds and registers a schema.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.ExtensibleStorage;

public partial class SchemaBuilder
{
    private static readonly HashSet<Type> SimpleTypes = new()
    {
        typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(float), typeof(double),
        typeof(ElementId), typeof(Guid), typeof(string), typeof(XYZ), typeof(UV), typeof(Entity),
    };

    private readonly Guid _guid;
    private readonly List<FieldBuilder> _fields = new();
    private string? _name;
    private string _vendorId = string.Empty;
    private string _documentation = string.Empty;
    private AccessLevel _read = AccessLevel.Public;
    private AccessLevel _write = AccessLevel.Public;
    private bool _finished;

    public SchemaBuilder(Guid guid)
    {
        if (Schema.IsRegistered(guid))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"A schema with the GUID {guid} already exists.");
        _guid = guid;
    }

    public bool Ready() => !_finished && _name is not null;

    public SchemaBuilder SetSchemaName(string schemaName)
    {
        if (!AcceptableName(schemaName))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"'{schemaName}' is not an acceptable schema name.");
        _name = schemaName;
        return this;
    }

    public SchemaBuilder SetVendorId(string vendorId)
    {
        // Any string is kept unchecked here, while Revit throws for a vendor id that is not valid.
        _vendorId = vendorId;
        return this;
    }

    public SchemaBuilder SetReadAccessLevel(AccessLevel level)
    {
        _read = level;
        return this;
    }

    public SchemaBuilder SetWriteAccessLevel(AccessLevel level)
    {
        _write = level;
        return this;
    }

    public SchemaBuilder SetDocumentation(string documentation)
    {
        _documentation = documentation;
        return this;
    }

    public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        => Add(fieldName, ContainerType.Simple, null, fieldType);

    public FieldBuilder AddArrayField(string fieldName, Type fieldType)
        => Add(fieldName, ContainerType.Array, null, fieldType);

    public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType)
    {
        if (keyType == typeof(double) || keyType == typeof(float) || keyType == typeof(XYZ) || keyType == typeof(UV) || keyType == typeof(Entity))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{keyType.Name} cannot be a map key.");
        return Add(fieldName, ContainerType.Map, keyType, valueType);
    }

    private FieldBuilder Add(string fieldName, ContainerType container, Type? keyType, Type valueType)
    {
        if (!AcceptableName(fieldName))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"'{fieldName}' is not an acceptable field name.");
        if (_fields.Any(f => f.FieldName == fieldName))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The field '{fieldName}' is already in the schema.");
        if (!SimpleTypes.Contains(valueType))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{valueType.Name} cannot be stored in a field.");
        var builder = new FieldBuilder(fieldName, container, keyType, valueType);
        _fields.Add(builder);
        return builder;
    }

    public Schema Finish()
    {
        if (_finished) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has already been finished.");
        if (_name is null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
        if (Schema.IsRegistered(_guid))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException($"A schema with the GUID {_guid} already exists.");
        foreach (FieldBuilder field in _fields)
        {
            if ((field.ValueType == typeof(double) || field.ValueType == typeof(float) || field.ValueType == typeof(XYZ) || field.ValueType == typeof(UV))
                && field.Spec is null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The field '{field.FieldName}' needs a spec (SetSpec).");
        }
        var schema = new Schema(_guid, _name, _vendorId, _read, _write, _documentation);
        foreach (FieldBuilder field in _fields) schema.AddField(field.Build(schema));
        _finished = true;
        return Schema.Register(schema);
    }

    internal static bool AcceptableName(string? name)
        => !string.IsNullOrEmpty(name) && name.Length <= 255 && (char.IsLetter(name[0]) || name[0] == '_')
           && name.All(c => char.IsLetterOrDigit(c) || c == '_');
}
