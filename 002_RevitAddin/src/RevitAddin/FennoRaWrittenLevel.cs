using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using AddInId = Autodesk.Revit.UI.AddInId;

namespace RevitAddin
{
    /// <summary>
    /// An element's own record, kept in extensible storage, of the level Lanlafen AI last wrote on one
    /// level constraint. The record is stamped with the document's incarnation at write time, so a
    /// record that came from another document reads as absent.
    /// </summary>
    internal sealed class FennoRaWrittenLevel
    {
        /// <summary>
        /// The field names are part of the stored schema. GetOrCreateSchema returns an existing
        /// schema under this guid unchanged, so renaming or adding a field also needs a new guid.
        /// Otherwise Get and Set on the new name fail against records already in documents.
        /// </summary>
        const string LevelIdField = "LevelId";

        /// <summary>
        /// The document's incarnation at write time, from <see cref="RevitDocumentWriteGuard.NativeEvidenceIncarnation"/>.
        /// </summary>
        const string OriginField = "NativeEvidenceIncarnation";

        /// <summary>
        /// Each constraint has its own guid because an element holds one entity per schema. A
        /// wall's base and top records therefore never overwrite each other.
        /// </summary>
        readonly Guid _schemaGuid;
        readonly string _schemaName;

        FennoRaWrittenLevel(Guid schemaGuid, string schemaName, BuiltInParameter constraint, Type elementClass)
        {
            _schemaGuid = schemaGuid;
            _schemaName = schemaName;
            Constraint = constraint;
            ElementClass = elementClass;
        }

        /// <summary>The level constraint this record answers for.</summary>
        public BuiltInParameter Constraint { get; }

        /// <summary>The element class the constraint belongs to.</summary>
        public Type ElementClass { get; }

        /// <summary>The schema guid this record is stored under.</summary>
        internal Guid SchemaGuid => _schemaGuid;

        /// <summary>
        /// Makes the element's record agree with what Lanlafen AI just decided: records the written level
        /// where it stands in for the command's level, and clears the record otherwise.
        /// </summary>
        public void Settle(Element element, ElementId writtenLevelId, bool standsInForTheCommandsLevel)
        {
            // Clearing on false drops any earlier record, so a level that no longer stands in for
            // the command's level is never read back later.
            if (standsInForTheCommandsLevel) Record(element, writtenLevelId);
            else Clear(element);
        }

        /// <summary>
        /// Stores the written level on the element together with the document's incarnation.
        /// </summary>
        public void Record(Element element, ElementId writtenLevelId)
        {
            ArgumentNullException.ThrowIfNull(element);
            // SetEntity replaces any earlier entity of this schema, so only the latest write is
            // kept. Like any element change, this needs an open transaction.
            var entity = new Entity(GetOrCreateSchema());
            entity.Set(LevelIdField, writtenLevelId);
            entity.Set(OriginField, RevitDocumentWriteGuard.NativeEvidenceIncarnation(element.Document));
            element.SetEntity(entity);
        }

        /// What Lanlafen AI last wrote on this constraint, or <c>null</c> where it has never written
        /// it — or where only another document wrote it.
        public LastWrittenLevel? Read(Element element)
        {
            ArgumentNullException.ThrowIfNull(element);
            // This uses Lookup rather than GetOrCreateSchema, so a read never creates the schema.
            // With no schema in the session there can be no record.
            var schema = Schema.Lookup(_schemaGuid);
            if (schema is null) return null;
            var entity = element.GetEntity(schema);
            if (entity is null || !entity.IsValid()) return null;
            // A record without this document's stamp was written elsewhere and is treated as absent.
            if (entity.Get<string>(OriginField) != RevitDocumentWriteGuard.NativeEvidenceIncarnation(element.Document))
                return null;
            // The stored id goes through the same LevelIdOrNull as the constraint's value in
            // RetireIfChanged, so the two compare alike.
            return new LastWrittenLevel(RevitCreatorSupport.LevelIdOrNull(entity.Get<ElementId>(LevelIdField)));
        }

