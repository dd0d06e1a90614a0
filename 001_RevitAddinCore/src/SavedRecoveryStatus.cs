namespace RevitAddin.Core;

public enum SavedRecoveryStatus
{
    Hold,
    Ready,
    Pending,
    Delayed,
}
