// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): the values of one schema's fields,
// kept on an element by SetEntity (the element keeps its own copy, saved with the document).
using System.Text.Json;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.ExtensibleStorage;

public partial class Entity : IStoredValue
{
    private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);

    public Entity() { }

    public Entity(Schema schema) => Schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));

    public Entity(Guid schemaGuid)
        : this(Schema.Lookup(schemaGuid) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"No schema {schemaGuid} is registered."))
    {
    }

    public Entity(Entity other)
    {
        Schema = other.Schema;
        foreach (var (name, value) in other._values) _values[name] = CopyValue(value);
    }

    public Schema? Schema { get; }
    public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
    public bool IsValidObject => true;
    public bool IsValid() => Schema is not null;
    /// <summary>
    /// Read and write access are always granted here. Revit grants them only when the schema's
    /// access levels and vendor id allow the calling add-in, and its Get and Set throw otherwise.
    /// </summary>
    public bool ReadAccessGranted() => true;
    public bool WriteAccessGranted() => true;

    /// <summary>
    /// Here a field with a spec (double, float, XYZ, UV) can be read without units and gives
    /// internal units. Revit requires the overload with a unit id for such fields and throws on
    /// this one.
    /// </summary>
    public T Get<T>(string fieldName) => Get<T>(FieldOf(fieldName));
    public T Get<T>(string fieldName, ForgeTypeId unitTypeId) => Get<T>(FieldOf(fieldName), unitTypeId);
    /// <summary>
    /// The unit is never checked against the field's spec here, and float and UV values come back
    /// unconverted because only double and XYZ are converted. Revit rejects a unit that does not
    /// fit the field's spec.
    /// </summary>
    public T Get<T>(Field field, ForgeTypeId unitTypeId) => ConvertOut(Get<T>(field), unitTypeId);

    public T Get<T>(Field field)
    {
        CheckField(field, typeof(T));
        if (_values.TryGetValue(field.FieldName, out object? value) && value is not null)
            return (T)CopyValue(value)!;
        return (T)DefaultOf(field)!;
    }

    public void Set<T>(string fieldName, T value) => Set(FieldOf(fieldName), value);
    public void Set<T>(string fieldName, T value, ForgeTypeId unitTypeId) => Set(FieldOf(fieldName), value, unitTypeId);
    public void Set<T>(Field field, T value, ForgeTypeId unitTypeId) => Set(field, ConvertIn(value, unitTypeId));

    public void Set<T>(Field field, T value)
    {
        CheckField(field, typeof(T));
        if (value is Entity sub && !sub.IsValid())
            throw new Autodesk.Revit.Exceptions.ArgumentException("A sub-entity must have a schema.");
        if (value is string text && text.Length > 16 * 1024 * 1024)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The string is too long for a field.");
        _values[field.FieldName] = value is null ? null : CopyValue(value);
    }

    public void Clear(string fieldName) => Clear(FieldOf(fieldName));
    public void Clear(Field field) => _values.Remove(field.FieldName);

    private Field FieldOf(string fieldName)
    {
        if (Schema is null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity has no schema.");
        return Schema.GetField(fieldName)
               ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The schema '{Schema.SchemaName}' has no field '{fieldName}'.");
    }

    private void CheckField(Field field, Type requested)
    {
        if (Schema is null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity has no schema.");
        if (!ReferenceEquals(field.Schema, Schema) && field.Schema.GUID != Schema.GUID)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The field '{field.FieldName}' is not of this entity's schema.");
        if (requested != field.StoredType)
            throw new Autodesk.Revit.Exceptions.ArgumentException(
                $"The field '{field.FieldName}' holds {field.StoredType.Name}, not {requested.Name}.");
    }

    private static object? DefaultOf(Field field)
    {
        if (field.ContainerType == ContainerType.Array) return Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
        if (field.ContainerType == ContainerType.Map)
            return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType!, field.ValueType));
        return SimpleDefault(field.ValueType);
    }

    private static object? SimpleDefault(Type type)
    {
        if (type == typeof(string)) return string.Empty;
        if (type == typeof(ElementId)) return ElementId.InvalidElementId;
        if (type == typeof(XYZ)) return XYZ.Zero;
        if (type == typeof(UV)) return new UV(0, 0);
        if (type == typeof(Entity)) return new Entity();
        return Activator.CreateInstance(type);
    }

    /// <summary>Sub-entities, lists and maps are copied, so an entity never shares them with an element's copy.</summary>
    private static object? CopyValue(object? value)
    {
        switch (value)
        {
            case null: return null;
            case Entity entity: return new Entity(entity);
            case System.Collections.IDictionary map:
            {
                var copy = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(value.GetType().GetGenericArguments()))!;
                foreach (System.Collections.DictionaryEntry pair in map) copy[pair.Key] = CopyValue(pair.Value);
                return copy;
            }
            case System.Collections.IList list when value is not string:
            {
                Type item = value.GetType().IsArray ? value.GetType().GetElementType()! : value.GetType().GetGenericArguments()[0];
                var copy = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item))!;
                foreach (object? element in list) copy.Add(CopyValue(element));
                return copy;
            }
            default: return value;
        }
    }

    private static T ConvertOut<T>(T value, ForgeTypeId unit)
        => value is double d ? (T)(object)UnitUtils.ConvertFromInternalUnits(d, unit)
            : value is XYZ p ? (T)(object)new XYZ(UnitUtils.ConvertFromInternalUnits(p.X, unit), UnitUtils.ConvertFromInternalUnits(p.Y, unit), UnitUtils.ConvertFromInternalUnits(p.Z, unit))
            : value;

    private static T ConvertIn<T>(T value, ForgeTypeId unit)
        => value is double d ? (T)(object)UnitUtils.ConvertToInternalUnits(d, unit)
            : value is XYZ p ? (T)(object)new XYZ(UnitUtils.ConvertToInternalUnits(p.X, unit), UnitUtils.ConvertToInternalUnits(p.Y, unit), UnitUtils.ConvertToInternalUnits(p.Z, unit))
            : value;

    internal IEnumerable<KeyValuePair<string, object?>> Values => _values;

    // ---- the document file ----
    void IStoredValue.WriteStored(Utf8JsonWriter writer)
    {
        // Saving an entity to the document file exists only in this stub. Each entity carries its
        // whole schema definition, and its values are written in ordinal key order.
        writer.WriteStartObject();
        if (Schema is not null) WriteSchema(writer, Schema);
        writer.WriteStartObject("values");
        foreach (var (name, value) in _values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            writer.WritePropertyName(name);
            WriteFieldValue(writer, value);
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    private static void WriteFieldValue(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case System.Collections.IDictionary map:
                writer.WriteStartArray();
                foreach (System.Collections.DictionaryEntry pair in map)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("k");
                    DocumentFile.WriteValue(writer, pair.Key);
                    writer.WritePropertyName("v");
                    DocumentFile.WriteValue(writer, pair.Value);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                break;
            case System.Collections.IList list when value is not string:
                writer.WriteStartArray();
                foreach (object? item in list) DocumentFile.WriteValue(writer, item);
                writer.WriteEndArray();
                break;
            default:
                DocumentFile.WriteValue(writer, value);
                break;
        }
    }

    private static void WriteSchema(Utf8JsonWriter writer, Schema schema)
    {
        writer.WriteStartObject("schema");
        writer.WriteString("guid", schema.GUID.ToString("D"));
        writer.WriteString("name", schema.SchemaName);
        writer.WriteString("vendor", schema.VendorId);
        writer.WriteString("documentation", schema.Documentation);
        writer.WriteString("read", schema.ReadAccessLevel.ToString());
        writer.WriteString("write", schema.WriteAccessLevel.ToString());
        writer.WriteStartArray("fields");
        foreach (Field field in schema.ListFields())
        {
            writer.WriteStartObject();
            writer.WriteString("name", field.FieldName);
            writer.WriteString("container", field.ContainerType.ToString());
            writer.WriteString("key", field.KeyType?.FullName);
            writer.WriteString("value", field.ValueType.FullName);
            writer.WriteString("spec", field.GetSpecTypeId().TypeId);
            writer.WriteString("subSchema", field.SubSchemaGUID.ToString("D"));
            writer.WriteString("documentation", field.Documentation);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    internal static object ReadStored(JsonElement json)
    {
        // An entity saved without a schema reads back as an empty entity with no schema.
        if (!json.TryGetProperty("schema", out JsonElement schemaJson)) return new Entity();
        Schema schema = ReadSchema(schemaJson);
        var entity = new Entity(schema);
        foreach (JsonProperty property in json.GetProperty("values").EnumerateObject())
        {
            Field? field = schema.GetField(property.Name);
            // A stored value whose name the schema has no field for is dropped without error.
            if (field is null) continue;
            entity._values[property.Name] = ReadFieldValue(field, property.Value);
        }
        return entity;
    }

    private static object? ReadFieldValue(Field field, JsonElement json)
    {
        switch (field.ContainerType)
        {
            case ContainerType.Array:
            {
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType))!;
                foreach (JsonElement item in json.EnumerateArray()) list.Add(Coerce(DocumentFile.ReadValue(item), field.ValueType));
                return list;
            }
            case ContainerType.Map:
            {
                var map = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType!, field.ValueType))!;
                foreach (JsonElement pair in json.EnumerateArray())
                    map[Coerce(DocumentFile.ReadValue(pair.GetProperty("k")), field.KeyType!)!] = Coerce(DocumentFile.ReadValue(pair.GetProperty("v")), field.ValueType);
                return map;
            }
            default:
                return Coerce(DocumentFile.ReadValue(json), field.ValueType);
        }
    }

    private static object? Coerce(object? value, Type type)
        => value is null || type.IsInstanceOfType(value) ? value
            : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);

    private static Schema ReadSchema(JsonElement json)
    {
        Guid guid = Guid.Parse(json.GetProperty("guid").GetString()!);
        // When a schema with this GUID is already registered in the session, it is used as it is
        // and the stored field list is ignored. Otherwise the stored definition is rebuilt and
        // registered.
        if (Schema.Lookup(guid) is { } known) return known;
        var schema = new Schema(guid, json.GetProperty("name").GetString()!, json.GetProperty("vendor").GetString() ?? string.Empty,
            Enum.Parse<AccessLevel>(json.GetProperty("read").GetString()!), Enum.Parse<AccessLevel>(json.GetProperty("write").GetString()!),
            json.GetProperty("documentation").GetString() ?? string.Empty);
        foreach (JsonElement field in json.GetProperty("fields").EnumerateArray())
        {
            string? key = field.GetProperty("key").GetString();
            string spec = field.GetProperty("spec").GetString() ?? string.Empty;
            schema.AddField(new Field(schema, field.GetProperty("name").GetString()!,
                Enum.Parse<ContainerType>(field.GetProperty("container").GetString()!),
                key is null ? null : ResolveType(key), ResolveType(field.GetProperty("value").GetString()!),
                spec.Length == 0 ? null : new ForgeTypeId(spec), field.GetProperty("documentation").GetString() ?? string.Empty,
                Guid.Parse(field.GetProperty("subSchema").GetString()!)));
        }
        return Schema.Register(schema);
    }

    private static Type ResolveType(string name) => typeof(Entity).Assembly.GetType(name) ?? Type.GetType(name)!;
}
