namespace RevitAddin.Core;

public enum ReadReach
{
    ItselfAndItsSketchOwner,
    Every,
    Itself,
    Unknown,
    Host,
}
