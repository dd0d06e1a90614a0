namespace RevitAddin.Core;

/// <summary>
/// Times how long the interactive Revit API thread waits on any one dialog, by
/// id. Only the hooks below say when a dialog is shown or the thread is back,
/// which is why this keys on dialog ids rather than on the dialog itself.
/// </summary>
public sealed partial class RevitDialogBlockWatch
{
    /// <summary>The name used when Revit announces a dialog by a bare
    /// numeric id. <see cref="Named"/> yields it.</summary>
    public const string UnnamedDialogId = "(a dialog Revit gave no id)";

    /// <summary>How long a dialog may stay open before a notice is
    /// raised for it.</summary>
    public static readonly TimeSpan NoticeThreshold = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The one dialog the interactive thread is waiting on, as far as the watch
    /// can tell from the hooks alone. While it is open, a further announcement,
    /// under any id, leaves it as it is.
    /// </summary>
    private sealed record OpenDialog(
        string DialogId,
        TimeSpan ShownAt,
        int Pending,
        bool DuringPass,
        string? Message,
        int? NoticeCount = null);

    /// <summary>
    /// Every read and write of _open and _passRunning happens under this lock, so a hook on one
    /// thread and a notice poll on another see one consistent state.
    /// </summary>
    private readonly object _gate = new();
    private readonly IClock _clock;
    private OpenDialog? _open;
    private bool _passRunning;

    public RevitDialogBlockWatch(IClock clock) =>
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    /// <summary>The dialog the interactive thread is waiting on right now, or
    /// null when none is.</summary>
    public string? BlockingDialogId { get { lock (_gate) return _open?.DialogId; } }

    /// <summary>Revit announced a dialog. <paramref name="message"/> is what
    /// the event's own arguments may or may not give and is never guessed at
    /// here.</summary>
    public void Shown(string dialogId, int pendingChanges, string? message = null)
    {
        ArgumentNullException.ThrowIfNull(dialogId);

        lock (_gate)
        {
            // A second announcement neither restarts the clock nor replaces
            // the message the first one brought: the wait on the interactive
            // thread is one wait, counted from whenever it began.
            if (_open is null)
            {
                // The pass flag is captured at show time, so whether a dialog counts as the pass's
                // own is fixed when it appears.
                _open = new OpenDialog(Named(dialogId), _clock.Now, pendingChanges,
                                       _passRunning, DialogText.OneLine(message));
            }
        }
    }

    /// <summary>
    /// The <see cref="UnnamedDialogId"/> for an id made of digits alone, and
    /// the id itself otherwise.
    /// </summary>
    /// <remarks>
    /// A decimal id tells a user nothing, so announcing it says the same thing
    /// as announcing nothing at all.
    /// </remarks>
    public static string Named(string dialogId)
    {
        ArgumentNullException.ThrowIfNull(dialogId);
        // All is true on an empty sequence, so an empty id is also reported as UnnamedDialogId.
        return dialogId.All(char.IsAsciiDigit) ? UnnamedDialogId : dialogId;
    }

    /// <summary>
    /// Publish a notice for a dialog that has been open at least
    /// <paramref name="threshold"/>, unless it was shown during a pass.
    /// A notice goes out again only when the queued count changes; once
    /// nothing is queued any more, null is published.
    /// </summary>
    public void UpdateNotice(TimeSpan threshold, int queuedNow, Action<RevitDialogBlockNotice?> publish)
    {
        ArgumentNullException.ThrowIfNull(publish);

        lock (_gate)
        {
            var open = _open;
            // A dialog raised during a pass never gets a notice, and the threshold is measured
            // from the first announcement.
            if (open is null || open.DuringPass || _clock.Now - open.ShownAt < threshold)
            {
                return;
            }

            // A count of zero or below becomes null. Calls with 3, 3, 5, 0, 0 publish a notice for
            // 3, nothing, a notice for 5, null, then nothing. A dialog with nothing queued from
            // the start publishes nothing, since NoticeCount also starts null.
            var queued = queuedNow > 0 ? queuedNow : (int?)null;
            if (queued == open.NoticeCount)
            {
                return;
            }

            // The new count is recorded before publish runs, still under the lock. If publish
            // throws, the same count is not sent again.
            _open = open with { NoticeCount = queued };
            publish(queued is { } count
                ? new RevitDialogBlockNotice(
                    open.DialogId,
                    count,
                    open.Message)
                : null);
        }
    }

    /// <summary>
    /// Closes the open dialog, if any, and reports how long it blocked the interactive thread.
    /// Callers hold <see cref="_gate"/>.
    /// </summary>
    private RevitDialogBlock? CloseOpen()
    {
        var open = _open;
        if (open is null)
        {
            return null;
        }

        _open = null;
        return new RevitDialogBlock(open.DialogId, open.ShownAt, _clock.Now - open.ShownAt,
            open.Pending, open.DuringPass, open.NoticeCount is not null);
    }

    /// <summary>The interactive thread came back from the API; the open
    /// dialog, if any, is closed.</summary>
    public RevitDialogBlock? ApiThreadReturned()
    {
        lock (_gate)
        {
            return CloseOpen();
        }
    }

    /// <summary>
    /// An apply pass begins. A dialog shown from here on is the pass's own.
    /// </summary>
    public RevitDialogBlock? PassStarted()
    {
        lock (_gate)
        {
            // A dialog put up between runs is the user's to be woken for.
            var block = CloseOpen();
            // The waiting dialog is closed before the flag is set, so it is not treated as shown
            // during the pass.
            _passRunning = true;
            return block;
        }
    }

    /// <summary>The apply pass is over; a dialog opened from here on is a
    /// wait on the user once more.</summary>
    public RevitDialogBlock? PassEnded()
    {
        lock (_gate)
        {
            // The flag is cleared first, and any dialog shown during the pass is closed at its
            // end.
            _passRunning = false;
            return CloseOpen();
        }
    }
}
