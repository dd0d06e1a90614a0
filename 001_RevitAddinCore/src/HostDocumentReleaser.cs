using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddin.Core;

/// <summary>
/// Sends design-ownership releases to the server on a task, off the host's
/// thread, and records what came of each one.
/// </summary>
public sealed class HostDocumentReleaser
{
    /// <summary>
    /// How long one release is given before it is abandoned.
    /// </summary>
    private static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(15);

    private readonly object _gate = new();
    private readonly List<Task> _inFlight = new();
    private Action<string> _info;
    private Action<Exception, string> _warn;
    private Action<HostDocumentReleaseNotice> _notice;

    /// <param name="owed">Where the releases wait until a session can send them.</param>
    /// <param name="info">The add-in's General log: one line per release.</param>
    /// <param name="warn">The add-in's warning path: one line per release that failed.</param>
    /// <param name="notice">
    /// Puts a notice about a settled release in front of the author.
    /// </param>
    public HostDocumentReleaser(
        HostDocumentReleases owed,
        Action<string> info,
        Action<Exception, string> warn,
        Action<HostDocumentReleaseNotice> notice)
    {
        _info = info;
        _warn = warn;
        _notice = notice;
        Owed = owed ?? throw new ArgumentNullException(nameof(owed));
    }

    /// <summary>
    /// The bookkeeping this sends from.
    /// </summary>
    public HostDocumentReleases Owed { get; }

    /// <summary>
    /// Records the documents' releases as owed, then sends what the current
    /// session allows. The returned task covers every send in flight, not
    /// this batch alone.
    /// </summary>
    public Task OweAndSendAsync(IReadOnlyList<HostDocumentRelease> releases, string title, ServiceClient? client, string? sessionToken)
    {
        ArgumentNullException.ThrowIfNull(releases);

        // Only newly added releases are logged. A batch that was already owed adds nothing and
        // stays quiet.
        if (Owed.Add(releases) > 0)
        {
            string fate = string.IsNullOrEmpty(sessionToken)
                ? "no session is live, so they wait for the next one"
                : "releasing them now";
            _info($"central-model: '{title}' owes back {releases.Count} claim(s) on project {releases[0].ProjectId}; {fate}");
        }

        // Sending runs even when nothing new was added, so releases owed from earlier go out too.
        return SendOwedAsync(client, sessionToken);
    }

    /// <summary>
    /// Sends the releases owed to the client's service when a session is live,
    /// serialized under one gate so no release is offered twice, and returns a
    /// task for every send still in flight.
    /// </summary>
    public Task SendOwedAsync(ServiceClient? client, string? sessionToken)
    {
        lock (_gate)
        {
            // Without a client or a token nothing is taken. The returned task still covers sends
            // already in flight.
            if (client is not null && !string.IsNullOrEmpty(sessionToken))
            {
                string service = client.ServiceKey;

                // Pending releases are taken under the gate, so two overlapping calls never take
                // and send the same release.
                foreach (HostDocumentRelease release in Owed.TakePending(service))
                {
                    var task = SendAsync(client, release, sessionToken);
                    // The task is added before its continuation is attached. A send that has
                    // already finished runs the continuation inline on this thread, which
                    // re-enters the same lock and must find the task to remove it.
                    _inFlight.Add(task);
                    task.ContinueWith(done =>
                    {
                        lock (_gate)
                            _inFlight.Remove(done);
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                }

                int elsewhere = Owed.PendingElsewhere(service);
                if (elsewhere > 0)
                    _info($"central-model: {elsewhere} owed claim release(s) are for another Lanlafen AI service than {service}, so they wait for a session there");
            }

            // A snapshot is passed because continuations remove tasks from the list. With nothing
            // in flight, the task is already complete.
            return Task.WhenAll(_inFlight.ToArray());
        }
    }

    /// <param name="release">The claim to let go of.</param>
    private async Task SendAsync(ServiceClient client, HostDocumentRelease release, string sessionToken)
    {
        HostDocumentReleaseOutcome? outcome = null;
        int? status = null;

        try
        {
            // Each release gets its own 15-second limit. A timeout surfaces as a cancellation,
            // leaves no outcome, and so is sent again with the next session.
            using var cancellation = new CancellationTokenSource(ReleaseTimeout);
            bool released = await client.ReleaseHostDocumentAsync(release, sessionToken, cancellation.Token).ConfigureAwait(false);
            outcome = released ? HostDocumentReleaseOutcome.Released : HostDocumentReleaseOutcome.NotHeld;
            _info($"central-model: the claim of {release.DocumentId} at {release.Where} on project {release.ProjectId} was " +
                  (released ? "released" : "not held by this file at that path, so left alone"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or JsonException)
        {
            // Only an HTTP status that ReleaseIsWorthRetrying turns down counts as a refusal.
            // Network faults, timeouts and unreadable answers leave the outcome null.
            if (ex is HttpRequestException { StatusCode: { } code } && !ServiceClient.ReleaseIsWorthRetrying(code))
            {
                outcome = HostDocumentReleaseOutcome.Refused;
                status = (int)code;
            }

            _warn(ex, $"central-model: could not release the claim of {release.DocumentId} at {release.Where} on project {release.ProjectId} — " +
                     (outcome is null
                         ? "it is sent again with the next session"
                         : $"the server refused it ({status}) and it is not resent") +
                     "; until it is released, a copy of this model opened detached from central is refused as a copy");
        }
        finally
        {
            // This runs for every ending, including an exception the filter lets through. In that
            // case the outcome is null.
            HostDocumentReleaseNotice? notice = Owed.Completed(release, outcome, status);

            if (notice is not null)
                _notice(notice);
        }
    }
}
