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
    TypeLabelMissing,
    DeclinedKindMismatch,
    DeclinedOperationMismatch,
    Retype,
    StampStale,
    AuthoredMissing,
    AlreadyCorrect,
    PlacedTagMissing,
}
