namespace RevitAddin.Core;

/// <summary>
/// What a pass may drop once its budget has run out.
///
/// The sweep pauses only after the deadline has passed and at least one slice
/// has finished this pass, so a pass always makes progress.
///
/// The writes yield only after the deadline has passed and this pass has
/// already reconciled.
/// </summary>
public static class PassProgress
{
    /// <summary>
    /// With no slice finished yet, the sweep runs past the deadline, so every pass makes progress.
    /// </summary>
    public static bool PauseSweep(bool deadlineExpired, int slicesThisPass) =>
        deadlineExpired && slicesThisPass > 0;

    /// <summary>
    /// Writes are never skipped before this pass has reconciled.
    /// </summary>
    public static bool YieldBeforeWrites(bool deadlineExpired, bool reconciledThisPass) =>
        deadlineExpired && reconciledThisPass;
}
