namespace RevitAddin.Core;

/// <summary>
/// The domain decision of whether the committer's sweep needs another pass before the owned
/// identity set counts as covered.
/// </summary>
public static class PinSweepArming
{
    /// <summary>
    /// True while a document is open and either the desired map is unsynced, the lap has not
    /// reached the settled pass, or the covered version differs from the owned set's version.
    /// </summary>
    public static bool NeedsAnotherPass(
        bool documentOpen, bool desiredMapUnsynced, int lapPosition,
        long ownedSetVersion, long? coveredOwnedSetVersion)
    {
        // With no document open no pass is needed, whatever the other inputs say.
        if (!documentOpen)
            return false;
        // A null covered version never equals the owned version, so a set that has never been
        // covered always asks for a pass.
        return desiredMapUnsynced || lapPosition > 0 || coveredOwnedSetVersion != ownedSetVersion;
    }
}
