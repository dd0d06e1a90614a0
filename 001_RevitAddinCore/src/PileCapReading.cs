namespace RevitAddin.Core;

public enum PileCapReading
{
    NotBound,
    NotAFamilyInstance,
    Placed,
    Unresolved,
    Bound,
    NotAFamily,
}
