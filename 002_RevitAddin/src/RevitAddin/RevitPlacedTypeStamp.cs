using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Placed-product identity stamping. Each placed instance is stamped with
/// what it was built from, as an ExtensibleStorage <see cref="Entity"/> on
/// the instance itself. The entity carries the <see cref="FamilySymbol"/>
/// unique id, the width and height the instance was placed at (in meters),
/// and the material unique id.
/// </summary>
internal static class RevitPlacedTypeStamp
{
    /// <summary>
    /// Read rejects any other version, so raising this makes every existing stamp read as null.
    /// </summary>
    private const int CurrentVersion = 1;

    /// <summary>
    /// This GUID identifies the schema in every document. A new GUID leaves existing stamps
    /// unreadable by Read.
    /// </summary>
    internal static readonly Guid SchemaGuid =
        new("6C2E9B1D-4F7A-4D38-A1E5-93B0C7D2F814");

    private const string SchemaName = "FennoRaPlacedType";

    private const string VersionField = "SchemaVersion";
    private const string TypeUidField = "TypeUniqueId";
    private const string WidthField = "WidthMeters";
    private const string HeightField = "HeightMeters";
    private const string MaterialUidField = "MaterialUniqueId";

    // Stamps the type's unique id and its live size in meters.
    public static void Mark(FamilyInstance instance, FamilySymbol type, string materialUid)
    {
        LiveSymbol live = RevitFamilyParams.ToLiveSymbol(type);
        Mark(instance, new PlacedTypeRecord(type.UniqueId, live.WidthMeters, live.HeightMeters)
        { MaterialUid = materialUid });
    }

    public static void Mark(Element instance, PlacedTypeRecord placed)
    {
        Entity entity = new(GetOrCreateSchema());
        entity.Set(VersionField, CurrentVersion);
        entity.Set(TypeUidField, placed.TypeUid);
        // Sizes are stored as text so that a missing size survives as the empty string, which
        // Meters reads back as null.
        entity.Set(WidthField, Text(placed.WidthMeters));
        entity.Set(HeightField, Text(placed.HeightMeters));
        entity.Set(MaterialUidField, placed.MaterialUid);
        // SetEntity replaces any entity of this schema already on the instance.
        instance.SetEntity(entity);
    }

    public static LiveSymbol Live(FamilyInstance instance, FamilySymbol symbol) =>
        RevitFamilyParams.ToLiveSymbol(symbol) with
        {
            TypeUid = symbol.UniqueId,
            Placed = Read(instance),
        };

    /// <summary>
    /// The stamp on the instance. It is null when the schema is not
    /// registered, the entity is missing or invalid, or it has another
    /// schema version.
    /// </summary>
    public static PlacedTypeRecord? Read(Element instance)
    {
        // Lookup only: reading never creates the schema.
        if (Schema.Lookup(SchemaGuid) is not { } schema)
        {
            return null;
        }

        if (instance.GetEntity(schema) is not { } entity || !entity.IsValid()
            || entity.Get<int>(VersionField) != CurrentVersion)
        {
            return null;
        }

        return new PlacedTypeRecord(
            entity.Get<string>(TypeUidField),
            Meters(entity.Get<string>(WidthField)),
            Meters(entity.Get<string>(HeightField)))
        {
            MaterialUid = entity.Get<string>(MaterialUidField),
        };
    }

    /// <summary>
    /// A missing value is stored as the empty string. "R" is the round-trip
    /// format.
    /// </summary>
    private static string Text(double? meters) =>
        meters?.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            ?? string.Empty;

    /// <summary>
    /// This uses the invariant culture to match Text. "0.9" reads as 0.9, and "" reads as null.
    /// </summary>
    private static double? Meters(string text) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double meters)
            ? meters
            : null;

    private static Schema GetOrCreateSchema()
    {
        // Revit holds one schema per GUID, so an existing one is reused instead of being built
        // again.
        if (Schema.Lookup(SchemaGuid) is { } existing)
        {
            return existing;
        }

        SchemaBuilder builder = new(SchemaGuid);

        builder.SetSchemaName(SchemaName);
        // Public access lets any add-in read and write the stamp.
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");

        builder.AddSimpleField(VersionField, typeof(int));
        builder.AddSimpleField(TypeUidField, typeof(string));
        builder.AddSimpleField(WidthField, typeof(string));
        builder.AddSimpleField(HeightField, typeof(string));
        builder.AddSimpleField(MaterialUidField, typeof(string));
        return builder.Finish();
    }
}
