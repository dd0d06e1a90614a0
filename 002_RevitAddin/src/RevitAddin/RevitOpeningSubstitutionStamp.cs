/*
 * Keeps the substitution record in extensible storage on an element, under a fixed schema id.
 * Stamp creates the schema on first use and writes every field. TryRead, Remove and CollectStamped
 * only look the schema up, and treat its absence as meaning no element is stamped. Stamp and
 * Remove change the document, so callers run them inside an open transaction, as the healer does.
 */
namespace RevitAddin;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

/// Per-element record that a host's placed family:type identity is a DELIBERATE
/// substitute for the authored one, together with the operation that was requested.
/// Cleared once the substitution is healed or no longer applies.
internal static class RevitOpeningSubstitutionStamp
{
    /// <summary>
    /// This id also scopes the healer's metadata observation and the storage filter in
    /// CollectStamped.
    /// </summary>
    internal static readonly Guid SchemaGuid = new("2F7A1C64-58B3-4E19-9D06-7C3E8B4A0F52");

    private const string SchemaName = "FennoRaOpeningSubstitution";
    private const string VersionField = "SchemaVersion";
    private const string SourceNameField = "SourceName";
    private const string AuthoredFamilyField = "AuthoredFamily";
    private const string AuthoredTypeField = "AuthoredType";
    private const string PlacedFamilyField = "PlacedFamily";
    private const string PlacedTypeField = "PlacedType";
    private const string RequestedOperationField = "RequestedOperation";
    /// <summary>
    /// Written by Stamp; TryRead does not read or check it.
    /// </summary>
    private const int CurrentVersion = 2;

    /// <summary>
    /// SetEntity replaces any entity of this schema already on the element, so restamping
    /// overwrites the old record.
    /// </summary>
    public static void Stamp(Element element, OpeningSubstitutionRecord record)
    {
        var entity = new Entity(GetOrCreateSchema());
        entity.Set(VersionField, CurrentVersion);
        entity.Set(SourceNameField, record.SourceName);
        entity.Set(AuthoredFamilyField, record.AuthoredFamily);
        entity.Set(AuthoredTypeField, record.AuthoredType);
        entity.Set(PlacedFamilyField, record.PlacedFamily);
        entity.Set(PlacedTypeField, record.PlacedType);
        entity.Set(RequestedOperationField, record.RequestedOperation);
        element.SetEntity(entity);
    }

    public static OpeningSubstitutionRecord? TryRead(Element element)
    {
        // If the schema was never registered, no element can hold this data.
        var schema = Schema.Lookup(SchemaGuid);
        if (schema is null)
        {
            return null;
        }

        var entity = element.GetEntity(schema);
        // An invalid entity means the element has no data under this schema.
        if (entity is null || !entity.IsValid())
        {
            return null;
        }

        return new OpeningSubstitutionRecord(
            entity.Get<string>(SourceNameField),
            entity.Get<string>(AuthoredFamilyField),
            entity.Get<string>(AuthoredTypeField),
            entity.Get<string>(PlacedFamilyField),
            entity.Get<string>(PlacedTypeField),
            entity.Get<string>(RequestedOperationField));
    }

    /// <summary>
    /// Does nothing when the schema is not registered.
    /// </summary>
    public static void Remove(Element element)
    {
        var schema = Schema.Lookup(SchemaGuid);
        if (schema is not null)
        {
            element.DeleteEntity(schema);
        }
    }

    /// <summary>
    /// Returns every element in the document that holds an entity of this schema, or an empty list
    /// when the schema is unregistered.
    /// </summary>
    public static IReadOnlyList<Element> CollectStamped(Document document)
    {
        if (Schema.Lookup(SchemaGuid) is null)
        {
            return [];
        }

        return new FilteredElementCollector(document)
            .WherePasses(new ExtensibleStorageFilter(SchemaGuid))
            .ToElements()
            .ToList();
    }

    /// <summary>
    /// An existing schema under this id is reused as is. Changing the field list therefore needs a
    /// new id, or the old field set remains.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaGuid);
        if (existing is not null)
        {
            return existing;
        }

        // The new schema has public read and write access and seven simple fields: the version
        // integer plus six strings.
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(VersionField, typeof(int));
        builder.AddSimpleField(SourceNameField, typeof(string));
        builder.AddSimpleField(AuthoredFamilyField, typeof(string));
        builder.AddSimpleField(AuthoredTypeField, typeof(string));
        builder.AddSimpleField(PlacedFamilyField, typeof(string));
        builder.AddSimpleField(PlacedTypeField, typeof(string));
        builder.AddSimpleField(RequestedOperationField, typeof(string));
        return builder.Finish();
    }
}
