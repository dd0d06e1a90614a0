using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

// Records, on a duplicated curtain-panel type, the name Revit allocated and the name that was
// authored, together with the type's unique id, so a copied type carrying the same name is not
// mistaken for the stamped one.
internal static class RevitCurtainPanelAlias
{
    internal static readonly Guid SchemaGuid = new("4AB5AF53-888F-40C2-AE92-C721E0D88C94");
    private const string UniqueIdField = "NativeUniqueId", AllocatedField = "AllocatedName", AuthoredField = "AuthoredName";

    internal static void StampNewType(ElementType type, string authoredName)
    {
        // The schema is only built when lookup finds none, so every stamp in the session shares
        // one definition.
        var builder = Schema.Lookup(SchemaGuid) is null ? new SchemaBuilder(SchemaGuid)
            .SetSchemaName("FennoRaCurtainPanelAlias").SetReadAccessLevel(AccessLevel.Public)
            .SetWriteAccessLevel(AccessLevel.Public) : null;
        builder?.AddSimpleField(UniqueIdField, typeof(string)); builder?.AddSimpleField(AllocatedField, typeof(string)); builder?.AddSimpleField(AuthoredField, typeof(string));
        var schema = Schema.Lookup(SchemaGuid) ?? builder!.Finish();
        var entity = new Entity(schema);
        // The allocated name is read after duplication, so it is Revit's actual name for the type.
        // The unique id lets a later copy, whose id differs, be told apart.
        entity.Set(UniqueIdField, type.UniqueId); entity.Set(AllocatedField, type.Name);
        entity.Set(AuthoredField, authoredName); type.SetEntity(entity);
    }

    // Without a valid entity the type's own name is read, or the accepted name when the type's
    // name is the sanitized form of it.
    internal static string? ReadName(ElementType type, CurtainPanelStatement? accepted = null)
    {
        // Only a valid entity is used. The alias then weighs the stored id and allocated name
        // against the type's current ones.
        if (Schema.Lookup(SchemaGuid) is { } schema && type.GetEntity(schema) is { } entity && entity.IsValid())
            return new CurtainPanelTypeAlias(
                        entity.Get<string>(UniqueIdField), entity.Get<string>(AllocatedField), entity.Get<string>(AuthoredField))
                    .ReadName(type.UniqueId, type.Name);
        return accepted is not null && type.Name == RevitNameSanitizer.Sanitize(accepted.Name) ? accepted.Name : type.Name;
    }
}
