namespace RevitAddin.Core;

public enum ReadReach
{
    ItselfAndItsSketchOwner,
    Every,
    Itself,
    // The audit's names: a reach it cannot confine (the whole read cache goes), and a sketch
    // host's reach to its owner.
    Unknown = Every,
    Host = ItselfAndItsSketchOwner,
}
