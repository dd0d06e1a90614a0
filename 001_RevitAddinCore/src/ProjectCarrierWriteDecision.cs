namespace RevitAddin.Core;

public enum ProjectCarrierWriteDecision
{
    NothingToDo,
    CannotClear,
    HostOwnsIt,
    Write,
    Unchanged,
    Absorb,
}
