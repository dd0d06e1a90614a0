/*
 * Four settlements; NotCurrent, HeldOutElements and HeldOutStep alias NothingToPark,
 * ElementRefused and StepHeld.
 */
namespace RevitAddin.Core;

public enum FailedPassSettlement
{
    ElementRefused,
    StepHeld,
    NothingToPark,
    Parked,
    NotCurrent = NothingToPark,
    HeldOutElements = ElementRefused,
    HeldOutStep = StepHeld,
}
