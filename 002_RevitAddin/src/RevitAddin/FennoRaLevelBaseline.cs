/*
 * Stores a level's name, its elevation in meters and the level's own UniqueId as strings on one
 * ExtensibleStorage entity. The one-argument Write captures the level's current name and project
 * elevation and delegates to the two-argument Write, which stores a given LevelState. Read hands
 * that state back only when the stored UniqueId still equals the level's and the elevation parses
 * to a finite number; otherwise it returns null. Clear deletes the entity, and the schema is built
 * the first time something is written.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Document-local evidence for a builder-authored level exactly as it was written:
/// its name and native elevation, bound to the level's native unique id.
/// </summary>
internal static class FennoRaLevelBaseline
{
    public static readonly Guid SchemaGuid = new("F2F21F0F-4EB2-477D-A6AE-AA8BECF5D1D3");
    public const string SchemaName = "FennoRaLevelBaselineV3";

    const string NameField = "name";
    const string ElevationField = "elevation_meters";
    const string NativeUniqueIdField = "native_unique_id";

    public static void Write(Level level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Takes the baseline from the level as it stands now: its name and the elevation
        // RevitLevelElevation.ProjectMeters reports.
        Write(level, new LevelState(level.Name, RevitLevelElevation.ProjectMeters(level)));
    }

    /// <summary>
    /// Writes the baseline for <paramref name="level"/>. The elevation digits
    /// round-trip the decimal meters the level builder wrote.
    /// </summary>
    public static void Write(Level level, LevelState written)
    {
        ArgumentNullException.ThrowIfNull(level);
        // NaN and infinities are rejected before any entity is built, so a bad value never
        // replaces an existing baseline.
        if (!double.IsFinite(written.ElevationMeters))
            throw new ArgumentOutOfRangeException(nameof(written));
        Entity entity = new(GetOrCreateSchema());
        entity.Set(NameField, written.Name);
        // Round-trip format with invariant culture means the text parses back to the same double
        // under any locale: 3.1 is stored as "3.1", never "3,1".
        entity.Set(
            ElevationField,
            written.ElevationMeters.ToString("R", CultureInfo.InvariantCulture));
        // A copy of this entity on another level keeps this level's id, so Read on the copy
        // returns null.
        entity.Set(NativeUniqueIdField, level.UniqueId);
        level.SetEntity(entity);
    }

    public static LevelState? Read(Level level)
    {
        ArgumentNullException.ThrowIfNull(level);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is null) return null;
        Entity entity = level.GetEntity(schema);
        if (!entity.IsValid() || entity.Get<string>(NativeUniqueIdField) != level.UniqueId)
            return null;
        string? name = entity.Get<string>(NameField);
        // A missing name, unparseable text or a non-finite elevation all give null, never a
        // partial state.
        if (name is null || !double.TryParse(
                entity.Get<string>(ElevationField),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double elevation) || !double.IsFinite(elevation))
        {
            return null;
        }
        return new LevelState(name, elevation);
    }

    public static void Clear(Level level)
    {
        ArgumentNullException.ThrowIfNull(level);
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema is not null) level.DeleteEntity(schema);
    }

    /// <summary>
    /// Reuses the registered schema when it exists; otherwise builds it with three string fields.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        Schema? existing = Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;

        SchemaBuilder builder = new(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(NameField, typeof(string));
        builder.AddSimpleField(ElevationField, typeof(string));
        builder.AddSimpleField(NativeUniqueIdField, typeof(string));
        return builder.Finish();
    }
}
