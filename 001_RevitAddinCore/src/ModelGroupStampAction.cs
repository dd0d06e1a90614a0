/*
 * Four stamp actions; LeaveHumanEdit is an alias of PreserveHumanValue, not a fifth.
 */
namespace RevitAddin.Core;

public enum ModelGroupStampAction
{
    None,
    Clear,
    PreserveHumanValue,
    Write,
    LeaveHumanEdit = PreserveHumanValue,
}
