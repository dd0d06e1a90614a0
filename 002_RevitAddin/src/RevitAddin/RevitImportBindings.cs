/*
 * Keeps the list of imported-element records as one JSON string in an extensible-storage entity on
 * the document's project information, so it can be read back later in the same import session.
 * Read returns an empty list when the schema is not registered or the entity is absent, and
 * validates whatever it decodes. Save validates first, then writes the records, the applied
 * baselines and any reverse-read stamps inside one transaction, and re-checks each stamp after
 * commit. Restore reads the records, plans which live elements they bind to, updates the caller's
 * lookup maps, and hands the plan's observations to the coordinator under the document's key.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace RevitAddin;

/// <summary>Project-info-held native meanings for the current unsaved import session only.</summary>
internal static class RevitImportBindings
{
    /// <summary>
    /// Read and Save look the schema up by this fixed GUID, so data saved under it is only found
    /// again while the value stays the same.
    /// </summary>
    internal static readonly Guid SchemaGuid = new("acaf6f5d-ae84-4f0a-8290-3e81d06de830");
    private const string DataField = "imported_elements_json";

    internal static IReadOnlyList<ImportedRevitElement> Read(Document document)
    {
        Schema? schema = Schema.Lookup(SchemaGuid);
        Entity? e = schema is null ? null : document.ProjectInformation.GetEntity(schema);
        // No registered schema, or no valid entity on project information, means nothing was
        // recorded, so Restore sees an empty list rather than an error.
        if (e is null || !e.IsValid()) return [];
        ImportedRevitElement[]? value = JsonSerializer.Deserialize<ImportedRevitElement[]>(e.Get<string>(DataField));
        // A stored JSON value of null decodes to null and is treated as unreadable data, not as an
        // empty list.
        if (value is null) throw new InvalidOperationException("The document's imported native bindings could not be read.");
        ImportedBindingRestore.Validate(value);
        return value;
    }

    internal static void Save(
        Document document,
        IReadOnlyList<ImportedRevitElement> records,
        IReadOnlyDictionary<string, AppliedBaselineRecord> baselines,
        IReadOnlyList<ReverseReadStampWrite>? stamps = null)
    {
        // Validation runs before the transaction is created, so invalid records never open one.
        ImportedBindingRestore.Validate(records);
        // Immutable identities are committed before a human edit may later clear the mutable stamp.
        using var t = RevitDocumentWriteGuard.NewTransaction(
            document,
            FennoRaTransactionName.For(TransactionOp.RecordImportedNativeBindings,
                "Record imported native bindings"));
        if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot persist the imported native bindings.");
        // The schema is created on the first save and reused after that.
        var e = new Entity(Schema.Lookup(SchemaGuid) ?? CreateSchema());
        e.Set(DataField, JsonSerializer.Serialize(records));
        // Setting an entity of this schema replaces the earlier one, so each save stores the whole
        // list rather than appending.
        document.ProjectInformation.SetEntity(e);
        AppliedBaselineStorage.Write(document, baselines);
        // A null stamp list means no stamps are written.
        foreach (ReverseReadStampWrite stamp in stamps ?? [])
        {
            Element element = document.GetElement(new ElementId(stamp.ElementId)) ??
                throw new InvalidOperationException("An imported element disappeared before its baseline was saved.");
            FennoRaReverseReadBaselineStamp.Write(element, stamp.Stamp);
        }
        if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("The imported native bindings were not committed.");
        // After commit, each stamp is checked again with Require to confirm it is still on its
        // element.
        foreach (ReverseReadStampWrite stamp in stamps ?? [])
        {
            Element element = document.GetElement(new ElementId(stamp.ElementId)) ??
                throw new InvalidOperationException("An imported element disappeared during its metadata commit.");
            FennoRaReverseReadBaselineStamp.Require(element, stamp.Stamp);
        }
    }

    /// <returns>Every live id already claimed by an imported binding; the normal restore must not
    /// retarget any of them to an ordinary same-GUID model element.</returns>
    internal static IReadOnlySet<long> Restore(
        Document document,
        ModelSnapshot model,
        ForwardApplyCoordinator coordinator,
        Dictionary<string, long> byGuid,
        Dictionary<long, string> uniqueIds,
        ILogger log)
    {
        IReadOnlyList<ImportedRevitElement> persisted = Read(document);
        if (persisted.Count is 0) return new HashSet<long>();
        // The plan resolves unique ids to live ids, checks that each candidate element is
        // compatible with its record, and asks whether an id is a monitored element.
        ImportedBindingRestore plan = ImportedBindingRestore.Plan(
            persisted,
            model,
            byGuid,
            uniqueId => document.GetElement(uniqueId)?.Id.Value,
            (id, entity) => RevitImportPreBinder.CompatibleElementId(document, id, entity),
            id => document.GetElement(new ElementId(id)) is { } element && RevitMonitoredElements.IsMonitoring(element));
        // The caller's byGuid map is handed to the plan for reindexing before the selected ids are
        // recorded.
        plan.Reindex(byGuid);
        // Each selected id is mapped to its element's current UniqueId, replacing any earlier
        // entry for that id.
        foreach (long id in plan.Selected.Values) uniqueIds[id] = document.GetElement(new ElementId(id)).UniqueId;
        string key = RevitDocumentKeys.KeyFor(document, log) ??
            throw new InvalidOperationException("Cannot identify the document holding the imported native bindings.");
        coordinator.SetImportedObservations(key, plan.Observations);
        return plan.Claimed;
    }

    /// <summary>
    /// The schema stores a single string field and allows public read and write access.
    /// </summary>
    private static Schema CreateSchema()
    {
        var b = new SchemaBuilder(SchemaGuid);
        b.SetSchemaName("FennoRaImportedNativeBindings");
        b.SetReadAccessLevel(AccessLevel.Public);
        b.SetWriteAccessLevel(AccessLevel.Public);
        b.SetVendorId("FennoRa");
        b.AddSimpleField(DataField, typeof(string));
        return b.Finish();
    }
}
