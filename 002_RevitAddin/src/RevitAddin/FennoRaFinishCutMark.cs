using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// A stamp on an <see cref="Opening"/> this project placed to finish-cut a host
/// wall's openings. The stamp records its purpose and the canonical encoding of the
/// box the opening spanned when it was stamped, so consumers can verify the record
/// against the opening's live geometry: a copied or edited opening carries the
/// record but diverging geometry, which is not a cut this project owns.
/// Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.
/// </summary>
internal static class FennoRaFinishCutMark
{
    /// <summary>Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.</summary>
    static readonly Guid SchemaGuid = new("6A1D47E2-93C8-4B05-A7F3-2C58E91B0D64");

    const string SchemaName = "FennoRaFinishCutMark";
    const string PurposeField = "Purpose";
    const string BoxField = "CutBox";

    /// <summary>Human-readable purpose recorded on every stamp.</summary>
    const string Purpose = "finish cut through a host wall opening";

    /// <summary>
    /// Stamps <paramref name="opening"/> as finish-cut-owned, recording the live
    /// box geometry read back from it (an empty record when the boundary is not
    /// a rectangle).
    /// </summary>
    public static void Mark(Opening opening)
    {
        ArgumentNullException.ThrowIfNull(opening);
        Entity entity = new(GetOrCreateSchema());
        entity.Set(PurposeField, Purpose);
        // A boundary that is not a rectangle stores an empty string, not null. The purpose is
        // still recorded, so IsOwned holds, and CutBox.Decode decides what RecordedBox makes of
        // the empty record.
        entity.Set(BoxField, LiveBox(opening)?.Encode() ?? "");
        opening.SetEntity(entity);
    }

    /// <summary>
    /// The box this opening's stamp records, or <c>null</c> for any element without
    /// a well-formed record (no schema, no entity, or an undecodable box).
    /// </summary>
    public static CutBox? RecordedBox(Element opening)
    {
        ArgumentNullException.ThrowIfNull(opening);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return null;
        Entity entity = opening.GetEntity(schema);
        // Returns whatever the stored text decodes to. Callers verify ownership by comparing this
        // with LiveBox.
        return entity is null || !entity.IsValid() ? null : CutBox.Decode(entity.Get<string>(BoxField));
    }

    /// <summary>
    /// The box the opening's rectangular boundary spans right now, or <c>null</c>
    /// when the boundary is not a two-corner rectangle.
    /// </summary>
    public static CutBox? LiveBox(Opening opening)
    {
        // Only a rectangular boundary with exactly two corner points yields a box. Any other shape
        // or count gives null.
        if (!opening.IsRectBoundary || opening.BoundaryRect is not { Count: 2 } corners)
            return null;
        XYZ a = corners[0], b = corners[1];
        // The corners are passed in stored order: x, y, z of the first point, then x, y, z of the
        // second.
        return CutBox.Of(a.X, a.Y, a.Z, b.X, b.Y, b.Z);
    }

    /// <summary>
    /// Whether <paramref name="opening"/> carries this schema's stamp with the
    /// finish-cut purpose.
    /// </summary>
    public static bool IsOwned(Element opening)
    {
        ArgumentNullException.ThrowIfNull(opening);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return false;
        Entity entity = opening.GetEntity(schema);
        // Only the purpose text is checked, not the box, so a copied or edited opening still
        // passes here. Detecting those needs RecordedBox compared with LiveBox.
        return entity is not null && entity.IsValid() && entity.Get<string>(PurposeField) == Purpose;
    }

    /// <summary>
    /// The field names and types are fixed under the registered GUID, and entities already in
    /// documents use this layout.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        Schema? existing = Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;

        SchemaBuilder builder = new(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(PurposeField, typeof(string));
        builder.AddSimpleField(BoxField, typeof(string));
        return builder.Finish();
    }
}
