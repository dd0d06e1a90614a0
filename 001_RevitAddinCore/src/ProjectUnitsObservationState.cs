using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Remembers the profile last published for the exact session/document
/// observation, so an idle resweep does not resend identical facts.
/// </summary>
public sealed class ProjectUnitsObservationState
{
    private string? _documentKey;
    private string? _sessionId;
    private ProjectUnitsProfile? _published;

    /// <summary>Whether the session, the document or the observed profile
    /// differs from what was last published.</summary>
    public bool ShouldPublish(string sessionId, string documentKey, ProjectUnitsProfile observed) =>
        !string.Equals(_sessionId, sessionId, StringComparison.Ordinal) ||
        !string.Equals(_documentKey, documentKey, StringComparison.Ordinal) ||
        _published != observed;

    /// <summary>Remember what was just published for this session and document.</summary>
    public void MarkPublished(string sessionId, string documentKey, ProjectUnitsProfile observed)
    {
        _sessionId = sessionId;
        _documentKey = documentKey;
        _published = observed;
    }

    /// <summary>
    /// A read failure on another document forgets what was published, so the
    /// next successful read publishes again; on the same document it keeps it.
    /// </summary>
    public void ReadFailed(string documentKey)
    {
        // A failure on the same document keeps the record, so a later read that yields the same
        // profile is not resent.
        if (string.Equals(_documentKey, documentKey, StringComparison.Ordinal)) return;
        _documentKey = documentKey;
        // Clearing the session makes the next ShouldPublish true, even for the profile published
        // before.
        _sessionId = null;
        _published = null;
    }
}
