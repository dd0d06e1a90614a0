/*
 * Identity stamp outcomes: four distinct values that five more names alias, with NotCommitted as
 * zero.
 */
namespace RevitAddin.Core;

public enum IdentityStampOutcome
{
    NotCommitted,
    Stamped,
    NothingToStamp,
    Failed,
    Written = Stamped,
    Committed = Stamped,
    Applied = Stamped,
    DocumentRefused = NotCommitted,
    Absent = NothingToStamp,
}
