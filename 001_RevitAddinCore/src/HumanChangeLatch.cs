using System.Threading;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Records whether a human changed the document. A change is recorded at any time, captured at
/// the start of a lap, and taken when the lap completes. A discarded lap hands its capture back
/// to the next one.
/// </summary>
public sealed class HumanChangeLatch
{
    private int _recorded;
    private bool _captured;

    /// <summary>A human document change is known to have happened.</summary>
    public void Record() => Interlocked.Exchange(ref _recorded, 1);

    /// <summary>A lap starts: a recorded change moves into this lap's capture.</summary>
    public void CaptureAtLapStart()
    {
        // The read and the clear are one atomic step. A Record racing the lap start therefore
        // lands in this lap or the next, and is never lost.
        if (Interlocked.Exchange(ref _recorded, 0) == 1)
            _captured = true;
    }

    /// <summary>
    /// The lap was discarded: what it captured is recorded again, so that the next lap takes it.
    /// </summary>
    public void ReleaseDiscardedLap()
    {
        if (_captured)
        {
            _captured = false;
            // Re-recording merges with any change recorded since. Both become one pending flag.
            Record();
        }
    }

    /// <summary>The lap completed: returns whether it captured a human change, and clears it.</summary>
    public bool TakeCompletedLap()
    {
        // A second take without a new capture returns false.
        var captured = _captured;
        _captured = false;
        return captured;
    }
}

/// <summary>
/// A human edit's conclusion, with its model receipt and, optionally, the applied event.
/// </summary>
public sealed record HumanEditConclusion(
    SendConclusion Conclusion, ModelReceipt Receipt, EventApplied? Applied = null);
