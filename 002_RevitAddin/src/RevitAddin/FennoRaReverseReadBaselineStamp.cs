/*
 * Keeps one string per element in an ExtensibleStorage entity. Write first compares the new value
 * with Read, writes or deletes only on a difference, and reports whether it changed anything. Read
 * gives null when there is no schema or entity. Require throws unless the stored string equals the
 * expected one.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAddin;

/// <summary>
/// Document-private post-build evidence carrying the canonical reverse-read
/// baseline, stored as an ExtensibleStorage entity on the element.
/// </summary>
internal static class FennoRaReverseReadBaselineStamp
{
    public static readonly Guid SchemaGuid = new("984E7CE3-20E2-4921-A9F7-618EB7854EBD");
    public const string SchemaName = "FennoRaReverseReadBaseline";

    const string StampField = "stamp";

    public static bool Write(Element element, string? stamp)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Ordinal match, including both being null, returns false and leaves the document
        // untouched.
        if (string.Equals(Read(element), stamp, StringComparison.Ordinal)) return false;
        if (stamp is null)
        {
            // Reaching here with a null stamp means Read found an entity, so the schema lookup
            // succeeds.
            element.DeleteEntity(Schema.Lookup(SchemaGuid));
            return true;
        }
        Entity entity = new(GetOrCreateSchema());
        entity.Set(StampField, stamp);
        element.SetEntity(entity);
        return true;
    }

    public static string? Read(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return null;
        Entity entity = element.GetEntity(schema);
        return entity is not null && entity.IsValid() ? entity.Get<string>(StampField) : null;
    }

    /// <summary>
    /// An element with no stamp reads as null and so always fails, since expected is a string.
    /// </summary>
    internal static void Require(Element element, string expected)
    {
        if (!string.Equals(Read(element), expected, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Required native evidence does not match for element {element.Id.Value}.");
    }

    /// <summary>
    /// Reuses the registered schema when present, otherwise builds it with a single string field.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        Schema? existing = Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;
        SchemaBuilder builder = new(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(StampField, typeof(string));
        return builder.Finish();
    }
}
