namespace RevitAddin.Core;

/// <summary>A one-shot latch that defers a cleanup action — closing a verb's open transaction —
/// past every scope that is still OPEN at the moment the owner discards the latch, however late
/// that moment comes.
///
/// <para>So discard is a request, not an order. Whoever closes the latch must not close a transaction
/// a still-open scope owns: <see cref="Exit"/> runs the action when the LAST scope leaves a discarded
/// latch, and <see cref="Dispose"/> runs it immediately when discard finds no scope open. A scope
/// entered after discard is refused — which is why every
/// caller of <see cref="TryEnter"/> must treat a refusal as "the owner is already closing".</para>
///
/// <para>Thread-safe: every state change happens under one gate, so scopes may enter and leave on
/// one thread while the owner discards from another.</para></summary>
public sealed class DeferredCleanup : IDisposable {
    private readonly Action _cleanup;
    private readonly object _gate;
    private int _running;
    private bool _disposed;
    private bool _cleaned;

    public DeferredCleanup(Action cleanup) {
        _cleanup = cleanup ?? throw new ArgumentNullException(nameof(cleanup));
        // A private gate object means code outside this class can never take the same lock.
        _gate = new();
    }

    /// <summary>Opens a scope, or refuses once the latch was discarded. A caller that
    /// cannot enter has been orphaned — its owner is already closing.</summary>
    public bool TryEnter() {
        lock (_gate) {
            // Refusing after discard keeps the count from rising once the cleanup may already have
            // run.
            if (_disposed)
                return false;
            _running++;
            return true;
        }
    }

    /// <summary>Closes the scope; the last scope to leave a discarded latch runs the cleanup.</summary>
    public void Exit() {
        lock (_gate) {
            _running--;
            if (!CleanupDue())
                return;
        }
        // The cleanup runs outside the lock, so closing the transaction never holds the gate
        // against other threads' TryEnter or Exit.
        _cleanup();
    }

    /// <summary>The verb is leaving: nothing may enter a scope from here on, and the cleanup runs
    /// right away if no scope is open. A scope still open runs it when it leaves.</summary>
    public void Dispose() {
        lock (_gate) {
            // A repeated Dispose is harmless: _cleaned still limits the cleanup to one run.
            _disposed = true;
            if (!CleanupDue())
                return;
        }
        _cleanup();
    }

    /// <summary>Whether the cleanup is due now: the latch is discarded, no scope is open and the
    /// cleanup has not run yet. Answers <c>true</c> at most once.</summary>
    private bool CleanupDue() {
        if (!_disposed || _running > 0 || _cleaned)
            return false;
        // Setting _cleaned under the gate is what lets Exit and Dispose race and still run the
        // cleanup exactly once.
        _cleaned = true;
        return true;
    }
}
