namespace RevitAddin.Core;

public enum ReverseReconcileReason
{
    General,
    HandledHeldFields,
    KeptByAVeto,
    ElementsChanged,
}
