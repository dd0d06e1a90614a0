namespace RevitAddin.Core;

public enum OpeningApplyState
{
    RolledBackExhausted,
    Committed,
    Succeeded,
    Failed,
}
