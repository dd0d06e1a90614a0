using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Persists a builder-authored Revit level's <c>uid</c> on the level itself, bound
/// to the level's native unique id so a copied stamp is not read as this level's
/// identity.
/// <para>
/// Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.
/// </para>
/// </summary>
internal static class FennoRaLevelIdentity
{
    /// <summary>Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.</summary>
    public static readonly Guid SchemaGuid = new("D0EC069B-2077-4E5D-B8AF-A711A7E83C38");

    public const string SchemaName = "FennoRaLevelIdentityV2";

    const string UidField = "uid";
    const string NativeUniqueIdField = "unique_id";

    /// <summary>"1", "0", or empty when the building-story flag was not known.</summary>
    private const string WrittenIsBuildingStoryField = "written_is_building_story";

    /// <summary>
    /// Stamps <paramref name="level"/> as the level whose identity is
    /// <paramref name="uid"/>.
    /// </summary>
    public static void Write(
        Level level, string uid, bool? writtenIsBuildingStory)
    {
        ArgumentNullException.ThrowIfNull(level);
        ArgumentException.ThrowIfNullOrEmpty(uid);
        Entity entity = new(GetOrCreateSchema());
        entity.Set(UidField, uid);
        entity.Set(NativeUniqueIdField, level.UniqueId);
        // The schema has only string fields, so the tri-state flag is stored as text. Null maps to
        // empty, which keeps "not known" distinct from false after a round trip.
        entity.Set(
            WrittenIsBuildingStoryField,
            writtenIsBuildingStory is null ? string.Empty
                : writtenIsBuildingStory.Value ? "1" : "0");
        level.SetEntity(entity);
    }

    /// <summary>
    /// Reads the identity stamped on <paramref name="level"/>, or null when the
    /// level carries no stamp bound to its own native id.
    /// </summary>
    public static LevelIdentityStamp? Read(Level level)
    {
        ArgumentNullException.ThrowIfNull(level);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return null;
        Entity entity = level.GetEntity(schema);
        // The native-id check makes a stamp copied along with a level read as no stamp on the
        // copy.
        if (entity is null
            || !entity.IsValid()
            || entity.Get<string>(NativeUniqueIdField) != level.UniqueId) return null;
        string? uid = entity.Get<string>(UidField);
        // An empty uid reads as unstamped. Write refuses empty uids, so only an entity written
        // some other way reaches this.
        if (string.IsNullOrEmpty(uid)) return null;
        // Any stored value other than "1" or "0", including empty, reads back as unknown rather
        // than failing the read.
        bool? writtenIsBuildingStory = entity.Get<string>(WrittenIsBuildingStoryField) switch
        {
            "1" => true,
            "0" => false,
            _ => null,
        };
        return new LevelIdentityStamp(uid, writtenIsBuildingStory);
    }

    /// <summary>Erases the stamp from <paramref name="level"/>, if any.</summary>
    public static void Clear(Level level)
    {
        ArgumentNullException.ThrowIfNull(level);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is not null) level.DeleteEntity(schema);
    }

    /// <summary>
    /// Whether <paramref name="level"/> currently carries this project's identity
    /// stamp and is not a maintained adopted level.
    /// </summary>
    public static bool IsBound(Level level)
        => Read(level) is not null && !FennoRaAdoptedLevel.IsMaintained(level);

    /// <summary>
    /// The three field names are fixed under the registered GUID, and Read depends on exactly these
    /// names.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        Schema? existing = Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;

        SchemaBuilder builder = new(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(UidField, typeof(string));
        builder.AddSimpleField(NativeUniqueIdField, typeof(string));
        builder.AddSimpleField(WrittenIsBuildingStoryField, typeof(string));
        return builder.Finish();
    }
}
