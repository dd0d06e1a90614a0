/*
 * Keeps export-only artifacts in the document's extensible storage and keeps them out of the
 * design roots. There are two kinds: a section view carrying the verifier stamp, and a drawing
 * annotation ledger stored as JSON text on a DataStorage entity. ReadAnnotationBook parses that
 * ledger and rejects it as a whole if it is malformed. DesignRoots walks a census of root elements
 * and skips export-only ones, meaning drawing projections, stamped sections and export ledgers. It
 * still yields such a root when the prior accepted checkpoint recorded it and, if that checkpoint
 * has recovery context, that context measured it.
 */
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Native storage of export-only artifacts: the schema-stamped verifier
/// section and the drawing annotation ledger, plus the filter that keeps
/// export-only roots out of the design roots unless a prior checkpoint
/// measured them.
/// </summary>
internal static class RevitExportArtifactStorage
{
    /// <summary>
    /// Entity field holding the ledger's JSON text, read by ReadAnnotationBook.
    /// </summary>
    internal const string LedgerRecordField = "record";

    internal static readonly FennoRaStamp Section = FennoRaStamp.BoundToNativeElement(
        new Guid("a73c05a0-2f1b-4ea7-aacb-49c7b5005167"), "FennoRaVerifierSection");
    internal static readonly Guid AnnotationLedgerSchema = new(
        "3B9B343B-7041-45C2-BD94-F70DA86153D9");

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal sealed record AnnotationBook(
        string StorageUniqueId,
        string ViewUniqueId,
        List<ExportAnnotationEntry> Entries)
    {
        /// <summary>
        /// When set, it must equal ViewUniqueId, or the whole book is rejected as unreadable.
        /// </summary>
        public string? WrittenDrawingUniqueId { get; init; }
    }

    internal static AnnotationBook ReadAnnotationBook(
        DataStorage storage,
        Entity entity,
        Action<string>? boundView = null)
    {
        using var document = JsonDocument.Parse(entity.Get<string>(LedgerRecordField));
        JsonElement root = document.RootElement;
        // The bound view is reported from the raw JSON before deserialising or validating, so the
        // caller learns it even when the book is then rejected. This happens only when the
        // record's StorageUniqueId matches this storage and the view id is non-empty.
        if (boundView is not null && root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("StorageUniqueId", out JsonElement bound) &&
            bound.ValueKind == JsonValueKind.String &&
            bound.GetString() == storage.UniqueId &&
            root.TryGetProperty("ViewUniqueId", out JsonElement target) &&
            target.ValueKind == JsonValueKind.String &&
            target.GetString() is { Length: > 0 } view)
            boundView(view);
        AnnotationBook? book = JsonSerializer.Deserialize<AnnotationBook>(root);
        // HashSet.Add returns false on a repeat, so two entries both keyed ("wall-1", "tag") make
        // the ledger unreadable.
        var keys = new HashSet<(string, string)>();
        // Missing ids, a mismatched written drawing id, a null entry list, any incomplete entry or
        // a duplicate key all throw rather than yield a partial book.
        if (book is null ||
            string.IsNullOrWhiteSpace(book.StorageUniqueId) ||
            string.IsNullOrWhiteSpace(book.ViewUniqueId) ||
            (book.WrittenDrawingUniqueId is not null &&
             book.WrittenDrawingUniqueId != book.ViewUniqueId) ||
            book.Entries is null ||
            book.Entries.Any(entry => entry is null ||
                string.IsNullOrWhiteSpace(entry.Source) ||
                string.IsNullOrWhiteSpace(entry.Purpose) ||
                string.IsNullOrWhiteSpace(entry.AnnotationUniqueId) ||
                entry.GeneratedState is null ||
                !keys.Add((entry.Source, entry.Purpose))))
            throw new InvalidOperationException(
                $"Annotation ledger {storage.Id.Value} is unreadable.");
        return book;
    }

    /// <summary>
    /// A non-template section view qualifies only if it holds the written stamp value and owns no
    /// storage under another schema.
    /// </summary>
    internal static bool IsExportOnlySection(Element element) =>
        element is ViewSection section &&
        !section.IsTemplate &&
        section.ViewType == ViewType.Section &&
        Section.MatchesWrittenValue(element) &&
        !RevitNativePreservation.HasOwnedStorageOtherThan(element, Section.SchemaGuid);

    internal static IEnumerable<Element> DesignRoots(
        Document document,
        IReadOnlyDictionary<string, Element> census,
        AcceptedCheckpoint? prior)
    {
        // Schema.Lookup returns null for a schema not present in this session, which skips the
        // matching checks.
        bool hasSectionStamp = Schema.Lookup(Section.SchemaGuid) is not null;
        bool hasDrawingLedger = Schema.Lookup(AnnotationLedgerSchema) is not null;
        HashSet<long>? exportLedgers = null;
        HashSet<long> drawings = RevitDrawingProjectionStorage.ProjectionIds(document, census);
        HashSet<string>? measured = null;
        foreach (Element root in census.Values)
        {
            bool exportOnly = drawings.Contains(root.Id.Value) ||
                hasSectionStamp && IsExportOnlySection(root);
            if (hasDrawingLedger && root is DataStorage)
            {
                // The ledger index is read at most once, and only when a DataStorage root is met.
                exportLedgers ??= RevitDrawingLedgerIndex.Read(document).ExportOnlyIds(census);
                exportOnly |= exportLedgers.Contains(root.Id.Value);
            }
            if (exportOnly)
            {
                // With no prior checkpoint, or no native version recorded for the root, an
                // export-only root is dropped.
                if (prior is null || !prior.NativeVersions.ContainsKey(root.UniqueId)) continue;
                if (prior.RecoveryContextJson is { } contextJson)
                {
                    // Parsed once on first need; the root must also be among the context's
                    // measured ids.
                    measured ??= MeasuredIds(contextJson);
                    if (!measured.Contains(root.UniqueId)) continue;
                }
            }
            yield return root;
        }
    }

    private static HashSet<string> MeasuredIds(string context)
    {
        using var document = JsonDocument.Parse(context);
        // The measured ids are the property names of the "state" object, compared ordinally so
        // UniqueIds match exactly.
        return document.RootElement.GetProperty("state").EnumerateObject()
            .Select(property => property.Name)
            .ToHashSet(StringComparer.Ordinal);
    }
}
