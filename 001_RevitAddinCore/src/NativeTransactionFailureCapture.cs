/*
 * Collects the error-severity failure messages reported while a transaction runs and then turns
 * them into one exception once the transaction has failed to commit. Each Observe call normalizes
 * a message, drops any duplicate, and stores at most Limit of them; past that it only counts what
 * it had to omit. It also keeps the first error that names one of the planned element IDs.
 * CreateException reads all of that state, so every Observe call has to come before it.
 */
namespace RevitAddin.Core;

/// Native transaction evidence captured through document-wide Revit
/// events before rollback can discard the rejected statuses.
public sealed class NativeTransactionFailureCapture
{
    /// <summary>
    /// Only the first 25 distinct normalized errors are stored; later distinct ones only raise
    /// _omitted.
    /// </summary>
    public const int Limit = 25;
    public const int MaxReasonLength = 8_192;
    private const int DescriptionLimit = 1_024;
    private const int ElementIdsLimit = 16;
    private readonly List<ApplyFailureMessage> _errors = [];
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    private readonly IReadOnlySet<long> _plannedElementIds;
    /// <summary>
    /// This is set once, from the first qualifying error, and is never replaced afterwards.
    /// </summary>
    private long? _implicatedElementId;
    private string? _implicatedCause;
    private int _omitted;

    public NativeTransactionFailureCapture(IReadOnlySet<long> plannedElementIds)
    {
        _plannedElementIds = plannedElementIds;
    }

    public void Observe(ApplyFailureMessage message)
    {
        // The check is an exact ordinal string match, so warnings also never set the implicated
        // target.
        if (message.Severity != "Error") return;
        // This check runs before the duplicate check and the cap, so an error that is later
        // dropped can still be the implicated one.
        if (_implicatedElementId is null)
        {
            foreach (var id in message.FailingElementIds)
                if (_plannedElementIds.Contains(id))
                {
                    _implicatedElementId = id;
                    _implicatedCause = Clip(message.Description, DescriptionLimit);
                    break;
                }
        }
        var description = Clip(message.Description, DescriptionLimit);
        // For example, 20 failing IDs keep the first 16 and append "(4 additional failing IDs
        // omitted)".
        if (message.FailingElementIds.Count > ElementIdsLimit)
            description += $" ({message.FailingElementIds.Count - ElementIdsLimit} additional failing IDs omitted)";
        var normalized = new ApplyFailureMessage(message.Severity, description,
            message.FailingElementIds.Take(ElementIdsLimit).ToArray());
        var key = normalized.Key;
        if (_keys.Contains(key)) return;
        // The cap is tested after the duplicate check, so a repeat of a stored error never counts
        // as omitted.
        if (_errors.Count == Limit)
        {
            if (_omitted < int.MaxValue) _omitted++;
            return;
        }
        _keys.Add(key);
        _errors.Add(normalized);
    }

    public InvalidOperationException CreateException(string transactionName, string status,
        Func<long, NativeHoldElement?> describeElement, Func<long, string?>? sourceName = null)
    {
        // The reason is built in a fixed order: the header, the implicated target, the omitted
        // count, then the stored errors, and the whole text is clipped to MaxReasonLength.
        var reason = $"The native evidence transaction '{Clip(transactionName, 256)}' did not commit ({Clip(status, 64)}).";
        if (_implicatedElementId is { } id)
        {
            var source = sourceName?.Invoke(id);
            reason += $" Representative implicated planned target: native ID {id}" +
                      (string.IsNullOrEmpty(source) ? "" : $", source '{Clip(source, 256)}'") +
                      "; it may no longer exist after rollback. Associated native cause: " +
                      _implicatedCause + ".";
        }
        if (_omitted > 0)
            reason += $" {_omitted} additional error observation(s) omitted; native error details are incomplete.";
        if (_errors.Count > 0)
            reason += " " + string.Join("; ", _errors.Select(error =>
                error.Description + " (failing element IDs: " + string.Join(",", error.FailingElementIds) + ")"));
        reason = Clip(reason, MaxReasonLength);
        // describeElement is called only when a planned element was implicated; otherwise a plain
        // InvalidOperationException is returned.
        return _implicatedElementId is { } rejectedId
            ? new NativeElementRefusedException(reason, describeElement(rejectedId), null)
            : new InvalidOperationException(reason);
    }

    /// <summary>
    /// A clipped result is exactly limit characters long: limit minus 10 original characters plus
    /// the 10-character " [clipped]". For example, a 300-character name at 256 keeps 246
    /// characters.
    /// </summary>
    private static string Clip(string value, int limit) =>
        value.Length <= limit ? value : value[..(limit - 10)] + " [clipped]";
}
