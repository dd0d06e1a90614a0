using Revit = RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Reads the active session's project-context capability, retrying after every failure until the
/// read succeeds or is cancelled. A failure is reported, never replaced by an empty result.
/// </summary>
public static class ProjectContextCapabilityDiscovery
{
    public static async Task<Revit.ProjectContextCapability> GetUntilSuccessAsync(
        Func<CancellationToken, Task<Revit.ProjectContextCapability>> fetch,
        Action<Exception>? onFailure = null,
        Func<CancellationToken, Task>? waitBeforeRetry = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fetch);
        // By default the loop waits one second between attempts, and the wait ends early on
        // cancellation.
        waitBeforeRetry ??= static delay => Task.Delay(TimeSpan.FromSeconds(1), delay);

        // There is no attempt cap. The loop runs until a fetch succeeds or the token is cancelled.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // A failure raised once cancellation was requested is not caught here. It
                // propagates without being reported, instead of being retried.
                return await fetch(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception failure) when (!cancellationToken.IsCancellationRequested)
            {
                onFailure?.Invoke(failure);
                await waitBeforeRetry(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
