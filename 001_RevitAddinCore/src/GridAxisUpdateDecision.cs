namespace RevitAddin.Core;

public enum GridAxisUpdateDecision
{
    NotComparable,
    Unchanged,
    HostOwnsIt,
    Write,
    NoEdit,
    Frozen,
}
