using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAddin;

/// <summary>
/// A stamp carrying a manifest group type's canonical content hash, written on the
/// <see cref="GroupType"/> of every group this project places.
///
/// The placement pass cannot recognise a type by name alone: the same name on a
/// reopened document may belong to a type this project did not create. The stamp
/// lets a reopen recognise its own types, and a hash mismatch under a matched name
/// marks a content revision to rebuild.
///
/// Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.
/// </summary>
internal static class FennoRaGroupTypeMark
{
    /// <summary>Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.</summary>
    static readonly Guid SchemaGuid = new("9F4C2E17-5A83-4D6B-8E10-73B5C9A4D2E6");

    const string SchemaName = "FennoRaGroupTypeMark";
    const string HashField = "ContentHash";

    /// <summary>Stamps <paramref name="element"/> as owning content hash <paramref name="contentHash"/>.</summary>
    public static void Mark(Element element, string contentHash)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Null is refused because HashOf uses null to mean unmarked. An empty hash is still
        // accepted, and it still counts as owned.
        ArgumentNullException.ThrowIfNull(contentHash);
        Entity entity = new(GetOrCreateSchema());
        entity.Set(HashField, contentHash);
        element.SetEntity(entity);
    }

    /// <summary>Content hash stamped on <paramref name="element"/>, or null if unmarked.</summary>
    public static string? HashOf(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return null;
        Entity entity = element.GetEntity(schema);
        // Returns the hash exactly as stored. Comparing it with the manifest's current hash is
        // left to the caller.
        return entity is not null && entity.IsValid() ? entity.Get<string>(HashField) : null;
    }

    /// <summary>
    /// Any stamp counts, whatever its hash, so a stale hash still marks the type as this project's,
    /// ready for rebuild.
    /// </summary>
    public static bool IsOwned(Element element) => HashOf(element) is not null;

    private static Schema GetOrCreateSchema()
    {
        Schema? existing = Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;

        SchemaBuilder builder = new(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(HashField, typeof(string));
        return builder.Finish();
    }
}
