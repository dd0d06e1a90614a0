namespace RevitAddin.Core;

/// <summary>The exact observation authority selected by native session and document events.</summary>
public readonly record struct ProjectContextActivation(
    long Generation,
    string? SessionId,
    string DocumentId);

/// <summary>
/// Decides whether a project-context observation is published, awaited, or skipped.
/// </summary>
public static class ProjectContextReadiness
{
    /// <summary>
    /// When the feature is disabled, the context activates without publishing, whatever the read
    /// error or refusal. When enabled, either one makes it wait for a valid observation.
    /// </summary>
    public static ProjectContextReadinessAction Decide(
        bool enabled, string? readError, string? refusal = null) =>
            enabled
                ? readError is null && refusal is null
                    ? ProjectContextReadinessAction.PublishObservation
                    : ProjectContextReadinessAction.WaitForValidObservation
                : ProjectContextReadinessAction.ActivateWithoutPublication;
}

/// <summary>
/// Tracks the current session and document so that only the latest activation may complete.
/// </summary>
public sealed class ProjectContextActivationState
{
    private long _generation;
    private bool _completed;

    public string? CurrentSessionId { get; private set; }

    /// <summary>The current Revit document incarnation, or null between contexts.</summary>
    public string? DocumentIncarnation { get; private set; }

    /// <summary>
    /// Starts a new document incarnation. A callback still queued from the previous document
    /// captures the old incarnation and is therefore no longer current.
    /// </summary>
    /// <returns>The identity the callback captures for <see cref="IsCurrentDocument"/>.</returns>
    public string BeginDocumentContext()
    {
        // Invalidating first bumps the generation, so no activation begun under the previous
        // document can still complete.
        Invalidate();
        // The incarnation is a fresh GUID each time, so reopening the same document still makes
        // callbacks queued earlier stale.
        DocumentIncarnation = Guid.NewGuid().ToString("N");
        return DocumentIncarnation;
    }

    /// <summary>No document is current: nothing a queued callback adopts is applied.</summary>
    public void ClearDocumentContext()
    {
        Invalidate();
        DocumentIncarnation = null;
    }

    /// <summary>
    /// While no document is current, every captured incarnation is rejected. The comparison is
    /// exact and case-sensitive.
    /// </summary>
    public bool IsCurrentDocument(string incarnation) =>
        DocumentIncarnation is not null &&
        string.Equals(DocumentIncarnation, incarnation, StringComparison.Ordinal);

    /// <summary>
    /// Bumping the generation makes every outstanding activation fail TryComplete. The session is
    /// cleared, but the document incarnation is kept.
    /// </summary>
    public void Invalidate()
    {
        _generation++;
        _completed = false;
        CurrentSessionId = null;
    }

    public ProjectContextActivation Begin(string sessionId, string documentId)
    {
        // This is the same staling as Invalidate, but the new session becomes current and the
        // returned activation carries the new generation.
        _generation++;
        _completed = false;
        CurrentSessionId = sessionId;
        return new(_generation, sessionId, documentId);
    }

    public bool Retire(string sessionId)
    {
        // Retiring a session that is no longer current does nothing, so a late retire cannot clear
        // a newer session.
        if (CurrentSessionId != sessionId)
        {
            return false;
        }

        Invalidate();
        return true;
    }

    public bool TryComplete(ProjectContextActivation activation, string sessionId, string documentId)
    {
        // An activation completes at most once per generation. Its session and document must match
        // the ones it captured, compared exactly.
        if (_completed
            || activation.Generation != _generation
            || !string.Equals(activation.SessionId, sessionId, StringComparison.Ordinal)
            || !string.Equals(activation.DocumentId, documentId, StringComparison.Ordinal))
        {
            return false;
        }

        _completed = true;
        return true;
    }
}
