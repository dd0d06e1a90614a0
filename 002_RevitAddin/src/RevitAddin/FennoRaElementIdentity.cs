using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAddin;

/// <summary>
/// A Revit-authored model element's exact semantic identity and native copy source.
/// The owned entity survives Revit copy/paste, so paste restores the original IFC
/// GlobalId from the copied native element's <see cref="Element.UniqueId"/>. Keeping
/// both values inside one entity prevents a partial or stale match from being reused.
///
/// Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.
/// </summary>
internal static class FennoRaElementIdentity
{
    /// <summary>Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.</summary>
    public static readonly Guid SchemaGuid = new("D3A1F6C8-27B4-4E59-9C0A-71E8B5D2F436");

    public const string SchemaName = "FennoRaElementIdentity";

    const string GlobalIdField = "ifc_global_id";
    internal const string UniqueIdField = "unique_id";

    /// <summary>
    /// Replaces any earlier entity of this schema on the element. The unique id captured here is
    /// the one Read compares against, so the stamp reads back only on the element it was written
    /// to.
    /// </summary>
    public static void Write(Element element, string ifcGlobalId)
    {
        ArgumentNullException.ThrowIfNull(element);
        // An empty GlobalId is refused because the reader treats an empty stored id as no stamp.
        ArgumentException.ThrowIfNullOrEmpty(ifcGlobalId);
        Entity entity = new(GetOrCreateSchema());
        entity.Set(GlobalIdField, ifcGlobalId);
        // The saved source identity is read back from the clipboard's copied element.
        entity.Set(UniqueIdField, element.UniqueId);
        element.SetEntity(entity);
    }

    public static string? Read(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return ReadForNativeUniqueId(element, element.UniqueId);
    }

    internal static string? ReadCopiedFrom(Element element, string originalUniqueId)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentException.ThrowIfNullOrEmpty(originalUniqueId);
        // A pasted copy gets a new UniqueId, but its entity still names the source. Equal ids mean
        // this is the source element itself, not a copy, so null is returned.
        return element.UniqueId != originalUniqueId
            ? ReadForNativeUniqueId(element, originalUniqueId)
            : null;
    }

    /// <summary>
    /// Both fields must agree: the recorded unique id equals the expected one and the GlobalId is
    /// non-empty. A missing schema, entity or match yields null.
    /// </summary>
    private static string? ReadForNativeUniqueId(Element element, string nativeUniqueId)
    {
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return null;
        Entity entity = element.GetEntity(schema);
        return entity is not null
            && entity.IsValid()
            && entity.Get<string>(UniqueIdField) == nativeUniqueId
            && entity.Get<string>(GlobalIdField) is { Length: > 0 } stamped
            ? stamped
            : null;
    }

    public static void Erase(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is not null) element.DeleteEntity(schema);
    }

    /// <summary>
    /// Reuses the registered schema so every entity shares one layout. Field names and types are
    /// fixed under this GUID.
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
        builder.AddSimpleField(GlobalIdField, typeof(string));
        builder.AddSimpleField(UniqueIdField, typeof(string));
        return builder.Finish();
    }
}
