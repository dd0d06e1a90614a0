namespace RevitAddin;

/// <summary>How a forward-apply pass ended.</summary>
public enum PassExit
{
    Unknown,
    Completed,
    Yielded,
    Superseded,
    Declined,
    Reconciling,
    HeldForSave,
    HeldForSweep,
    HeldIncomplete,
    AwaitingProjectConnection,
}
