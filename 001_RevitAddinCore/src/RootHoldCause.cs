namespace RevitAddin.Core;

public enum RootHoldCause
{
    LevelHeld,
    HeldOut,
    KeptInPlace,
    RefusedByRevit,
    NotApplied,
    HeldForAPerson,
}
