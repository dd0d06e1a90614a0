namespace RevitAddin.Core;

public enum UpdateOutcome
{
    Applied,
    Unchanged,
    Deferred,
    Failed,
    NotOwned,
    Pinned,
    AwaitsBoundary,
    ElementMissing,
    WrongElementType,
    NeedsRecreate,
    Updated,
}
