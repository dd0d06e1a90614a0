using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using RevitAddin.Core;

namespace RevitAddin
{
    /// <summary>
    /// Persists the two size drivers lossless on the minted family TYPE as an
    /// ExtensibleStorage Entity (slice 46). Fail-CLOSED: a read that does not find a complete,
    /// registered record reports "absent" by returning null, and the toolkit then falls back to
    /// LEGACY EXACT. The writer always produces a record the reader round-trips byte-exactly --
    /// the strings are the canonical extended-decimal renderings, never a float64 narrowing.
    /// </summary>
    internal static class RevitSizeDriverStamp
    {
        /// <summary>
        /// The schema is found by this GUID alone; changing it makes every type stamped earlier
        /// read as absent.
        /// </summary>
        private static readonly Guid SchemaGuid = new("6C3E91A4-2F7B-4D58-8B1E-5A90D47C3F26");
        private const string SchemaName = "FennoRaSizeDriver";
        private const string VersionField = "SchemaVersion";
        private const string WidthField = "WidthDriver";
        private const string HeightField = "HeightDriver";
        private const int CurrentVersion = 1;

        /// <summary>
        /// Write the drivers onto a minted type. Called exactly once per type (the toolkit pairs
        /// one drivers item with exactly one minted family -- verified against the schema), in
        /// the same transaction that creates the type.
        /// </summary>
        public static void Stamp(Element mintedType, SizeDrivers drivers)
        {
            // Stamp must run inside an open transaction. Because a fresh entity is built each
            // time, SetEntity replaces any earlier record of this schema on the type.
            var entity = new Entity(GetOrCreateSchema());
            entity.Set(VersionField, CurrentVersion);
            // Set's value type must match the field type declared in GetOrCreateSchema: int for
            // the version, string for both drivers.
            entity.Set(WidthField, drivers.Width);
            entity.Set(HeightField, drivers.Height);
            mintedType.SetEntity(entity);
        }

        /// <summary>
        /// Read a type's drivers. Null ⇒ the record is absent, unregistered, or invalid for this
        /// element; the caller treats that as legacy and continues exactly as before.
        /// </summary>
        public static SizeDrivers? TryRead(Element type)
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema is null) return null;
            var entity = type.GetEntity(schema);
            // An unstamped element yields an entity that is not valid, rather than null, so both
            // checks are needed.
            if (entity is null || !entity.IsValid()) return null;
            return new SizeDrivers(entity.Get<string>(WidthField), entity.Get<string>(HeightField));
        }

        /// <summary>True when the schema is registered in this session. Unregistered ⇒ every
        /// element reads as legacy (schema-absent ⇒ legacy-exact).</summary>
        public static bool IsRegistered => Schema.Lookup(SchemaGuid) is not null;

        private static Schema GetOrCreateSchema()
        {
            // Reuse the schema already registered in this session; the builder runs only when none
            // exists yet.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema is not null) return schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("FennoRa");
            builder.AddSimpleField(VersionField, typeof(int));
            // Strings, not double: the canonical sign+significand:exponent rendering is the only
            // form that survives regenerate byte-exactly. A numeric field would narrow to float64.
            builder.AddSimpleField(WidthField, typeof(string));
            builder.AddSimpleField(HeightField, typeof(string));
            return builder.Finish();
        }
    }
}
