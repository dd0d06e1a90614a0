/*
 * Accumulates counts and capped review examples for one failure id; transactions fill it, and
 * buffers merge instances by adding counts and examples. Sample splits examples by whether any
 * element name resolves.
 */
namespace RevitAddin.Core;

public sealed class WarningPatternCapture(Guid failureId, string description)
{
    public Guid FailureId { get; } = failureId;
    public string Description { get; } = description;
    public int Count { get; internal set; }
    public int ResolvedCount { get; internal set; }
    public int RolledBackCount { get; internal set; }
    public int UnnamedCount { get; internal set; }
    public bool DetailReadFailed { get; internal set; }
    public bool MultipleProcessingRounds { get; internal set; }
    internal int LastProcessingRound { get; set; } = -1;
    public List<WarningReviewExample> Examples { get; } = [];
    public List<WarningReviewExample> PendingExamples { get; } = [];

    /// <summary>
    /// Uses the first 16 ids. Without any resolved name it counts the occurrence as unnamed and
    /// keeps up to five pending examples; named examples are kept up to five, skipping a name list
    /// already seen in the same order.
    /// </summary>
    internal void Sample(IReadOnlyList<long> ids, Func<long, string?> resolveName, Func<long, string>? uniqueId)
    {
        var limitedIds = ids.Take(WarningCaptureBuffer.ElementsPerExample).ToList();
        var names = limitedIds.Select(resolveName).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
        if (names.Count == 0)
        {
            UnnamedCount++; if (PendingExamples.Count < WarningCaptureBuffer.ExampleLimit) PendingExamples.Add(Example()); return;
        }
        if (Examples.Count >= WarningCaptureBuffer.ExampleLimit || Examples.Any(example => example.SourceNames.SequenceEqual(names))) return;
        Examples.Add(Example()); return;

        WarningReviewExample Example() => new(limitedIds, names)
        {
            UniqueIds = uniqueId is null ? [] : limitedIds.Distinct().ToDictionary(id => id, uniqueId)
        };
    }
}
