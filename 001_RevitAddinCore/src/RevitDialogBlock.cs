namespace RevitAddin.Core;

/// <summary>
/// Revit was waiting on one dialog for a while: which dialog, when it was
/// shown, how long it held the thread and what was pending at the time.
/// </summary>
public sealed record RevitDialogBlock(string DialogId,
                                      TimeSpan ShownAt,
                                      TimeSpan Blocked,
                                      int PendingAtShow,
                                      bool ShownDuringPass = false,
                                      bool NoticeRaised = false)
{
    /// <summary>True when changes were pending as the dialog was shown and
    /// the dialog was not raised by a pass of its own.</summary>
    public bool DelayedThePassThatClosedIt =>
        PendingAtShow > 0 && !ShownDuringPass;
}
