namespace RevitAddin.Core;

public enum PinReconcileVerdict
{
    Skip,
    Contradiction,
    Target,
    Unproven = Contradiction,
}
