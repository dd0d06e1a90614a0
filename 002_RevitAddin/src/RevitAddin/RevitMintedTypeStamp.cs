using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin
{
    /// <summary>
    /// Writes and reads the Revit-persistent minted-type marker:
    /// a document-level <see cref="Schema"/> <c>FennoRaMintedType</c> with a single
    /// <c>SchemaVersion</c> field (always <c>1</c>), stamped as an <see cref="Entity"/> on
    /// every type FennoRa mints so a fresh process can still detect the prior mint
    /// after a Revit restart.
    /// </summary>
    /// <remarks>
    /// Schema GUID is pinned here — it identifies the schema across Revit sessions,
    /// so changing it later would orphan every prior stamp. The presence of the entity
    /// is the marker; the version value allows a future layout bump to migrate.
    /// </remarks>
    internal static class RevitMintedTypeStamp
    {
        /// <summary>Pinned schema Guid. Do not change.</summary>
        private static readonly Guid SchemaGuid = new Guid("B41D7A62-05C8-4E93-9F17-2D6E8A3C4B50");

        private const string SchemaName = "FennoRaMintedType";
        private const string VersionField = "SchemaVersion";

        /// <summary>Current minted-marker version. Bump when the field layout changes.</summary>
        private const int CurrentVersion = 1;

        /// <summary>
        /// Stamps <paramref name="type"/> with the minted marker, creating the schema on
        /// first use. MUST run inside an open Revit <see cref="Transaction"/> — Schema
        /// operations are document-changing.
        /// </summary>
        public static void Mark(Element type)
        {
            var schema = GetOrCreateSchema();
            var entity = new Entity(schema);
            // The value type must match the int registered for this field, or Revit rejects the
            // Set.
            entity.Set(VersionField, CurrentVersion);
            // Revit holds one entity per schema per element, so marking an already stamped type
            // replaces its entity instead of adding a second.
            type.SetEntity(entity);
        }

        /// <summary>
        /// True iff <paramref name="type"/> carries a valid <c>FennoRaMintedType.SchemaVersion</c>
        /// entity. Missing schema, missing entity, or invalid entity → false.
        /// </summary>
        public static bool IsMintedByFennoRa(Element type)
        {
            // Lookup never registers a schema, so this read path needs no open transaction. A
            // missing schema means nothing has been stamped, so the answer is false.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema is null) return false;
            var entity = type.GetEntity(schema);
            // An element without the stamp yields an entity that is not valid, so IsValid is the
            // actual marker test.
            return entity is not null && entity.IsValid();
        }

        /// <summary>
        /// Authored type name for <paramref name="symbol"/>, based on its current Revit name
        /// and whether it carries the live minted-marker entity.
        /// </summary>
        /// <param name="symbol">The symbol whose authored type name is wanted.</param>
        /// <returns>
        /// <see cref="SymbolTypeMint.AuthoredTypeName"/> of (Revit-current Name,
        /// Revit-entity-bearing?).
        /// </returns>
        public static string AuthoredTypeName(FamilySymbol symbol)
            => SymbolTypeMint.AuthoredTypeName(symbol.Name, IsMintedByFennoRa(symbol));

        /// <summary>
        /// Looks up the host document's registered schema or registers a fresh one. MUST
        /// run inside an open Revit <see cref="Transaction"/>.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            // Reusing the registered schema keeps every stamp readable under the one pinned GUID.
            var existing = Schema.Lookup(SchemaGuid);
            if (existing is not null) return existing;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            // Public read and write let code outside this add-in see and change the stamp.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("FennoRa");
            builder.AddSimpleField(VersionField, typeof(int));
            return builder.Finish();
        }
    }
}
