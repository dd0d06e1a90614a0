using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// One captured log event, projected at CAPTURE time for both
/// submit-time levels: <see cref="Scrubbed"/> is built eagerly alongside
/// <see cref="Detailed"/>.
/// </summary>
public sealed record FeedbackLogEvent(FeedbackLogEntry Detailed, FeedbackLogEntry Scrubbed)
{
    /// <summary>
    /// The ring's size accounting — the larger of the two projections, so
    /// eviction never under-counts a Detailed submission.
    /// </summary>
    public int Size => System.Math.Max(FeedbackLogScrubber.SizeOf(Detailed), FeedbackLogScrubber.SizeOf(Scrubbed));
}
