/*
 * Holds at most one pending family library per session and document and sends it in the
 * background. Offer checks the caller's session id, token and generation against those stored by
 * SetSession, resets pending state when the document changes, records a send target and hands the
 * library to FamilyLibraryPublication before arming a one-shot timer from its WaitBeforeSend. When
 * the timer fires, QueueDuePublication either re-arms for the remaining wait or enqueues a
 * low-priority send item and sets a backstop. SendLatestLibrary takes the pending post under the
 * lock only if generation and epoch still match, posts it outside the lock, and reports the
 * outcome through CompletePublication, which re-arms the timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using ILogger = Serilog.ILogger;

namespace RevitAddin;

/// <summary>Publishes the document's family library to the service for the current
/// session. Sending is debounced by a timer and guarded by the session generation
/// and the publication epoch, so a library read under an older session is never sent.</summary>
internal sealed class RevitFamilyLibraryPublisher : IDisposable
{
    /// <summary>
    /// Delay the timer is re-armed with after a send item is queued, so the timer fires again one
    /// second later if the library is still pending.
    /// </summary>
    private static readonly TimeSpan PublicationBackstop = TimeSpan.FromSeconds(1);

    private readonly FamilyLibraryPublication _publication;
    /// <summary>
    /// Only ever run one-shot: every Change call passes an infinite period.
    /// </summary>
    private readonly Timer _publicationTimer;
    private Document? _publicationDocument;
    private PublicationTarget? _publicationTarget;
    private bool _disposed;
    private readonly ILogger _log;
    private readonly Func<BackgroundSender?> _sender;
    private string? _sessionId;
    private string? _sessionToken;
    /// <summary>
    /// Raised by SetSession; callers read it through Generation and pass it back to Offer so stale
    /// snapshots can be recognised.
    /// </summary>
    private long _sessionGeneration;
    private readonly object _publicationGate = new();

    internal RevitFamilyLibraryPublisher(IClock clock, ILogger log,
        Func<BackgroundSender?> sender)
    {
        _log = log;
        _sender = sender;
        _publication = new FamilyLibraryPublication(clock);
        // Created disabled; the callback runs on a thread-pool thread and takes the lock itself.
        _publicationTimer = new Timer(_ => QueueDuePublication(), null,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read to callers that do not hold the lock.
    /// </summary>
    internal long Generation => Interlocked.Read(ref _sessionGeneration);

    internal void SetSession(string sessionId, string sessionToken)
    {
        lock (_publicationGate)
        {
            // Snapshots read under an old session are rejected by Offer,
            // and pending publication is cleared even if a new session repeats an id.
            Interlocked.Increment(ref _sessionGeneration);
            ResetPublication();
            _sessionId = sessionId;
            _sessionToken = sessionToken;
        }
    }

    internal bool Offer(Document document, ServiceClient client, string sessionId,
        string sessionToken, long sessionGeneration, FamilyLibrary library, string hash,
        bool humanChanged)
    {
        lock (_publicationGate)
        {
            // A disposed publisher or a stale session returns false without storing anything.
            if (_disposed || sessionGeneration != Interlocked.Read(ref _sessionGeneration)
                || sessionId != _sessionId || sessionToken != _sessionToken)
                return false;
            // When the document changes or the previous one is no longer valid, pending state is
            // cleared so one document's library is not sent for another.
            if (_publicationDocument is not { IsValidObject: true } || !_publicationDocument.Equals(document))
            {
                ResetPublication();
                _publicationDocument = document;
            }
            // The target captures the epoch read before the library is offered; SendLatestLibrary
            // sends nothing if the epoch differs by then.
            _publicationTarget = new PublicationTarget(client, sessionId, sessionToken,
                sessionGeneration, _publication.Epoch);
            var changed = _publication.Offer(library, hash, humanChanged);
            ArmPublication();
            return changed;
        }
    }

    private void ResetPublication()
    {
        _publication.Reset();
        _publicationDocument = null;
        _publicationTarget = null;
        // Change on a disposed Timer throws ObjectDisposedException, so the timer is left alone
        // after Dispose.
        if (!_disposed)
            _publicationTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    private void ArmPublication()
    {
        if (_disposed) return;
        // A null WaitBeforeSend means nothing is waiting to be sent, so the timer is disabled.
        _publicationTimer.Change(_publication.WaitBeforeSend is { } wait
            ? FamilyLibraryPublication.TimerDelay(wait)
            : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    private void QueueDuePublication()
    {
        PublicationTarget? target;
        try
        {
            lock (_publicationGate)
            {
                // The target is read under the lock so it matches the publication state checked
                // alongside it.
                if (_disposed || (target = _publicationTarget) is null ||
                    _publication.WaitBeforeSend is not { } delay) return;
                // A positive delay means the library is not due yet, so the timer is re-armed for
                // what remains.
                if (delay > TimeSpan.Zero) { ArmPublication(); return; }
                // With no sender, nothing is queued, but the backstop below still fires again one
                // second later.
                var sender = _sender();
                if (sender is not null)
                    sender.Enqueue(new SendItem(SendPriority.Lo, "family-library",
                        ct => SendLatestLibrary(target, ct)));
                // Extend the timer rather than disabling it: if the queued item never
                // takes the pending library, a disabled timer would strand it until
                // another library is offered.
                _publicationTimer.Change(PublicationBackstop, Timeout.InfiniteTimeSpan);
            }
        }
        catch (Exception ex) { _log.Error(ex, "[family-lib] could not queue publication"); }
    }

    /// <summary>
    /// Returns Delivered when the target is stale or nothing is pending, so the queue drops the
    /// item instead of retrying it.
    /// </summary>
    private async Task<SendResult> SendLatestLibrary(PublicationTarget target,
        CancellationToken cancellationToken)
    {
        FamilyLibraryPost post;
        lock (_publicationGate)
        {
            if (_disposed || target.SessionGeneration != Interlocked.Read(ref _sessionGeneration) ||
                target.Epoch != _publication.Epoch || _publication.Take() is not { } taken)
                return SendResult.Delivered;
            post = taken;
            // Once the post is taken the timer is stopped; CompletePublication re-arms it from the
            // new state.
            _publicationTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        try
        {
            // The network call runs outside the lock so Offer and the timer callback are not
            // blocked while it runs.
            using var response = await target.Client.PostFamilyLibraryAsync(
                target.SessionId, target.SessionToken, post.Library,
                cancellationToken).ConfigureAwait(false);
            var result = await SendResult.OfResponseAsync(response, cancellationToken).ConfigureAwait(false);
            CompletePublication(post, result.Outcome,
                FamilyLibraryPublication.RetryAfter(response, DateTimeOffset.UtcNow));
            if (result.Outcome == SendOutcome.Delivered)
                _log.Information("[family-lib] posted {Count} family types (source={Source}, human_changed={Human})",
                    post.Library.Entries?.Count ?? 0, post.Library.Source, post.Library.HumanChanged);
            else
                _log.Warning("[family-lib] POST returned {Status}; publication outcome {Outcome}",
                    (int)response.StatusCode, result.Outcome);
            return result;
        }
        catch
        {
            // Any exception, cancellation included, is recorded as a Retry with no retry-after,
            // then rethrown to the queue.
            CompletePublication(post, SendOutcome.Retry, null);
            throw;
        }
    }

    private void CompletePublication(FamilyLibraryPost post, SendOutcome outcome, TimeSpan? retryAfter)
    {
        // Complete runs before ArmPublication so the timer is scheduled from the updated state,
        // such as a retry delay.
        lock (_publicationGate) { _publication.Complete(post, outcome, retryAfter); ArmPublication(); }
    }

    public void Dispose()
    {
        lock (_publicationGate)
        {
            // A second Dispose returns at once.
            if (_disposed) return;
            _disposed = true;
            _publication.Reset();
            _publicationTarget = null;
            _publicationDocument = null;
            // Later timer callbacks see _disposed set and return without sending.
            _publicationTimer.Dispose();
        }
    }

    /// The client, session and epoch captured when a library was offered.
    private sealed record PublicationTarget(ServiceClient Client, string SessionId,
        string SessionToken, long SessionGeneration, long Epoch);
}
