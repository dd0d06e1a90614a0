using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// Registered closers for open <c>boundary_pick</c> prompts, so `cancel_prompt` can dismiss the native dialog
/// even while it is awaiting the worker thread. `TryOpen` and `Close` serialize so a cancellation that arrives
/// just ahead of showing the dialog still closes it before it appears.
/// </summary>
public sealed class ClosablePicks
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Action> _open = new(StringComparer.Ordinal);
    private readonly HashSet<string> _closed = new(StringComparer.Ordinal);

    public bool TryOpen(string promptId, Action close)
    {
        lock (_gate)
        {
            // A cancel that arrived before the dialog opened leaves a mark. Consuming it here
            // refuses the open, so the caller must not show the dialog.
            if (_closed.Remove(promptId))
            {
                return false;
            }

            _open[promptId] = close;
            return true;
        }
    }

    public void Close(string promptId)
    {
        Action? close;
        lock (_gate)
        {
            if (!_open.Remove(promptId, out close))
            {
                // With nothing open yet, the mark makes the next TryOpen for this id refuse.
                _closed.Add(promptId);
                return;
            }
        }

        // The closer runs outside the lock so it can block or call back into this class from
        // another thread without holding the gate.
        close();
    }

    public void Finished(string promptId)
    {
        lock (_gate)
        {
            // Clearing both sets stops a late cancel mark from refusing a later prompt that reuses
            // this id.
            _open.Remove(promptId);
            _closed.Remove(promptId);
        }
    }
}
