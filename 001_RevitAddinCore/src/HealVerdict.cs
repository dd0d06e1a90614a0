/*
 * Heal verdicts: four kinds of retire, three kinds of keep, and Heal.
 */
namespace RevitAddin.Core;

public enum HealVerdict
{
    RetireInvalid,
    RetireHealed,
    RetireHumanEdited,
    RetireUnauthored,
    Keep,
    KeepKindMismatch,
    KeepOperationMismatch,
    Heal,
}
