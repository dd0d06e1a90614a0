namespace RevitAddin.Core;

public enum OpeningApplyAttemptResult
{
    Committed,
    RolledBack,
}
