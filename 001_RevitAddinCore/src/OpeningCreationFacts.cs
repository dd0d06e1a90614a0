using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>The machine-readable per-opening apply report. An element with no cut work at all is not
/// listed; <see cref="Dropped"/> counts the outcomes past the bounded report so an opening beyond the
/// bound is not indistinguishable from one with nothing to report.</summary>
public sealed record OpeningApplyOutcomeReport(
    [property: JsonPropertyName("outcomes")] IReadOnlyList<OpeningApplyOutcomeRow> Outcomes,
    [property: JsonPropertyName("dropped")] int Dropped,
    [property: JsonPropertyName("verbose")] bool Verbose)
{
    /// <summary>
    /// Shared instance with no rows and no drops; Report copies it with `with` to set Verbose, so
    /// this instance is never changed.
    /// </summary>
    public static OpeningApplyOutcomeReport Empty { get; } = new(Array.Empty<OpeningApplyOutcomeRow>(), 0, false);
}

/// <summary>
/// One retained element. State is "committed" or "rolled_back_exhausted" as the buffer maps it, and
/// Attempts is null unless the buffer was verbose.
/// </summary>
public sealed record OpeningApplyOutcomeRow(
    [property: JsonPropertyName("source_name")] string SourceName,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("host_id")] string HostId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("attempt_count")] int AttemptCount,
    [property: JsonPropertyName("committed_attempt")] int? CommittedAttempt,
    [property: JsonPropertyName("opening_is_the_problem")] bool OpeningIsTheProblem,
    [property: JsonPropertyName("collapsed_failures")] IReadOnlyList<CollapsedApplyFailure> CollapsedFailures,
    [property: JsonPropertyName("attempts")] IReadOnlyList<OpeningApplyAttempt>? Attempts);
