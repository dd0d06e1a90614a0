/*
 * Five outcomes of one opening apply attempt; Committed is zero, the default.
 */
namespace RevitAddin.Core;

public enum OpeningApplyAttemptResult
{
    Committed,
    RolledBack,
    CreateSucceeded,
    Failed,
    Threw,
}
