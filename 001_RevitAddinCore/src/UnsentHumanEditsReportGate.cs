namespace RevitAddin.Core;

/// <summary>Decides whether one session's unsent-human-edits report still has to be delivered.</summary>
/// <remarks>
/// A report is due when the session changed or its unsent value differs from the one last delivered.
/// </remarks>
public sealed class UnsentHumanEditsReportGate {
    private readonly object _gate = new();
    private string? _sessionId;
    /// <summary>
    /// Null until the first delivery, so the first ShouldReport is true for either value.
    /// </summary>
    private bool? _delivered;

    /// <summary>Whether <paramref name="sessionId"/>'s value still has to be delivered.</summary>
    public bool ShouldReport(string sessionId, bool unsent) {
        ArgumentNullException.ThrowIfNull(sessionId);
        // Both fields are read under the same lock as MarkDelivered writes them, so a session id
        // is never paired with another session's value.
        lock (_gate) {
            return _sessionId != sessionId || _delivered != unsent;
        }
    }

    public void MarkDelivered(string sessionId, bool unsent) {
        ArgumentNullException.ThrowIfNull(sessionId);
        lock (_gate) {
            _sessionId = sessionId;
            _delivered = unsent;
        }
    }

    /// <summary>Forgets what was delivered, so the next report is sent again.</summary>
    public void Reset() {
        lock (_gate) {
            _sessionId = null;
            _delivered = null;
        }
    }
}
