using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAddin;

/// <summary>
/// One provenance fact stamped on a Revit element — the shared write/read/test
/// mechanism behind the ownership stamps. Each instance owns one schema holding a
/// version field; stamps bound to the native element also record the owner's
/// <see cref="Element.UniqueId"/>, so an entity copied onto another element with
/// the source's native id still inside it does not grant ownership.
/// </summary>
internal sealed class FennoRaStamp
{
    /// <summary>
    /// Per-build provenance for provisioned views, levels and routed walkway
    /// elements (see <see cref="FennoRaViewMark"/>).
    /// </summary>
    public static readonly FennoRaStamp ViewProvisioning = new(
        new Guid("2C1E06E6-1023-4ED4-B72C-05B3D6C3B0E5"), "FennoRaViewProvisioning");

    /// <summary>
    /// Levels the builder created itself, stamped where Revit creates them.
    /// </summary>
    /// <remarks>
    /// V2: native UniqueId binding is part of owned-level identity; copied
    /// stamps fail closed instead of granting ownership.
    /// </remarks>
    public static readonly FennoRaStamp OwnedLevel = BoundToNativeElement(
        new Guid("62D175E0-445D-45F4-BB38-48F36AD78DB6"), "FennoRaOwnedLevelV2");

    /// <summary>
    /// V2: native UniqueId binding is part of persisted provenance.
    /// </summary>
    public static readonly FennoRaStamp AdoptedLevel = BoundToNativeElement(
        new Guid("E9FA94CA-69CE-4C15-AD1E-FC579AA6721A"), "FennoRaAdoptedLevelV2");

    /// <summary>
    /// Levels that arrived with the document and were registered as inherited
    /// rather than created by the builder.
    /// </summary>
    public static readonly FennoRaStamp InheritedLevel = BoundToNativeElement(
        new Guid("E8158132-5D3E-4AA3-93F0-B5D4BFC9B783"), "FennoRaInheritedLevel");

    /// <summary>
    /// Marks a wall whose top offset the builder wrote while the top level was
    /// bound, so an authored offset is never inferred from the offset value alone.
    /// </summary>
    public static readonly FennoRaStamp WallTopOffsetWrittenWhileLevelBound = new(
        new Guid("4FDDBCCD-98AF-425B-A78E-C0D30DB076DB"), "FennoRaWallTopOffsetWrittenWhileLevelBound");

    /// <summary>
    /// Recognition stamp for the owned sloped-slab pathway, stamped at creation
    /// sites only. Binds native <see cref="Element.UniqueId"/> so a copied stamp
    /// cannot grant ownership.
    /// </summary>
    public static readonly FennoRaStamp SketchOwnLock = BoundToNativeElement(
        new Guid("06B27CB4-5A34-432A-89AC-60171C241F91"), "FennoRaSketchOwnLock");

    /// <summary>
    /// Bound stamps write version 2 plus the owner's UniqueId. Unbound stamps write version 1 with
    /// the version field alone.
    /// </summary>
    internal static FennoRaStamp BoundToNativeElement(Guid schemaGuid, string schemaName)
        => new(schemaGuid, schemaName, bindToNativeElement: true);

    /// <summary>Version 2 stamps include the owner's <see cref="Element.UniqueId"/>.</summary>
    private const string VersionField = "SchemaVersion";
    private const string NativeUniqueIdField = "unique_id";
    private readonly Guid _schemaGuid;
    private readonly string _schemaName;
    private readonly bool _bindToNativeElement;
    /// <summary>
    /// The written version also tags the layout: only version 2 schemas contain the unique-id
    /// field.
    /// </summary>
    private int WrittenVersion => _bindToNativeElement ? 2 : 1;
    internal Guid SchemaGuid => _schemaGuid;

    private FennoRaStamp(Guid schemaGuid, string schemaName, bool bindToNativeElement = false)
    {
        _schemaGuid = schemaGuid;
        _schemaName = schemaName;
        _bindToNativeElement = bindToNativeElement;
    }

    /// <summary>Stamps <paramref name="element"/> as owned through this schema.</summary>
    public void Stamp(Element element)
    {
        // Replaces any earlier entity of this schema, so restamping rebinds the stamp to the
        // element's current UniqueId.
        Entity entity = new(GetOrCreateSchema());
        entity.Set(VersionField, WrittenVersion);
        if (_bindToNativeElement) entity.Set(NativeUniqueIdField, element.UniqueId);
        element.SetEntity(entity);
    }

    /// <summary>
    /// Removes only this marker schema, leaving unrelated evidence intact.
    /// </summary>
    public void Clear(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        Schema? schema = Schema.Lookup(_schemaGuid);
        // If the schema was never registered, no element can carry it, so there is nothing to
        // remove.
        if (schema is null) return;
        element.DeleteEntity(schema);
    }

    /// <summary>
    /// True when <paramref name="element"/> carries this schema's entity; for
    /// stamps bound to the native element, only when it matches the written value.
    /// </summary>
    public bool IsMarked(Element element)
    {
        // A bound stamp needs an exact match of version and native id. An unbound stamp counts
        // whenever any valid entity of its schema is present, whatever version it holds.
        if (_bindToNativeElement) return MatchesWrittenValue(element);
        Schema? schema = Schema.Lookup(_schemaGuid);
        if (schema is null) return false;
        Entity entity = element.GetEntity(schema);
        return entity is not null && entity.IsValid();
    }

    /// <summary>
    /// True when the entity matches the exact value this release would write:
    /// the current version and, for bound stamps, the element's own UniqueId.
    /// </summary>
    internal bool MatchesWrittenValue(Element element)
    {
        Schema? schema = Schema.Lookup(_schemaGuid);
        if (schema is null) return false;
        Entity entity = element.GetEntity(schema);
        // Unbound stamps are also held to version 1 here. An entity with another version therefore
        // passes IsMarked but fails this check.
        return entity.IsValid()
            && entity.Get<int>(VersionField) == WrittenVersion
            && (!_bindToNativeElement || entity.Get<string>(NativeUniqueIdField) == element.UniqueId);
    }

    private Schema GetOrCreateSchema()
    {
        Schema? existing = Schema.Lookup(_schemaGuid);
        if (existing is not null) return existing;

        SchemaBuilder builder = new(_schemaGuid);
        builder.SetSchemaName(_schemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(VersionField, typeof(int));
        // Only bound schemas get the unique-id field. MatchesWrittenValue reads that field only
        // when the stamp is bound.
        if (_bindToNativeElement) builder.AddSimpleField(NativeUniqueIdField, typeof(string));
        return builder.Finish();
    }
}
