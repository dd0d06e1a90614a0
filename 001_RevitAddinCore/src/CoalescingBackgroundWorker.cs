using System;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddin.Core;

/// <summary>
/// Runs one background operation at a time and reports completion only if the operation was not canceled.
/// Any request that arrives while work is running applies once afterward.
/// </summary>
public sealed class CoalescingBackgroundWorker : IDisposable
{
    private readonly Func<CancellationToken, Task<bool>> _work;
    private readonly Action _onCompletedWork;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancellation = new();
    private bool _requested;
    private Task? _worker;

    public CoalescingBackgroundWorker(Func<CancellationToken, Task<bool>> work, Action onCompletedWork)
    {
        _work = work ?? throw new ArgumentNullException(nameof(work));
        _onCompletedWork = onCompletedWork ?? throw new ArgumentNullException(nameof(onCompletedWork));
    }

    public void Request()
    {
        lock (_gate)
        {
            // A request made while work runs only sets the flag, so any number of them collapse
            // into one more pass.
            _requested = true;
            _worker ??= RunAsync();
            // RunAsync runs synchronously on this thread, under this same reentrant lock, until
            // its first await. If it finishes without yielding, its own reset of _worker happens
            // before the assignment above, so the completed task is cleared here.
            if (_worker.IsCompleted)
            {
                _worker = null;
            }
        }
    }

    /// <summary>Completes after any active operation and after requests captured before this call.</summary>
    public Task WhenIdleAsync()
    {
        lock (_gate)
        {
            // The loop exits only once the flag is clear, so the returned task also covers
            // requests flagged before this call.
            return _worker ?? Task.CompletedTask;
        }
    }

    /// <summary>Cancels any in-flight work and stops the worker; used when its owner is closing.</summary>
    public void Dispose()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
    }

    private async Task RunAsync()
    {
        while (true)
        {
            lock (_gate)
            {
                // Checking and clearing under the lock means a racing Request either sets the flag
                // before this check, so the loop continues, or finds _worker null and starts a new
                // loop.
                if (!_requested)
                {
                    _worker = null;
                    return;
                }

                _requested = false;
            }

            try
            {
                // The callback is skipped when the work reports false or when cancellation was
                // requested, even if the work itself finished.
                if (await _work(_cancellation.Token).ConfigureAwait(false) && !_cancellation.IsCancellationRequested)
                {
                    _onCompletedWork();
                }
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                lock (_gate)
                {
                    _worker = null;
                }

                throw;
            }
        }
    }
}
