/*
 * Immutable result of draining a capture buffer: kept divergences, per-failure tallies, dropped
 * and omitted counts, and pattern captures.
 */
namespace RevitAddin.Core;

public sealed record CapturedWarningBatch(
    IReadOnlyList<CapturedWarning> Divergences,
    IReadOnlyDictionary<Guid, int> TallyByFailureId,
    int Dropped,
    IReadOnlyList<WarningPatternCapture> Patterns,
    int OmittedOccurrences)
{
    /// <summary>
    /// Divergences and tallies only arise alongside patterns.
    /// </summary>
    public bool IsEmpty => Patterns.Count == 0 && OmittedOccurrences == 0;

    public static CapturedWarningBatch Empty { get; } = new(
        Array.Empty<CapturedWarning>(),
        new Dictionary<Guid, int>(),
        0,
        Array.Empty<WarningPatternCapture>(),
        0);
}