        /// <summary>
        /// Drops Lanlafen AI's record once the constraint no longer holds the level Lanlafen AI wrote.
        /// </summary>
        public void RetireIfChanged(Element element)
        {
            var written = Read(element);
            if (written is null) return;
            // A missing constraint parameter yields null before normalising, so it retires any
            // record whose level normalises to something else.
            if (written.Value.LevelId != RevitCreatorSupport.LevelIdOrNull(element.get_Parameter(Constraint)?.AsElementId()))
                Clear(element);
        }

        /// <summary>
        /// With no schema in the session there is nothing to delete. Otherwise DeleteEntity needs
        /// an open transaction.
        /// </summary>
        void Clear(Element element)
        {
            ArgumentNullException.ThrowIfNull(element);
            var schema = Schema.Lookup(_schemaGuid);
            if (schema is not null) element.DeleteEntity(schema);
        }

        /// <summary>
        /// An existing schema is returned as-is, whatever fields it has.
        /// </summary>
        Schema GetOrCreateSchema()
        {
            var existing = Schema.Lookup(_schemaGuid);
            if (existing is not null) return existing;
            var builder = new SchemaBuilder(_schemaGuid);
            builder.SetSchemaName(_schemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("FennoRa");
            builder.AddSimpleField(LevelIdField, typeof(ElementId));
            builder.AddSimpleField(OriginField, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// These guids and names are stored in documents. Changing one orphans every record already
        /// written under it.
        /// </summary>
        public static readonly FennoRaWrittenLevel WallBase = new(
            new Guid("BC006655-4DA2-4CCF-AD48-F10207D3FCE9"), "FennoRaObservedWallBaseLevel",
            BuiltInParameter.WALL_BASE_CONSTRAINT, typeof(Wall));

        /// <summary>
        /// The wall's top constraint lives on WALL_HEIGHT_TYPE, so that is the parameter compared
        /// and watched.
        /// </summary>
        public static readonly FennoRaWrittenLevel WallTop = new(
            new Guid("B0F8A2F5-969E-403A-A613-948FF286F2E9"), "FennoRaObservedWallTopLevel",
            BuiltInParameter.WALL_HEIGHT_TYPE, typeof(Wall));

        public static readonly FennoRaWrittenLevel FloorLevel = new(
            new Guid("7783E6FA-CB89-4299-8F1B-38AFA57FD3B6"), "FennoRaObservedFloorLevel",
            BuiltInParameter.LEVEL_PARAM, typeof(Floor));

        /// <summary>The constraints Lanlafen AI itself writes levels on.</summary>
        public static IReadOnlyList<FennoRaWrittenLevel> All { get; } =
        [
            WallBase,
            WallTop,
            FloorLevel,
        ];

        /// <summary>
        /// Every schema guid a Lanlafen AI element record carries: the written levels, the generated room
        /// number and three further element records.
        /// </summary>
        internal static IReadOnlySet<Guid> KnownSchemaIds { get; } = new HashSet<Guid>(
            All.Select(written => written.SchemaGuid))
        {
            RevitGeneratedRoomNumber.SchemaGuid,
            new Guid("8893C93B-B6FB-4756-9ED8-E9D01A7FBB2A"),
            new Guid("86C99CCD-98B4-4019-AF22-15FC202EDD34"),
            new Guid("C8F7C7DA-FF59-4FAE-90C8-A7B07473262E"),
        };
    }

    /// <summary>
    /// The updater behind <see cref="FennoRaWrittenLevel"/>: watches the level constraints the records
    /// answer for, and a Room's name, and retires the records of elements that have changed.
    /// </summary>
    internal sealed class FennoRaWrittenLevelUpdater : IUpdater
    {
        /// <summary>
        /// This guid and the add-in id make up the updater id; optional updaters are matched by it
        /// in saved documents.
        /// </summary>
        static readonly Guid UpdaterGuid = new("3657578f-1d65-4751-9603-59f1faf45213");

        private readonly UpdaterId _id;
        private readonly Serilog.ILogger _log;

        public FennoRaWrittenLevelUpdater(AddInId addInId, Serilog.ILogger log)
        {
            ArgumentNullException.ThrowIfNull(addInId);
            _id = new UpdaterId(addInId, UpdaterGuid);
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public Action Register()
        {
            // Unregistering first lets Register be called again without a duplicate registration.
            Unregister();
            // Being optional keeps documents edited with this updater from warning when opened
            // without the add-in.
            UpdaterRegistry.RegisterUpdater(this, isOptional: true);
            try
            {
#pragma warning disable CA1416 // UpdaterRegistry is Windows-only, and this IS the Windows Revit add-in host.
                // The Room name trigger feeds RevitGeneratedRoomNumber's retirement, not the level
                // records.
                UpdaterRegistry.AddTrigger(_id, new ElementCategoryFilter(BuiltInCategory.OST_Rooms),
                    Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.ROOM_NAME)));
                foreach (var written in FennoRaWrittenLevel.All)
                    UpdaterRegistry.AddTrigger(_id, new ElementClassFilter(written.ElementClass),
                        Element.GetChangeTypeParameter(new ElementId(written.Constraint)));
#pragma warning restore CA1416
            }
            catch
            {
                // Unregister-if-registered keeps a half-built set from leaking past a failed call.
                Unregister();
                throw;
            }
            // The caller owns the returned action and runs it to remove the updater.
            return Unregister;
        }

        public void Execute(UpdaterData data)
        {
            try
            {
                var document = data.GetDocument();
                FennoRaWrittenLevelUpdater.RetireRecordsChangedBy(document, data.GetModifiedElementIds());
            }
            catch (Exception error)
            {
                // A failure is caught here rather than thrown out of the updater. Lanlafen AI
                // changes are put on hold instead, because the records may no longer match the
                // model.
                RevitDocumentWriteGuard.RefuseUncertainEvidence(data.GetDocument());
                _log.Error(error, "[addin] could not retire Lanlafen AI's written-level record "
                    + "after a level constraint changed; Lanlafen AI changes are on hold because native ownership evidence is uncertain");
            }
        }

        /// <summary>
        /// Retires every Lanlafen AI written-level record and every generated Room Number whose element
        /// is among the modified ones and no longer agrees with its record.
        /// </summary>
        public static void RetireRecordsChangedBy(Document document, IEnumerable<ElementId> modifiedElementIds)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(modifiedElementIds);
            // Checked against every element explicitly: an ElementClassFilter in the registry is not
            // something this method may quietly rely on.
            foreach (var id in modifiedElementIds)
            {
                // Ids that no longer resolve, such as deleted elements, are skipped.
                if (document.GetElement(id) is not { } element) continue;
                // Rooms carry only the generated room number, so their level records are never
                // checked.
                if (element is Room room)
                {
                    RevitGeneratedRoomNumber.RetireIfChanged(room);
                    continue;
                }
                // One element can match several records; a wall has both base and top.
                foreach (var written in FennoRaWrittenLevel.All)
                    if (written.ElementClass.IsInstanceOfType(element)) written.RetireIfChanged(element);
            }
        }

        public UpdaterId GetUpdaterId() => _id;
        public ChangePriority GetChangePriority() => ChangePriority.MassingAndSite;
        public string GetUpdaterName() => "Lanlafen AI written level";
        public string GetAdditionalInformation() =>
            "Forgets which level Lanlafen AI wrote on a wall's base or top or a floor's level once " +
            "anyone moves it.";

        void Unregister()
        {
#pragma warning disable CA1416 // UpdaterRegistry is Windows-only, and this IS the Windows Revit add-in host.
            if (UpdaterRegistry.IsUpdaterRegistered(_id)) UpdaterRegistry.UnregisterUpdater(_id);
#pragma warning restore CA1416
        }
    }
}
