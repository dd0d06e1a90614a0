/*
 * Records describing the outcome of applying an opening to a host, serialized to JSON under
 * snake_case names. Each attempt keeps its family, type, result and failure messages.
 * OpeningApplyOutcome recomputes its summary properties from the attempt list on every read.
 * CollapsedFailures groups messages by severity and description so that OpeningIsTheProblem can
 * check whether a single signature spans every attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

public sealed record ApplyFailureMessage(
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("failing_element_ids")] IReadOnlyList<long> FailingElementIds)
{
    /// <summary>
    /// The ids are sorted so the same set gives the same key in any order, e.g. [7,3] and [3,7]
    /// both end in "|3,7". Collapse builds its own key and leaves the ids out of it.
    /// </summary>
    [JsonIgnore]
    public string Key => $"{Severity}|{Description}|{string.Join(",", FailingElementIds.Order())}";
}

public sealed record OpeningApplyAttempt(
    [property: JsonPropertyName("attempt")] int Attempt,
    [property: JsonPropertyName("family_name")] string FamilyName,
    [property: JsonPropertyName("type_name")] string TypeName,
    [property: JsonIgnore] OpeningApplyAttemptResult Result,
    [property: JsonPropertyName("failures")] IReadOnlyList<ApplyFailureMessage> Failures,
    [property: JsonPropertyName("error_message")] string? ErrorMessage = null)
{
    /// <summary>
    /// Result itself is not serialized. Any value other than Committed or RolledBack is written as
    /// "threw".
    /// </summary>
    [JsonPropertyName("result")]
    public string ResultText => Result switch
    {
        OpeningApplyAttemptResult.Committed => "committed",
        OpeningApplyAttemptResult.RolledBack => "rolled_back",
        _ => "threw",
    };
}

public sealed record CollapsedApplyFailure(
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("attempts")] IReadOnlyList<int> Attempts,
    [property: JsonPropertyName("failing_element_ids")] IReadOnlyList<long> FailingElementIds);

public sealed record OpeningApplyOutcome(
    string SourceName,
    string Kind,
    string HostId,
    OpeningApplyState State,
    IReadOnlyList<OpeningApplyAttempt> Attempts)
{
    /// <summary>
    /// Null when no attempt committed; otherwise the number of the first committed attempt in list
    /// order.
    /// </summary>
    public int? CommittedAttempt => Attempts.FirstOrDefault(attempt => attempt.Result == OpeningApplyAttemptResult.Committed)?.Attempt;
    public int FailureCount => Attempts.Sum(attempt => attempt.Failures.Count);

    /// When every attempt failed with the same collapsed signature, the opening element
    /// itself — not its family or type — is what the host geometry rejects.
    public bool OpeningIsTheProblem =>
        State == OpeningApplyState.RolledBackExhausted &&
        Attempts.Count > 1 &&
        CollapsedFailures is { Count: 1 } clusters &&
        clusters[0] is { } cluster &&
        cluster.Attempts.Count == Attempts.Count;

    /// <summary>
    /// Recomputed on each access, so every read of OpeningIsTheProblem folds all the attempts
    /// again.
    /// </summary>
    public IReadOnlyList<CollapsedApplyFailure> CollapsedFailures => Collapse(Attempts);

    /// Fold failure messages into collapsed signatures keyed by (Severity, Description).
    /// The attempts that produced each message, and the union of element ids
    /// every one of them named, are preserved.
    public static IReadOnlyList<CollapsedApplyFailure> Collapse(IReadOnlyList<OpeningApplyAttempt> attempts)
    {
        ArgumentNullException.ThrowIfNull(attempts);

        var folded = new Dictionary<string, CollapsedApplyFailure>(StringComparer.Ordinal);
        // Records keys in first-seen order so the result does not depend on dictionary enumeration
        // order.
        var order = new List<string>();

        foreach (var attempt in attempts)
        {
            foreach (var failure in attempt.Failures)
            {
                var key = $"{failure.Severity}|{failure.Description}";
                if (!folded.TryGetValue(key, out var cluster))
                {
                    cluster = new CollapsedApplyFailure(failure.Severity, failure.Description, 0, Array.Empty<int>(), Array.Empty<long>());
                    order.Add(key);
                }

                // The id set is rebuilt on each fold, which keeps ids sorted and without
                // duplicates: [3,7] joined with [7,9] gives [3,7,9].
                var ids = new SortedSet<long>(cluster.FailingElementIds);
                ids.UnionWith(failure.FailingElementIds);
                // Count counts messages, not attempts. Two identical messages in attempt 2 give
                // Count 2, but Attempts holds 2 only once.
                folded[key] = cluster with
                {
                    Count = cluster.Count + 1,
                    Attempts = cluster.Attempts.Contains(attempt.Attempt) ? cluster.Attempts : [.. cluster.Attempts, attempt.Attempt],
                    FailingElementIds = [.. ids],
                };
            }
        }

        return order.Select(key => folded[key]).ToList();
    }
}
