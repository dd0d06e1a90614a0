namespace RevitAddin.Core;

public enum IdentityStampOutcome
{
    NotCommitted,
    Stamped,
    NothingToStamp,
    Failed,
    Committed,
    DocumentRefused,
    Written,
    Absent,
    Applied,
}
