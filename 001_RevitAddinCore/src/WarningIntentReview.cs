/*
 * Turns a batch of captured Revit warning patterns into a digest with one LOW-severity row per
 * pattern. Build walks each pattern and re-resolves its captured and pending examples through a
 * local helper that checks live unique ids. It keeps up to five distinct named examples, collects
 * explanatory exception notes, and joins selection keys against already reported intent keys to
 * produce finding keys. Name-resolution failures are caught per example and only surface as a
 * note, so counts always reach the digest.
 */
namespace RevitAddin.Core;

/// <summary>One capped, inspectable Revit warning category.</summary>
public sealed record WarningReviewExample(
    IReadOnlyList<long> ElementIds,
    IReadOnlyList<string> SourceNames)
{
    /// <summary>Live names that still refer to captured elements, not recycled ids.</summary>
    public IReadOnlyList<string> SelectionKeys { get; init; } = [];

    /// <summary>
    /// Defaults to true; when false, the example gets no selection keys even if the whole pass
    /// committed.
    /// </summary>
    internal bool Committed { get; init; } = true;
    /// <summary>
    /// Maps each element id to its captured unique id; when a live lookup is supplied, an id
    /// missing here or mapped to null is never offered as a selection key.
    /// </summary>
    internal IReadOnlyDictionary<long, string> UniqueIds { get; init; } =
        new Dictionary<long, string>();
    /// <summary>
    /// Set only by the catch path in Build; any example with it set adds the read-failure note to
    /// its row.
    /// </summary>
    internal bool ReadFailed { get; init; }
}

/// <summary>One deduplicated warning category returned to an MCP agent.</summary>
public sealed record WarningReviewRow(
    Guid FailureId,
    string Description,
    int Count,
    int ResolvedCount,
    IReadOnlyList<WarningReviewExample> Examples,
    IReadOnlyList<string> Exceptions,
    IReadOnlyList<string> FindingKeys)
{
    /// <summary>Every row remains explicitly non-blocking in version 1.</summary>
    public string Severity => "LOW";
}

