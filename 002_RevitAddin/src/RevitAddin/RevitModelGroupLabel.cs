/*
 * Keeps one group-instance label per element, either in a string parameter or in an
 * extensible-storage entity. An integration parameter named FennoRa_GroupInstance always takes
 * precedence. Only elements that lack it and are Openings, or are in the category whose id value
 * is -2000066, fall back to storage. The storage entity records the element's UniqueId next to the
 * label, and Read treats an entity whose stored id differs as empty. CanWrite uses that same check
 * to refuse overwriting such an entity.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAddin;

/// <summary>
/// Stores model-group instance labels. Ordinary elements carry the label in the FennoRa_GroupInstance
/// parameter; Openings without that parameter keep it in extensible storage bound to their unique id.
/// </summary>
internal static class RevitModelGroupLabel
{
    internal static readonly System.Guid SchemaGuid =
        new("85D731A5-7301-48CA-8B8C-A4F64E802D6B");
    private const string LabelField = "instance_name";
    private const string NativeField = "native_unique_id";

    /// <summary>
    /// SingleOrDefault throws if the element has more than one matching integration parameter. It
    /// returns null when there is none.
    /// </summary>
    private static Parameter? Parameter(Element element) => element.Parameters.Cast<Parameter>()
        .SingleOrDefault(parameter => parameter.Definition.Name == "FennoRa_GroupInstance" &&
            RevitIfcPsetParameters.IsIntegrationParameter(parameter));
    private static bool UsesStorage(Element element) => Parameter(element) is null &&
        (element is Opening || element.Category?.Id.Value == -2000066L);

    internal static bool IsNativeStorageCarrier(Element element) =>
        UsesStorage(element) && Read(element).Length > 0;
    /// <summary>
    /// A storage carrier is writable while it has no entity of this schema yet, or while its entity
    /// still reads back a non-empty label. An entity with a foreign id or an empty label blocks
    /// writes. A parameter must be writable and string-typed.
    /// </summary>
    internal static bool CanWrite(Element element) => UsesStorage(element)
        ? !element.GetEntitySchemaGuids().Contains(SchemaGuid) || IsNativeStorageCarrier(element)
        : Parameter(element) is { IsReadOnly: false, StorageType: StorageType.String };

    internal static string Read(Element element)
    {
        if (!UsesStorage(element)) return Parameter(element)?.AsString() ?? string.Empty;
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return string.Empty;
        Entity entity = element.GetEntity(schema);
        return entity.IsValid() && entity.Get<string>(NativeField) == element.UniqueId
            ? entity.Get<string>(LabelField) : string.Empty;
    }

    internal static bool Write(Element element, string label)
    {
        if (!CanWrite(element)) return false;
        if (!UsesStorage(element)) return Parameter(element)?.Set(label) == true;
        Schema schema = GetOrCreateSchema();
        // An empty label removes the entity instead of storing an empty string, so CanWrite sees
        // no entity afterwards and later writes stay allowed.
        if (label.Length == 0)
        {
            element.DeleteEntity(schema);
            return true;
        }
        var entity = new Entity(schema);
        entity.Set(LabelField, label);
        entity.Set(NativeField, element.UniqueId);
        element.SetEntity(entity);
        return true;
    }

    /// <summary>
    /// These two methods name the schema or the parameter GUID that Write touches for this element,
    /// and return an empty set when neither applies.
    /// </summary>
    internal static HashSet<System.Guid> ChangedSchemas(Element element) =>
        UsesStorage(element) ? [SchemaGuid] : [];
    internal static HashSet<System.Guid> ChangedParameters(Element element) =>
        Parameter(element) is { } parameter ? [parameter.GUID] : [];

    /// <summary>
    /// The schema is created lazily on the first storage write, with public read and write access.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        Schema? existing = Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("FennoRaModelGroupLabel");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(LabelField, typeof(string));
        builder.AddSimpleField(NativeField, typeof(string));
        return builder.Finish();
    }
}
