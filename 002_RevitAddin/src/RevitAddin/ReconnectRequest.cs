using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The user's request to reconnect a disconnected document (by its key): to the project it was
/// disconnected from (<see cref="ReconnectTarget.Previous"/>) or to a new one
/// (<see cref="ReconnectTarget.New"/>). It stands until a session the request admits binds the
/// document, or until the document's state makes it moot.
/// </summary>
/// <param name="DocumentKey">The document the request names.</param>
/// <param name="ProjectId">The project the document was disconnected from.</param>
/// <param name="Target">Which project the user asked for.</param>
public sealed record ReconnectRequest(string DocumentKey, string ProjectId, ReconnectTarget Target)
{
    /// <summary>
    /// True when the request recovers a document whose stored Lanlafen AI state cannot be read: a
    /// fresh-project import then replaces that state (<see cref="RecoveryProjectId"/>).
    /// </summary>
    public bool RecoversStoredState { get; init; }

    /// <summary>The fresh project a stored-state recovery imports into; null until it is known.</summary>
    public string? RecoveryProjectId { get; init; }

    /// <summary>The request for a disconnected stamp; the stamp keeps the project it was disconnected from.</summary>
    public static ReconnectRequest For(string documentKey, ProjectBindingData disconnected, ReconnectTarget target)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentKey);
        ArgumentNullException.ThrowIfNull(disconnected);
        return new ReconnectRequest(documentKey, disconnected.ProjectId, target);
    }

    /// <summary>True when the request is for the document with <paramref name="documentKey"/>.</summary>
    public bool Names(string? documentKey) =>
        documentKey is not null && string.Equals(documentKey, DocumentKey, StringComparison.Ordinal);

    /// <summary>
    /// True when a session on <paramref name="projectId"/> answers this request for the document:
    /// the previous project when that was asked for, any other project when a new one was (and the
    /// recovery's own project for a stored-state recovery).
    /// </summary>
    public bool Admits(string? documentKey, string? projectId)
    {
        if (!Names(documentKey) || string.IsNullOrEmpty(projectId)) return false;
        if (RecoversStoredState && RecoveryProjectId is not null)
            return string.Equals(projectId, RecoveryProjectId, StringComparison.Ordinal)
                   || string.Equals(projectId, ProjectId, StringComparison.Ordinal);
        var previous = string.Equals(projectId, ProjectId, StringComparison.Ordinal);
        return Target == ReconnectTarget.Previous ? previous : !previous;
    }

    /// <summary>The request left standing once <paramref name="documentKey"/>'s request is dropped.</summary>
    public static ReconnectRequest? ClearedFor(ReconnectRequest? request, string? documentKey) =>
        request is not null && request.Names(documentKey) ? null : request;

    /// <summary>
    /// The request after the attacher acted on a session report for <paramref name="documentKey"/>:
    /// an action that bound the document to the reported project settles it; one that left the
    /// document as it was keeps it standing.
    /// </summary>
    public static ReconnectRequest? SettledBy(ReconnectRequest? request, string? documentKey, ProjectAttachAction action) =>
        request is not null && request.Names(documentKey) && ReconnectBind.Binds(action) ? null : request;

    /// <summary>
    /// The request after an undo or redo left <paramref name="stamp"/> on the document: a stamp
    /// bound again settles it (the reconnect took, by whoever's hand); a disconnected or absent one
    /// keeps it.
    /// </summary>
    public static ReconnectRequest? SettledBy(ReconnectRequest? request, string? documentKey, ProjectBindingData? stamp) =>
        request is not null && request.Names(documentKey) && stamp is { State: ProjectBindingState.Bound } ? null : request;
}
