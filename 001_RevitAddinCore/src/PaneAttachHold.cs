namespace RevitAddin.Core;

/// <summary>
/// Defers the pane page's attach while held. During the hold at most one
/// attach body is kept — a later one replaces it — and releasing the hold
/// runs the kept body.
/// </summary>
public sealed class PaneAttachHold
{
    private readonly object _gate = new();
    private bool _held;
    private Action? _deferred;

    /// <summary>
    /// Closes the window: <see cref="Admit"/> defers afterwards, until
    /// <see cref="Release"/> reopens it.
    /// </summary>
    public void Hold()
    {
        lock (_gate)
            _held = true;
    }

    /// <summary>
    /// The attach admission: true means attach now; false means the caller
    /// must stop, and the hold keeps the body, replacing any body kept before.
    /// </summary>
    public bool Admit(Action attach)
    {
        lock (_gate)
        {
            if (!_held) return true;
            // The last body wins. A body kept earlier is dropped without running.
            _deferred = attach;
            return false;
        }
    }

    /// <summary>
    /// Reopens the window and runs the deferred body, if one is held. Runs at
    /// most one callback.
    /// </summary>
    public void Release()
    {
        Action? deferred;
        lock (_gate)
        {
            _held = false;
            deferred = _deferred;
            // The body is taken and cleared under the gate, so two concurrent releases never run
            // it twice.
            _deferred = null;
        }
        // It runs outside the gate, so other threads can Hold or Admit meanwhile. Releasing with
        // nothing kept only reopens the window.
        deferred?.Invoke();
    }
}
