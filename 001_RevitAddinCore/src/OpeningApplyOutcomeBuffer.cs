namespace RevitAddin.Core;

/// <summary>
/// Run-scoped retention for opening apply outcomes. This is diagnostics, not work state: the builder
/// forgets an element's outcome when a later attempt no longer does opening work on it, so a fix for the
/// failure stops being reported.
/// </summary>
/// <remarks>
/// <para>The key is <c>Kind + "|" + SourceName</c>. A door and a window can share a source spine and a
/// host, so the host id is recorded on the outcome instead of being part of the lookup.</para>
/// </remarks>
public sealed class OpeningApplyOutcomeBuffer
{
    /// <summary>Elements retained per run.</summary>
    public const int Limit = 5000;

    public bool Verbose { get; }

    /// <summary>True when the trace environment variable is set to anything but <c>"0"</c>.</summary>
    public static bool TraceEnabledFromEnvironment
    {
        get
        {
            // An unset or empty variable and "0" all read as off; any other value, including
            // "false", turns tracing on.
            var value = Environment.GetEnvironmentVariable("FENNORA_APPLY_OUTCOME_TRACE");
            return !string.IsNullOrEmpty(value) && value != "0";
        }
    }

    private readonly Dictionary<string, OpeningApplyOutcome> _byElement = new(StringComparer.Ordinal);
    private readonly List<string> _order = new();
    private readonly HashSet<string> _dropped = new(StringComparer.Ordinal);

    public OpeningApplyOutcomeBuffer(bool verbose = false)
    {
        Verbose = verbose;
    }

    /// <summary>
    /// Replaces the element's standing outcome. A committed outcome without failures is forgotten rather
    /// than retained unless the buffer is verbose; any other outcome is retained up to <see cref="Limit"/>
    /// elements, past which it is counted as dropped.
    /// </summary>
    public void Record(OpeningApplyOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        var key = outcome.Kind + "|" + outcome.SourceName;
        // In non-verbose mode a clean commit clears any earlier failure for the element and takes
        // no slot itself.
        if (!Verbose && outcome.State == OpeningApplyState.Committed && outcome.FailureCount == 0)
        {
            Forget(key);
            return;
        }

        if (!_byElement.ContainsKey(key))
        {
            // The bound counts distinct keys, not records: an already retained key is always
            // replaced in place, even when the buffer is full.
            if (_order.Count >= Limit)
            {
                _dropped.Add(key);
                return;
            }

            _order.Add(key);
            // A key dropped earlier can get a slot once forgets free room; it then stops counting
            // as dropped.
            _dropped.Remove(key);
        }

        _byElement[key] = outcome;
    }

    public void Forget(string kind, string sourceName) => Forget(kind + "|" + sourceName);

    private void Forget(string key)
    {
        _dropped.Remove(key);
        if (_byElement.Remove(key))
            _order.Remove(key);
    }

    public OpeningApplyOutcomeReport Report()
    {
        // Nothing retained or dropped gives the shared empty report, still carrying this buffer's
        // verbosity.
        if (_order.Count == 0 && _dropped.Count == 0)
            return OpeningApplyOutcomeReport.Empty with { Verbose = Verbose };

        // Rows follow the order in which keys were first retained; replacing an outcome keeps its
        // position.
        var rows = _order
            .Select(key => Row(_byElement[key]))
            .ToList();
        return new OpeningApplyOutcomeReport(rows, _dropped.Count, Verbose);
    }

    public void Clear()
    {
        _byElement.Clear();
        _order.Clear();
        _dropped.Clear();
    }

    private OpeningApplyOutcomeRow Row(OpeningApplyOutcome outcome)
    {
        var state = outcome.State == OpeningApplyState.Committed ? "committed" : "rolled_back_exhausted";
        return new OpeningApplyOutcomeRow(
            outcome.SourceName,
            outcome.Kind,
            outcome.HostId,
            state,
            outcome.Attempts.Count,
            outcome.CommittedAttempt,
            outcome.OpeningIsTheProblem,
            outcome.CollapsedFailures,
            Verbose ? outcome.Attempts : null);
    }
}
