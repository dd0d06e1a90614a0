using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddin.Core;

/// <summary>
/// The hand-off between the background pipeline and the Revit API thread for the linked per-context
/// exports. The pipeline enqueues a request and raises the hand-off; the Revit thread drains the
/// queue and runs each export. Each request carries its own completion, so hosts fail and complete
/// independently.
/// </summary>
public sealed class LinkedContextExportQueue
{
    private readonly TimeProvider _clock;
    private readonly ConcurrentQueue<Request> _pending = new();

    public LinkedContextExportQueue(TimeProvider clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Queues one host's export and raises the hand-off that drains the queue, returning the
    /// export's outcome; <paramref name="cancellationToken"/> gives up the wait. A hand-off that
    /// is refused or throws fails the request at once.
    /// </summary>
    public Task<LinkExport> Enqueue(string hostKey, Func<LinkExport> export, Func<bool> raise, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(hostKey);
        ArgumentNullException.ThrowIfNull(export);
        ArgumentNullException.ThrowIfNull(raise);

        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<LinkExport>(cancellationToken);
        }

        // Asynchronous continuations keep awaiting code from running on the Revit thread inside
        // Drain.
        var request = new Request(hostKey, export, new TaskCompletionSource<LinkExport>(TaskCreationOptions.RunContinuationsAsynchronously), cancellationToken);
        // The request is queued before the hand-off is raised. Otherwise Drain, once triggered,
        // could run before the request was in the queue and miss it.
        _pending.Enqueue(request);

        Exception failure;
        try
        {
            failure = raise() ? null : new InvalidOperationException("Revit did not accept the linked model export.");
        }
        catch (Exception failed)
        {
            failure = failed;
        }

        if (failure is not null)
        {
            // The request stays queued, and Drain skips it because its task is already complete.
            request.Completion.TrySetException(failure);
            return request.Completion.Task;
        }

        // Cancelling only ends the caller's wait. The request stays queued until Drain completes
        // it as cancelled or runs it.
        return request.Completion.Task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// The API thread's side: runs each pending export in turn and completes its request, with
    /// the time the export took on every result that ran.
    /// </summary>
    public void Drain()
    {
        while (_pending.TryDequeue(out var request))
        {
            // This skips requests already ended by a refused hand-off or by EndPending.
            if (request.Completion.Task.IsCompleted)
            {
                continue;
            }

            if (request.Cancellation.IsCancellationRequested)
            {
                request.Completion.TrySetCanceled(request.Cancellation);
                continue;
            }

            // Timing starts only here, so the measured time excludes waiting in the queue.
            var walk = _clock.GetTimestamp();
            try
            {
                var exported = request.Export();
                // An export that reports it did not run gets the shared untimed result, so only
                // exports that ran carry a time.
                request.Completion.TrySetResult(exported.Outcome is LinkExportOutcome.NotRun
                    ? LinkExport.NotRun
                    : exported with { Executed = _clock.GetElapsedTime(walk) });
            }
            catch (Exception failure)
            {
                request.Completion.TrySetException(failure);
            }
        }
    }

    /// <summary>
    /// Completes every pending request of one host as "not run".
    /// </summary>
    public void FailPending(string hostKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(hostKey);
        EndPending(request => string.Equals(request.HostKey, hostKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// Completes every pending request as "not run".
    /// </summary>
    public void FailAllPending()
    {
        EndPending(_ => true);
    }

    private void EndPending(Func<Request, bool> closing)
    {
        // Requests are ended where they stand, so a Drain running meanwhile still sees every
        // kept request; it skips the ended ones because their tasks are complete.
        foreach (var request in _pending)
        {
            if (closing(request))
            {
                // TrySet is used because the request may already be complete, for example after a
                // refused hand-off.
                request.Completion.TrySetResult(LinkExport.NotRun);
            }
        }
    }

    private sealed record Request(string HostKey, Func<LinkExport> Export, TaskCompletionSource<LinkExport> Completion, CancellationToken Cancellation);
}
