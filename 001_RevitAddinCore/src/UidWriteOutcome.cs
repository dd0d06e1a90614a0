namespace RevitAddin.Core;

public enum UidWriteOutcome
{
    RolledBack,
    Committed,
    DocumentRefused,
    NotCommitted,
    Refused,
    Written,
}
