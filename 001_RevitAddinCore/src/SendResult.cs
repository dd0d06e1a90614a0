using System.Net;

namespace RevitAddin.Core;

/// <summary>Which of the three outcomes a send resolved to.</summary>
public enum SendOutcome
{
    Delivered,
    Retry,
    Refused
}

/// <summary>
/// How a single POST resolved, classified by its status code. Any 2xx is
/// delivered. 408, 409, 425, 429, 5xx and any status outside 2xx/4xx are
/// retried; every other 4xx is refused. A 409 is refused instead when its
/// problem body says it refuses this operation, and may mark that the answer
/// starts a new operation.
/// </summary>
public sealed record SendResult(SendOutcome Outcome, string? Reason = null)
{
    /// <summary>A 2xx acknowledgement.</summary>
    public static SendResult Delivered { get; } = new(SendOutcome.Delivered);

    public static SendResult Retry(string reason) => new(SendOutcome.Retry, reason);
    public static SendResult Refused(string reason) => new(SendOutcome.Refused, reason);

    /// <summary>
    /// True when a 409 answer, as classified from its problem body, does not
    /// resolve the operation that was sent but starts a new one.
    /// </summary>
    public bool StartsANewOperation { get; init; }

    /// <summary>Classifies a completed response by its status code and, for a 409, its body.</summary>
    public static async Task<SendResult> OfResponseAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(response);
        var outcome = OutcomeOf(response.StatusCode);
        // Returns the shared instance without reading the body.
        if (outcome is SendOutcome.Delivered)
            return Delivered;

        // The body is read for every non-2xx answer because Describe uses it in the reason.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var startsNewOperation = false;
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var (refusesThisKey, newOperation) = ProblemDetailsResponse.ClassifyConflict(body);
            // Only a conflict that refuses this key turns the retry into a refusal; the
            // new-operation flag is kept either way.
            if (refusesThisKey)
                outcome = SendOutcome.Refused;
            startsNewOperation = newOperation;
        }
        var describe = ProblemDetailsResponse.Describe((int)response.StatusCode, body);
        return new SendResult(outcome, describe) { StartsANewOperation = startsNewOperation };
    }

    /// <summary>
    /// Arms match in order: 408, 409, 425 and 429 must come before the 4xx refusal arm, and 500 or
    /// above covers codes past 599.
    /// </summary>
    private static SendOutcome OutcomeOf(HttpStatusCode status) => (int)status switch
    {
        >= 200 and < 300 => SendOutcome.Delivered,
        >= 500 or 408 or 409 or 429 or 425 => SendOutcome.Retry,
        >= 400 and < 500 => SendOutcome.Refused,
        _ => SendOutcome.Retry, // 1xx and 3xx
    };
}
