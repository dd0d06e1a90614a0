using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAddin;

/// <summary>
/// Reads the extensible-storage data an element carries in schemas outside
/// the writable set, ordered by schema GUID. A schema that cannot be looked
/// up or read is captured as absent. ElementIds compare as their Int64
/// values.
/// </summary>
internal static class RevitNativeMetadataState
{
    /// <summary>
    /// Get&lt;T&gt; is reached through reflection so ReadOpaque can choose T from a field's runtime
    /// types. The binding flags must match Get's private static declaration, or this lookup fails
    /// when the type initialises.
    /// </summary>
    private static readonly System.Reflection.MethodInfo GetTyped =
        typeof(RevitNativeMetadataState).GetMethod(
            nameof(Get),
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;

    /// <summary>
    /// Schemas are sorted by GUID so two captures of the same element line up field by field,
    /// whatever order Revit lists them in. Writable schemas are skipped because their contents are
    /// expected to change.
    /// </summary>
    internal static object?[] ReadStorage(
        Element element,
        IReadOnlySet<Guid> writableSchemas,
        bool rebindNativeIdentity = false)
        => element.GetEntitySchemaGuids()
            .Where(id => !writableSchemas.Contains(id))
            .Order()
            .Select(id => ReadSchema(element, id, rebindNativeIdentity)).ToArray();

    private static object ReadSchema(Element element, Guid id, bool rebindNativeIdentity)
    {
        var schema = Schema.Lookup(id);
        // A schema that is unknown in this session or not readable becomes an absent marker
        // instead of an exception, so one foreign schema cannot stop the whole capture.
        if (schema is null || !schema.ReadAccessGranted())
            return new { Schema = id, Absent = true };
        var entity = element.GetEntity(schema);
        // Fields are sorted by name to give a stable order between captures.
        return new
        {
            Schema = id,
            Fields = schema.ListFields()
                .OrderBy(field => field.FieldName)
                // When the native identity is rebound, the identity schema's
                // unique_id field is captured without a value.
                .Select(field => new
                {
                    Field = field.FieldName,
                    Container = field.ContainerType.ToString(),
                    Value = rebindNativeIdentity
                        && id == FennoRaElementIdentity.SchemaGuid
                        && field.FieldName == "unique_id"
                            ? null
                            : ReadField(entity, field),
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// The unit a floating-point, point or UV field is read in: the ordinally
    /// first valid unit of its measurable spec, or Custom when the spec is not
    /// measurable. Other fields are read without a unit.
    /// </summary>
    private static Autodesk.Revit.DB.ForgeTypeId? ReadingUnit(Autodesk.Revit.DB.ExtensibleStorage.Field field)
    {
        // Only these value types carry a spec. Every other type gets a null unit, so Get<T> uses
        // the overload without a unit.
        if (field.ValueType != typeof(double) && field.ValueType != typeof(float)
            && field.ValueType != typeof(XYZ) && field.ValueType != typeof(UV))
        {
            return null;
        }

        var spec = field.GetSpecTypeId();
        // The ordinal sort fixes one reading unit per spec across sessions. Internal converts the
        // value back, so the result does not depend on which unit was chosen: a length of 1 foot
        // read in millimetres is 304.8, and converts back to 1.
        return Autodesk.Revit.DB.UnitUtils.IsMeasurableSpec(spec)
            ? Autodesk.Revit.DB.UnitUtils.GetValidUnits(spec)
                .OrderBy(unit => unit.TypeId, StringComparer.Ordinal)
                .FirstOrDefault() ?? Autodesk.Revit.DB.UnitTypeId.Custom
            : Autodesk.Revit.DB.UnitTypeId.Custom;
    }

    /// <summary>
    /// A null unit selects the unit-less overload. Any non-null unit, Custom included, is passed
    /// through to Revit.
    /// </summary>
    private static T Get<T>(Entity entity, Autodesk.Revit.DB.ExtensibleStorage.Field field,
        Autodesk.Revit.DB.ForgeTypeId? unit)
        => unit is null ? entity.Get<T>(field) : entity.Get<T>(field, unit);

    private static object? ReadField(Entity entity, Autodesk.Revit.DB.ExtensibleStorage.Field field)
    {
        // Lists of strings and string-to-string maps read as plain arrays.
        if (field.ContainerType == ContainerType.Array && field.ValueType == typeof(string))
            return entity.Get<System.Collections.Generic.IList<string>>(field).ToArray();
        // Map entries are sorted by key so equal maps capture identically, whatever order the
        // dictionary enumerates them in.
        if (field.ContainerType == ContainerType.Map
            && field.KeyType == typeof(string) && field.ValueType == typeof(string))
        {
            return entity.Get<System.Collections.Generic.IDictionary<string, string>>(field)
                .OrderBy(pair => pair.Key).ToArray();
        }

        // Any other container is read as an opaque value.
        if (field.ContainerType != ContainerType.Simple)
            return ReadOpaque(entity, field);

        if (field.ValueType == typeof(string))
            return entity.Get<string>(field);
        if (field.ValueType == typeof(int))
            return entity.Get<int>(field);
        if (field.ValueType == typeof(bool))
            return entity.Get<bool>(field);
        if (field.ValueType == typeof(Guid))
            return entity.Get<Guid>(field);
        if (field.ValueType == typeof(ElementId))
            return entity.Get<ElementId>(field).Value;
        // The remaining simple types (double, float, XYZ, UV, Entity and anything else) go through
        // the opaque path, which applies the reading unit.
        return ReadOpaque(entity, field);
    }

    /// <summary>
    /// Reads a stored field of any container type through the generic reader
    /// for its runtime type, converts its Revit types into plain data and
    /// encodes it together with the field's declared type. A sub-entity field
    /// without read access is encoded as unreadable.
    /// </summary>
    private static string ReadOpaque(Entity entity, Autodesk.Revit.DB.ExtensibleStorage.Field field)
    {
        // The declared container, key and value type names are encoded with every opaque value, so
        // values of different declared types never compare equal.
        var fieldDeclaration = RevitAddin.Core.OpaqueStorageValue.DeclaredType(
            field.ContainerType.ToString(), field.KeyType?.Name, field.ValueType.Name);
        // This is checked before any read is attempted, so the field is recorded as unreadable
        // rather than read.
        if (field.ValueType == typeof(Entity) && !field.SubEntityReadAccessGranted())
            return RevitAddin.Core.OpaqueStorageValue.Encode(fieldDeclaration, RevitAddin.Core.OpaqueStorageValue.Unreadable);

        var unit = ReadingUnit(field);
        var container = field.ContainerType;
        // The type argument must match the container's shape: IList<T> for arrays,
        // IDictionary<K,V> for maps, and the value type itself otherwise.
        var concreteType = container switch
        {
            ContainerType.Array => typeof(System.Collections.Generic.IList<>).MakeGenericType(field.ValueType),
            ContainerType.Map => typeof(System.Collections.Generic.IDictionary<,>).MakeGenericType(field.KeyType!, field.ValueType),
            _ => field.ValueType,
        };
        object? typed;
        try
        {
            typed = GetTyped.MakeGenericMethod(concreteType).Invoke(null, new object?[] { entity, field, unit });
        }
        catch (System.Reflection.TargetInvocationException invocation) when (invocation.InnerException is { } inner)
        {
            // Reflection wraps the reader's exception. It is rethrown with the field name and
            // declared type, and the original is kept as the inner exception.
            throw new InvalidOperationException(
                $"Stored field '{field.FieldName}' ({fieldDeclaration}) could not be read: {inner.Message}", inner);
        }

        // Each item is converted separately. Map pairs go through PlainPair because their generic
        // arguments are only known at runtime.
        var value = container switch
        {
            ContainerType.Array => (object)System.Linq.Enumerable.Cast<object?>((System.Collections.IEnumerable)typed!)
                .Select(item => Plain(item, unit)).ToArray(),
            ContainerType.Map => (object)System.Linq.Enumerable.Cast<object?>((System.Collections.IEnumerable)typed!)
                .Select(pair => PlainPair(pair!, unit)).ToArray(),
            _ => Plain(typed, unit),
        };
        return RevitAddin.Core.OpaqueStorageValue.Encode(fieldDeclaration, value);
    }

    /// <summary>
    /// Converts a revit-typed value into plain data, converting any Revit
    /// length, point or UV into internal units.
    /// </summary>
    private static object? Plain(object? value, Autodesk.Revit.DB.ForgeTypeId? unit) =>
        value switch
        {
            ElementId id => id.Value,
            double number => Internal(number, unit),
            float number => Internal(number, unit),
            XYZ point => new double[] { Internal(point.X, unit), Internal(point.Y, unit), Internal(point.Z, unit) },
            UV uv => new double[] { Internal(uv.U, unit), Internal(uv.V, unit) },
            Entity entity => SubEntity(entity),
            _ => value,
        };

    /// <summary>A map's <c>KeyValuePair</c>, deconstructed without the
    /// dynamic operator to preserve its key and value.</summary>
    private static System.Collections.Generic.KeyValuePair<object?, object?> PlainPair(object pair, Autodesk.Revit.DB.ForgeTypeId? unit)
    {
        // nameof on KeyValuePair<string, string> supplies only the property names. The lookup
        // itself runs on the pair's real runtime type.
        var shape = pair.GetType();
        var key = shape.GetProperty(nameof(System.Collections.Generic.KeyValuePair<string, string>.Key))!.GetValue(pair);
        var value = shape.GetProperty(nameof(System.Collections.Generic.KeyValuePair<string, string>.Value))!.GetValue(pair);
        // Keys never get the reading unit: a double key stays as stored, while an ElementId key
        // becomes its Int64 value.
        return new System.Collections.Generic.KeyValuePair<object?, object?>(Plain(key, null), Plain(value, unit));
    }

    /// <summary>
    /// Custom and null units leave the value unchanged, because there is no internal unit to
    /// convert to.
    /// </summary>
    private static double Internal(double value, Autodesk.Revit.DB.ForgeTypeId? unit) =>
        unit is not null && unit != Autodesk.Revit.DB.UnitTypeId.Custom
            ? Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(value, unit)
            : value;

    /// <summary>Reads a referenced sub-entity's fields, or marks it
    /// unreadable when it is invalid or has no schema.</summary>
    private static object SubEntity(Entity sub)
    {
        // An invalid entity, or one without a schema, has no fields to read.
        if (!sub.IsValid() || sub.Schema is not { } subSchema)
            return RevitAddin.Core.OpaqueStorageValue.Unreadable;
        // Each field goes back through ReadOpaque, so nested sub-entities are read recursively to
        // the depth the schemas define.
        return subSchema.ListFields().ToDictionary(
            field => field.FieldName,
            field => (object?)ReadOpaque(sub, field));
    }
}