/// <summary>A bounded, secondary review digest retained beside primary error status.</summary>
public sealed record WarningReviewDigest(
    IReadOnlyList<WarningReviewRow> Rows,
    int OmittedOccurrences)
{
    /// <summary>Populated by retention after joining rows to structured finding keys.</summary>
    public IReadOnlyList<string> RelatedErrorKeys { get; init; } = [];

    /// <summary>Formats the root-level examples and stable presentation metadata.</summary>
    public static WarningReviewDigest Build(
        CapturedWarningBatch batch,
        Func<long, string?> resolveName,
        bool committed,
        IReadOnlyDictionary<Guid, WarningIntentRule>? rules = null,
        Func<long, string?>? liveUniqueId = null,
        IReadOnlyList<InapplicableIntent>? reportedIntents = null)
    {
        var rows = new List<WarningReviewRow>();
        // When reportedIntents is null this set is empty, so every row's finding keys come out
        // empty.
        var reportedKeys = reportedIntents?
            .Select(intent => intent.Key)
            .ToHashSet(StringComparer.Ordinal) ?? [];
        foreach (var pattern in batch.Patterns)
        {
            static WarningReviewExample NamedExample(
                WarningReviewExample example,
                Func<long, string?> resolve,
                Func<long, string?>? uniqueId,
                bool isCommitted)
            {
                // Only elements whose unique id still matches the captured one are offered
                // as selection targets.
                try
                {
                    // Example: ids 7 and 9 were captured with unique ids "a" and "b", and the live
                    // lookup now returns "a" for 7 but something else for 9; only 7's resolved
                    // name survives. Without a lookup, all ids pass. Null names are dropped and
                    // duplicates removed.
                    var selectionKeys = isCommitted && example.Committed
                        ? example.ElementIds
                            .Where(id => uniqueId is null
                                || (example.UniqueIds.TryGetValue(id, out var expected)
                                    && expected is not null
                                    && expected == uniqueId(id)))
                            .Select(resolve)
                            .OfType<string>()
                            .Distinct(StringComparer.Ordinal)
                            .ToList()
                        : [];
                    // Captured source names win for display; selection keys stand in only when
                    // none were captured.
                    return new WarningReviewExample(
                        example.ElementIds,
                        example.SourceNames.Count > 0
                            ? example.SourceNames
                            : selectionKeys)
                    {
                        SelectionKeys = selectionKeys
                    };
                }
                catch
                {
                    // Display-name enrichment cannot prevent primary compiler diagnostics.
                    return example with { SelectionKeys = [], ReadFailed = true };
                }
            }

            // Pending examples are appended after committed ones, so they lose ties in the
            // ordering below.
            var examples = pattern.Examples
                .Concat(pattern.PendingExamples)
                .Select(example => NamedExample(
                    example,
                    resolveName,
                    liveUniqueId,
                    committed))
                .ToList();

            // The ordering is stable, so examples with live selection keys come first while
            // keeping their order. The first example per joined name list is kept, and the '\0'
            // separator keeps ["ab"] distinct from ["a","b"].
            var named = examples
                .Where(example => example.SourceNames.Count > 0)
                .OrderByDescending(example => example.SelectionKeys.Count > 0)
                .DistinctBy(example => string.Join('\0', example.SourceNames))
                .Take(5)
                .ToList();
            // If no example has a source name, the first five raw examples are shown instead.
            if (named.Count == 0)
                named.AddRange(examples.Take(5));

            var exceptions = new List<string>();
            if (pattern.MultipleProcessingRounds)
            {
                exceptions.Add(
                    "Revit reported this pattern in several rounds; the same condition may be counted more than once.");
            }
            if (pattern.DetailReadFailed || examples.Any(example => example.ReadFailed))
            {
                exceptions.Add(
                    "Some example details could not be read. Counts are retained; names and Show targets may be incomplete.");
            }
            // When the pass did not commit, every observation counts as rolled back; for example,
            // Count 4 yields "4 observations came from work that rolled back".
            var rolledBack = committed ? pattern.RolledBackCount : pattern.Count;
            if (rolledBack > 0)
                exceptions.Add($"{rolledBack} observations came from work that rolled back; no resolution is claimed for that work.");
            var unnamedNotes = new List<string>();
            if (pattern.UnnamedCount > 0)
            {
                unnamedNotes.Add(
                    $"{pattern.UnnamedCount} observations had no owned DSL source name available during capture.");
            }
            // Only the fallback above can put unnamed examples into the shown list.
            if (named.Any(example => example.SourceNames.Count == 0))
                unnamedNotes.Add("Some example elements have no current DSL binding.");
            if (unnamedNotes.Count > 0)
                exceptions.Add(string.Join(' ', unnamedNotes));
            // The dropped-detail note goes only on rows whose failure id has an intent rule.
            if (batch.Dropped > 0 && rules is not null && rules.ContainsKey(pattern.FailureId))
            {
                exceptions.Add(
                    $"Across this pass, {batch.Dropped} finding details could not be captured or exceeded the limit. Counts are retained.");
            }
            // A finding key is a selection key, a ".", and the rule's field, for example
            // "Room1.boundary". It is kept only if an intent with that key was already reported,
            // and at most five are kept.
            var findingKeys = rules is not null
                    && rules.TryGetValue(pattern.FailureId, out var rule)
                ? named
                    .SelectMany(example => example.SelectionKeys)
                    .Select(name => name + "." + rule.Field)
                    .Where(reportedKeys.Contains)
                    .Take(5)
                    .ToList()
                : [];
            // ResolvedCount is zeroed for uncommitted passes, consistent with the rolled-back
            // note.
            rows.Add(new WarningReviewRow(
                pattern.FailureId,
                pattern.Description,
                pattern.Count,
                committed ? pattern.ResolvedCount : 0,
                named,
                exceptions,
                findingKeys));
        }
        return new WarningReviewDigest(rows, batch.OmittedOccurrences);
    }
}
