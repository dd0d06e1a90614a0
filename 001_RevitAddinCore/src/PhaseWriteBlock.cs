namespace RevitAddin.Core;

public enum PhaseWriteBlock
{
    None,
    NotOwned,
    HeldForPerson,
    RevitRefuses,
    ThreeWayMismatch,
}
