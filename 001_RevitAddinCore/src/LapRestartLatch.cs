namespace RevitAddin.Core;

/// <summary>
/// Owes the geometry lap a restart for a command that committed while one was in progress.
/// </summary>
public sealed class LapRestartLatch
{
    /// <summary>
    /// Request may come from another thread than the one checking the latch.
    /// </summary>
    private volatile bool _owed;

    /// <summary>Remembers that an idle-edge lap is owed after this one.</summary>
    public void Request() => _owed = true;

    /// <summary>
    /// Decides whether a change batch may start the post-edit geometry lap, consuming any
    /// restart request when it does.
    /// </summary>
    /// <param name="lapInFlight">True while an idle-edge lap is already queued or running.</param>
    /// <returns>True when the lap should start now; false when a lap is already in flight.</returns>
    public bool StartsFreshLap(bool lapInFlight)
    {
        // The owed flag is kept here so the lap already in flight can claim it through
        // OwesAnotherLap.
        if (lapInFlight)
        {
            return false;
        }

        // A lap that starts now already covers any committed change, so a pending restart is
        // discarded.
        _owed = false;
        return true;
    }

    /// <summary>
    /// True when a restart was owed, consuming it: the caller plans one more lap.
    /// </summary>
    public bool OwesAnotherLap()
    {
        var owed = _owed;
        _owed = false;
        return owed;
    }
}
