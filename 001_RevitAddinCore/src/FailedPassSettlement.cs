namespace RevitAddin.Core;

public enum FailedPassSettlement
{
    ElementRefused,
    StepHeld,
    NothingToPark,
    Parked,
    NotCurrent,
    HeldOutElements,
    HeldOutStep,
}
