namespace RevitAddin.Core;

public enum ReconcileSweepHoldState
{
    None,
    On,
    OnWaitingForDrain,
    Stalled = OnWaitingForDrain,
}
