/*
 * Indexes annotation-ledger storage elements by the view unique id each ledger records, gathering
 * problems while reading instead of stopping. Read walks every storage carrying the ledger schema,
 * keeps the first storage per view, marks views that several ledgers claim as ambiguous, and keeps
 * evidence for ledgers whose view may be gone. RequireValid throws the first recorded problem, and
 * ExportOnlyIds picks storage element ids from this index against a census of live elements.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

internal sealed class RevitDrawingLedgerIndex
{
    private readonly Dictionary<string, DataStorage> _byView = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ambiguous = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string[]> _orphanEvidence = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only the first problem found, because every assignment uses ??=.
    /// </summary>
    private string? _issue;

    internal static RevitDrawingLedgerIndex Read(Document document)
    {
        var index = new RevitDrawingLedgerIndex();
        Schema? schema = Schema.Lookup(RevitExportArtifactStorage.AnnotationLedgerSchema);
        // Without the schema the index stays empty and RequireValid returns an empty map.
        if (schema == null) return index;
        var claims = new HashSet<string>(StringComparer.Ordinal);
        using var filter = new ExtensibleStorageFilter(RevitExportArtifactStorage.AnnotationLedgerSchema);
        using var collector = new FilteredElementCollector(document);
        foreach (DataStorage storage in collector.OfClass(typeof(DataStorage)).WherePasses(filter).Cast<DataStorage>()) {
            Entity entity = storage.GetEntity(schema);
            try {
                RevitExportArtifactStorage.AnnotationBook book =
                    RevitExportArtifactStorage.ReadAnnotationBook(storage, entity, viewId => {
                        // Each view id the callback passes in is claimed once; a second claim
                        // marks it ambiguous and records an issue.
                        if (!claims.Add(viewId)) {
                            index._ambiguous.Add(viewId);
                            index._issue ??= "Several annotation ledgers claim the same native view.";
                        }
                    });
                // A book whose recorded storage id is not this element's, or whose view already
                // has a storage, is left out of the index.
                if (book.StorageUniqueId != storage.UniqueId || !index._byView.TryAdd(book.ViewUniqueId, storage)) continue;
                // A ledger whose written drawing is the view itself gets empty evidence, which
                // ExportOnlyIds treats as nothing left to check.
                if (book.WrittenDrawingUniqueId == book.ViewUniqueId)
                    index._orphanEvidence.Add(book.ViewUniqueId, Array.Empty<string>());
                else if (LegacyDrawingAnnotations(book) is { } evidence)
                    index._orphanEvidence.Add(book.ViewUniqueId, evidence);
            } catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException) {
                index._issue ??= $"Annotation ledger {storage.Id.Value} is unreadable: {exception.Message}";
            }
        }
        return index;
    }

    internal Dictionary<string, DataStorage> RequireValid()
    {
        if (_issue != null) throw new InvalidOperationException(_issue);
        return _byView;
    }

    /// <summary>
    /// Keeps unambiguous entries whose view is live as a non-template plan or section, or is gone
    /// while its id has native form and none of its evidence ids are still live; storages with
    /// other owned storage are excluded.
    /// </summary>
    internal HashSet<long> ExportOnlyIds(IReadOnlyDictionary<string, Element> census) =>
        _byView.Where(pair => !_ambiguous.Contains(pair.Key)
            && (census.TryGetValue(pair.Key, out Element? element)
                ? element is View { IsTemplate: false } and (ViewPlan or ViewSection)
                : IsNativeUniqueId(pair.Key) && _orphanEvidence.TryGetValue(pair.Key, out string[]? ids)
                    && !ids.Any(census.ContainsKey))
            && !RevitNativePreservation.HasOwnedStorageOtherThan(
                pair.Value, RevitExportArtifactStorage.AnnotationLedgerSchema))
            .Select(pair => pair.Value.Id.Value).ToHashSet();

    /// <summary>
    /// Returns null unless every durable entry is owned, sourced from the view, has stable
    /// generated state and a distinct native id; view titles need 64 hex digits of state and
    /// overall dimensions none. No durable entries also gives null.
    /// </summary>
    private static string[]? LegacyDrawingAnnotations(RevitExportArtifactStorage.AnnotationBook book)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (ExportAnnotationEntry entry in book.Entries) {
            bool durable = entry.Purpose is "view-title" or "overall-horizontal" or "overall-vertical";
            if (!durable) continue;
            bool stableDurable = entry.Purpose == "view-title"
                ? entry.GeneratedState.Length == 64 && entry.GeneratedState.All(Uri.IsHexDigit)
                : entry.GeneratedState.Length == 0;
            if (!entry.Owned || entry.Source != book.ViewUniqueId || !stableDurable
                || !IsNativeUniqueId(entry.AnnotationUniqueId) || !ids.Add(entry.AnnotationUniqueId)) return null;
        }
        return ids.Count == 0 ? null : ids.ToArray();
    }

    /// <summary>
    /// A GUID in "D" form, a dash at index 36, then 8 or 16 hex digits, giving total lengths of 45
    /// or 53.
    /// </summary>
    private static bool IsNativeUniqueId(string value) =>
        value.Length is 45 or 53 && value[36] == '-'
        && Guid.TryParseExact(value.AsSpan(0, 36), "D", out _)
        && ulong.TryParse(value.AsSpan(37), NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out _);
}
