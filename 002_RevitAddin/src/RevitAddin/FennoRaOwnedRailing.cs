using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// A stamp identifying a <see cref="Railing"/> this project created. The rebuild
/// sweep erases only stamped railings, so a hand-placed railing is never taken for
/// builder debris.
/// <para>
/// The record binds the railing to its native UniqueId and to the exact plan path
/// it was created with, so <see cref="IsOwned"/> is true only for the stamped
/// element itself with an unchanged path — a copied or edited railing is not owned.
/// </para>
/// Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.
/// </summary>
internal static class FennoRaOwnedRailing
{
    /// <summary>Schema GUID registered in the Revit ExtensibleStorage registry — do NOT change.</summary>
    public static readonly Guid SchemaGuid = new("AAC5DDCF-2317-4E27-8584-1DB2674E7975");

    const string SchemaName = "FennoRaOwnedRailing";
    const string UniqueIdField = "unique_id"; const string PlanPathField = "plan_path";

    /// <summary>
    /// Stamps <paramref name="railing"/> as a project-created railing with its
    /// exact plan path — the ownership record the rebuild sweep checks via
    /// <see cref="IsOwned"/>.
    /// </summary>
    public static void Mark(Railing railing)
    {
        ArgumentNullException.ThrowIfNull(railing);
        Entity entity = new(GetOrCreateSchema());
        entity.Set(UniqueIdField, railing.UniqueId);
        // When the railing's path segments cannot be read, an empty path is recorded rather than
        // failing the stamp.
        entity.Set(PlanPathField, RailingPath.RecordPlanSegments(RevitRailingCreator.PathSegmentsOf(railing) ?? []));
        railing.SetEntity(entity);
    }

    /// <summary>
    /// Whether <paramref name="railing"/> carries this schema's stamp with the
    /// recorded native id and a path equal to its recorded plan path — provenance,
    /// never a family name.
    /// </summary>
    public static bool IsOwned(Railing railing)
    {
        ArgumentNullException.ThrowIfNull(railing);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return false;
        Entity entity = railing.GetEntity(schema);
        // Both checks must pass. A copy fails on the native id, and a reshaped original fails on
        // the path. Either way the rebuild sweep leaves the railing alone.
        return entity is not null
            && entity.IsValid()
            && entity.Get<string>(UniqueIdField) == railing.UniqueId
            && RailingPath.MatchesRecordedPlanSegments(entity.Get<string>(PlanPathField), RevitRailingCreator.PathSegmentsOf(railing));
    }

    /// <summary>
    /// The field names and types are fixed under the registered GUID. IsOwned reads both fields by
    /// these names.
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
        builder.AddSimpleField(UniqueIdField, typeof(string));
        builder.AddSimpleField(PlanPathField, typeof(string));
        return builder.Finish();
    }
}
