namespace RevitAddin;

/// <summary>
/// Keeps the log readable across many passes: a pass that ends the same way, for the same reason,
/// as the one before is counted, not logged again; a change of exit is reported with how many
/// passes the previous one lasted.
/// </summary>
internal sealed class PassExitStreak
{
    private PassExit? _last;
    private string? _lastReason;
    private int _count;

    /// <summary>The line to log for this pass's exit, or null when it repeats the previous one.</summary>
    public string? Record(PassExit exit, string? reason)
    {
        if (_last == exit && string.Equals(_lastReason, reason, StringComparison.Ordinal))
        {
            _count++;
            return null;
        }

        string? previous = _last is { } last && _count > 1
            ? $" (after {_count} passes ending {last}{(_lastReason is null ? "" : ": " + _lastReason)})"
            : null;
        _last = exit;
        _lastReason = reason;
        _count = 1;
        return $"forward apply: pass ended {exit}{(reason is null ? "" : ": " + reason)}{previous}";
    }
}
