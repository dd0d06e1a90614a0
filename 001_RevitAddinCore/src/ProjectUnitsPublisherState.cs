namespace RevitAddin.Core;

using System;
using System.Collections.Concurrent;
using System.Threading;
using RevitAddin.Core.Wire;
using System.Threading.Tasks;

public sealed class ProjectUnitsPublisherState
{
    /// <summary>
    /// Each observation gets its own id, so equality between two observations holds only for the
    /// same one.
    /// </summary>
    private sealed record Observation(ProjectContext Context, string Id);
    private sealed record Refusal(Observation Observation, string Detail);

    private readonly ProjectUnitsObservationState _published = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<string, Refusal> _refusals = new(StringComparer.Ordinal);
    private Observation? _pending;
    private long _observationRevision;
    public Action<string, ProjectContext, string>? Refused { get; set; }

    /// <summary>
    /// A refusal is reported only while it belongs to the still-pending observation.
    /// </summary>
    public string? RefusalDetailForSession(string? sessionId) =>
        sessionId is not null && _refusals.TryGetValue(sessionId, out var refusal)
                      && refusal.Observation == _pending
            ? refusal.Detail : null;

    public void Observe(ProjectContext context)
    {
        // An equal context keeps its id and revision, so no new publication is requested.
        if (_pending?.Context == context)
        {
            return;
        }

        _pending = new Observation(context, Guid.NewGuid().ToString("N"));
        // A fresh semantic observation is not the same request as retrying a
        // publication the user already saw refused. Its different command id
        // lets the hub clear that observation's prior fault.
        _refusals.Clear();
        // A transport attempt does not request this explicit comparison. The
        // revision increments only when the observation actually changes.
        Interlocked.Increment(ref _observationRevision);
    }

    /// <summary>
    /// The revision bump makes an in-flight attempt report itself as not current.
    /// </summary>
    public void Clear()
    {
        _pending = null;
        _refusals.Clear();
        Interlocked.Increment(ref _observationRevision);
    }

    /// <summary>
    /// Keeps the pending observation when the failed read is of the same document.
    /// </summary>
    public void ReadFailed(string documentId)
    {
        if (!string.Equals(_pending?.Context.DocumentId, documentId, StringComparison.Ordinal))
        {
            Clear();
        }
    }

    /// <summary>
    /// Publishes only the newest observed value that the session still needs.
    /// The pending observation is cleared only after the hub accepts it, so a
    /// transport failure is retried without treating the last successful value
    /// as evidence that Revit is still in that state.
    /// </summary>
    public async Task<ProjectContext?> PublishAsync(
        string sessionId,
        string sessionToken,
        Func<string, string, ProjectContext, string, CancellationToken, Task> post,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(post);
        // The gate serializes posts with PublishAttemptAsync. Observe and Clear do not take it.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var observation = _pending;
            // With nothing pending or nothing new for this session, the pending context is
            // returned without posting.
            if (observation is null || !_published.ShouldPublish(
                    sessionId, observation.Context.DocumentId,
                    observation.Context.ProjectUnits))
            {
                return observation?.Context;
            }

            // Null when the hub refused this observation, now or before.
            return await TryPostAsync(
                sessionId, sessionToken, post, observation, cancellationToken).ConfigureAwait(false)
                    ? observation.Context : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Retries a transport failure until this observation is accepted or a
    /// newer observation supersedes it. A failed POST releases the gate, so a
    /// later document ownership event can publish the same still-current
    /// context instead of losing it.
    /// </summary>
    public async Task<ProjectContext> PublishLatestUntilSuccessAsync(
        string sessionId,
        string sessionToken,
        Func<string, string, ProjectContext, string, CancellationToken, Task> post,
        Action<Exception>? onFailure = null,
        Func<CancellationToken, Task>? waitBeforeRetry = null,
        CancellationToken cancellationToken = default)
    {
        waitBeforeRetry ??= ct => Task.Delay(TimeSpan.FromSeconds(1), ct);
        while (true)
        {
            // Cancellation is checked every round, and the catch filter below lets exceptions
            // propagate once cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var (context, current, shouldRetry) = await PublishAttemptAsync(
                    sessionId, sessionToken, post, cancellationToken)
                    .ConfigureAwait(false);
                // Returns only if no observation change happened during the attempt. The context
                // is null on a refusal. With nothing pending, the loop keeps waiting.
                if (current && (context is not null || shouldRetry))
                {
                    return context!;
                }
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Transport failures are reported and then retried after the wait.
                onFailure?.Invoke(exception);
            }

            await waitBeforeRetry(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<(ProjectContext? Context, bool Current, bool ShouldRetry)> PublishAttemptAsync(
        string sessionId,
        string sessionToken,
        Func<string, string, ProjectContext, string, CancellationToken, Task> post,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Read before posting and compared afterwards, so an Observe or Clear during the post
            // forces another round.
            var revision = Interlocked.Read(ref _observationRevision);
            var observation = _pending;
            // True only when a post was needed and was refused. Other post exceptions escape
            // TryPostAsync to the caller's retry.
            var shouldRetry = observation is not null && _published.ShouldPublish(
                sessionId, observation.Context.DocumentId,
                observation.Context.ProjectUnits)
                              && !await TryPostAsync(
                                      sessionId, sessionToken, post, observation,
                                      cancellationToken).ConfigureAwait(false);
            var current = revision == Interlocked.Read(ref _observationRevision);
            return (shouldRetry ? null : observation?.Context, current, shouldRetry);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> TryPostAsync(
        string sessionId,
        string sessionToken,
        Func<string, string, ProjectContext, string, CancellationToken, Task> post,
        Observation observation,
        CancellationToken cancellationToken)
    {
        // An observation already refused for this session is not posted again. Only a new
        // observation clears this.
        if (_refusals.TryGetValue(sessionId, out var refusal)
            && refusal.Observation == observation)
        {
            return false;
        }

        try
        {
            await post(
                sessionId, sessionToken, observation.Context, observation.Id,
                cancellationToken).ConfigureAwait(false);
        }
        catch (ModelRequestRefusedException rejection)
        {
            // The refusal is recorded before listeners run, so RefusalDetailForSession already
            // reports it inside the callback.
            _refusals[sessionId] = new Refusal(observation, rejection.Refusal.Detail);
            Refused?.Invoke(sessionId, observation.Context, rejection.Refusal.Detail);
            return false;
        }

        // Marked published only after the hub accepted the post, which also clears this session's
        // refusal.
        _published.MarkPublished(
            sessionId, observation.Context.DocumentId,
            observation.Context.ProjectUnits);
        _refusals.TryRemove(sessionId, out _);
        return true;
    }
}
