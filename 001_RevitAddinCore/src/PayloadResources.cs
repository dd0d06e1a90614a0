namespace RevitAddin.Core;

/// <summary>
/// Resources held for one payload, released together once.
///
/// Releases run in reverse order of registration. Every release is attempted,
/// and failures are reported together afterwards.
/// </summary>
public sealed class PayloadResources
{
    private readonly List<Action> _releases = [];
    private bool _released;

    public void Add(IDisposable resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // Disposal is queued like any other release, so it follows the same reverse order.
        Add(resource.Dispose);
    }

    public void Add(Action release)
    {
        ArgumentNullException.ThrowIfNull(release);
        ObjectDisposedException.ThrowIf(_released, this);
        _releases.Add(release);
    }

    public void ReleaseAll()
    {
        if (_released)
        {
            return;
        }
        // Set before any release runs, so a throwing release cannot cause a second run, and later
        // Add calls throw.
        _released = true;

        List<Exception>? failures = null;
        // Reverse order releases the last-registered resource first.
        for (var i = _releases.Count - 1; i >= 0; i--)
        {
            try
            {
                _releases[i]();
            }
            catch (Exception ex)
            {
                (failures ??= []).Add(ex);
            }
        }

        if (failures is not null)
        {
            // Thrown only after every release has been attempted.
            throw new AggregateException($"{failures.Count} payload resource(s) failed to release.", failures);
        }
    }
}
