/*
 * Tracks the open document's unit readings and publishes them to the hub for one session at a
 * time. Capture feeds each reading into the ProjectUnitsPublisherState, which holds the pending
 * observation and per-session refusals. PublishForSessionAsync binds a session and attempts one
 * publication, while RequestPublication asks that session's background worker to run
 * PublishChangedAsync. A session must be bound before RequestPublication does anything, and a
 * document change, a capture without a document or Dispose drops the session and its worker.
 */
namespace RevitAddin.Core;

using System;
using System.Threading;
using System.Threading.Tasks;
using RevitAddin.Core.Wire;

public sealed class ProjectUnitsPublisherLifecycle : IDisposable
{
    private readonly Func<string, string, ProjectContext, string, CancellationToken, Task> _post;
    private readonly Action<Exception>? _onTransportFailure;
    private readonly Func<CancellationToken, Task> _waitBeforeRetry;
    private readonly ProjectUnitsPublisherState _state = new();
    private CoalescingBackgroundWorker? _worker;
    private string? _sessionId;
    private string? _sessionToken;

    public ProjectUnitsPublisherLifecycle(
        Func<string, string, ProjectContext, string, CancellationToken, Task> post,
        Action<Exception>? onTransportFailure = null,
        Func<CancellationToken, Task>? waitBeforeRetry = null)
    {
        _post = post ?? throw new ArgumentNullException(nameof(post));
        _onTransportFailure = onTransportFailure;
        // Without an injected delay, retries and read-error polling pause one second each, and a
        // cancelled token ends the wait with an exception.
        _waitBeforeRetry = waitBeforeRetry
            ?? (cancellationToken => Task.Delay(TimeSpan.FromSeconds(1), cancellationToken));
        // A refusal the state reports for a session that has since been replaced is dropped, so
        // OnRefused only names the active session.
        _state.Refused = (refusedSessionId, context, detail) =>
        {
            if (string.Equals(_sessionId, refusedSessionId, StringComparison.Ordinal))
            {
                OnRefused?.Invoke(refusedSessionId, context.DocumentId, detail);
            }
        };
    }

    public string? CurrentDocumentId { get; private set; }
    public string? CurrentReadError { get; private set; }
    /// <summary>
    /// Becomes null once a newer observation replaces the refused one, because the state only
    /// reports a refusal tied to the still-pending observation.
    /// </summary>
    public string? CurrentRefusal => _state.RefusalDetailForSession(_sessionId);
    public string? RefusalForSession(string? sessionId) => _state.RefusalDetailForSession(sessionId);
    public Action<string, string, string>? OnReadFailed { get; set; }
    public Action<string, string, string>? OnRefused { get; set; }
    public Action<string, string?>? OnPublished { get; set; }

    public void Capture(ProjectUnitsCapture capture)
    {
        var previousDocument = CurrentDocumentId;
        CurrentDocumentId = capture.DocumentId;
        CurrentReadError = capture.Error;
        // With no document, the pending observation and refusals are forgotten along with the
        // session, so nothing stale can be published later.
        if (capture.DocumentId is null)
        {
            _state.Clear();
            ClearSession();
            return;
        }

        if (!string.Equals(previousDocument, capture.DocumentId, StringComparison.Ordinal))
        {
            // A document boundary closes the previous session before any unit
            // observation can consume its session-bound publication retry.
            ClearSession();
        }

        if (capture.Units is not null)
        {
            _state.Observe(new ProjectContext
            {
                DocumentId = capture.DocumentId,
                ProjectUnits = capture.Units
            });
        }
        else
        {
            // A capture without units counts as a failed read; the state drops the pending
            // observation only when it belongs to another document, so this document's last good
            // reading survives.
            _state.ReadFailed(capture.DocumentId);
            // Only a failure that carries a detail and happens during an active session is
            // reported, as session id, document id, detail.
            if (capture.Error is not null &&
                _sessionId is { } activeSessionId)
            {
                OnReadFailed?.Invoke(
                    activeSessionId, capture.DocumentId, capture.Error);
            }
        }
    }

    public Task<ProjectContext?> PublishForSessionAsync(
        string sessionId,
        string sessionToken,
        CancellationToken cancellationToken = default)
    {
        SetSession(sessionId, sessionToken);
        return _state.PublishAsync(
            sessionId, sessionToken, _post, cancellationToken);
    }

    /// <summary>
    /// Does nothing until PublishForSessionAsync has created a worker.
    /// </summary>
    public void RequestPublication() => _worker?.Request();

    public bool HasCurrentReadError(string sessionId, string documentId, string detail) =>
        IsCurrent(sessionId, documentId)
        && string.Equals(CurrentReadError, detail, StringComparison.Ordinal);

    public bool IsCurrentHealthy(string sessionId, string documentId) =>
        IsCurrent(sessionId, documentId) && CurrentReadError is null && CurrentRefusal is null;

    public void Dispose()
    {
        ClearSession();
    }

    private void SetSession(string sessionId, string sessionToken)
    {
        // The same session id and token keep the existing worker; any change disposes it and
        // builds a new one.
        if (string.Equals(_sessionId, sessionId, StringComparison.Ordinal)
            && string.Equals(_sessionToken, sessionToken, StringComparison.Ordinal)
            && _worker is not null)
        {
            return;
        }

        ClearSession();
        _sessionId = sessionId;
        _sessionToken = sessionToken;
        // The closures capture this session's id and token, so the worker always posts for the
        // session it was built for; OnPublished reads CurrentDocumentId when it fires, not when
        // the session was bound.
        _worker = new CoalescingBackgroundWorker(
            cancellationToken => PublishChangedAsync(
                sessionId, sessionToken, cancellationToken),
            () => OnPublished?.Invoke(sessionId, CurrentDocumentId));
    }

    private void ClearSession()
    {
        _worker?.Dispose();
        _worker = null;
        _sessionId = null;
        _sessionToken = null;
    }

    private bool IsCurrent(string sessionId, string documentId) =>
        string.Equals(_sessionId, sessionId, StringComparison.Ordinal)
        && string.Equals(CurrentDocumentId, documentId, StringComparison.Ordinal);

    private async Task<bool> PublishChangedAsync(
        string sessionId,
        string sessionToken,
        CancellationToken cancellationToken)
    {
        // While the latest capture carries a read error, publication waits in retry-delay steps
        // until a successful capture clears it.
        while (CurrentReadError is not null)
        {
            await _waitBeforeRetry(cancellationToken).ConfigureAwait(false);
        }

        // Set only when a POST completes in this run, so a value already published for the session
        // does not count as new.
        var posted = false;
        var published = await _state.PublishLatestUntilSuccessAsync(
            sessionId, sessionToken,
            async (id, token, context, observationId, ct) =>
            {
                await _post(id, token, context, observationId, ct).ConfigureAwait(false);
                posted = true;
            }, _onTransportFailure, _waitBeforeRetry, cancellationToken
        ).ConfigureAwait(false);
        // Captures may arrive while posting, so success also requires the session and document to
        // still be current with no read error or refusal.
        return posted && IsCurrentHealthy(sessionId, published.DocumentId);
    }
}
