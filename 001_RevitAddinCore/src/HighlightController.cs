namespace RevitAddin.Core;

/// <summary>
/// State for the elevation highlight, kept free of Revit references so the
/// policy is unit-testable.
/// </summary>
public sealed class HighlightController
{
    /// <summary>
    /// One lock guards both the mode and the changed set, so every member takes it.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<long> _changedSinceUserInput = [];
    private HighlightMode _mode;

    /// <summary>
    /// Reads the current mode.
    /// </summary>
    public HighlightMode Mode
    {
        get { lock (_gate) return _mode; }
    }

    /// <summary>
    /// Records <paramref name="mode" /> as the current mode and returns it.
    /// </summary>
    public HighlightMode SetMode(HighlightMode mode)
    {
        lock (_gate)
        {
            _mode = mode;
            return _mode;
        }
    }

    /// <summary>
    /// The focused document changed: the changed set is cleared.
    /// </summary>
    public void OnDocumentSwitched()
    {
        lock (_gate)
        {
            // Only the changed set clears; the mode carries over to the new document.
            _changedSinceUserInput.Clear();
        }
    }

    /// <summary>
    /// Record of every mutation the reconcile layer applied since the last
    /// <see cref="ClearOnUserInput" />: <c>Created/Updated/Recreated</c> join
    /// the changed set, <c>Deleted</c> leaves it.
    /// </summary>
    public void RecordApplied(long elementId, ApplyOp op)
    {
        lock (_gate)
        {
            switch (op)
            {
                case ApplyOp.Created:
                case ApplyOp.Updated:
                case ApplyOp.Recreated:
                    // Repeated changes to one id keep a single entry.
                    _changedSinceUserInput.Add(elementId);
                    break;
                // A deleted id leaves the set so it is not highlighted; removing an id not in the
                // set does nothing. Other ops leave the set unchanged.
                case ApplyOp.Deleted:
                    _changedSinceUserInput.Remove(elementId);
                    break;
            }
        }
    }

    /// <summary>
    /// A user input ends the current batch, so the changed set is cleared.
    /// </summary>
    public void ClearOnUserInput()
    {
        lock (_gate)
        {
            _changedSinceUserInput.Clear();
        }
    }

    /// <summary>
    /// The element IDs to highlight: every managed element for
    /// <see cref="HighlightMode.Managed" />, the changed set for
    /// <see cref="HighlightMode.LatestChanges" />, nothing for
    /// <see cref="HighlightMode.Off" />. Both the mode read and the pull happen
    /// under one lock so a mode change cannot land between them.
    /// </summary>
    public IReadOnlyCollection<long> CurrentSet(Func<IReadOnlyCollection<long>> managedIds)
    {
        ArgumentNullException.ThrowIfNull(managedIds);
        lock (_gate)
        {
            // The managedIds delegate runs while the lock is held, so slow work there blocks the
            // other members. LatestChanges returns a copy, so later records do not change a
            // returned set.
            return _mode switch
            {
                HighlightMode.Managed => managedIds(),
                HighlightMode.LatestChanges => [.. _changedSinceUserInput],
                _ => [],
            };
        }
    }
}
