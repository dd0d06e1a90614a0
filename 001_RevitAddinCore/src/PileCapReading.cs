namespace RevitAddin.Core;

public enum PileCapReading
{
    NotBound,
    NotAFamilyInstance,
    Placed,
    Unresolved = NotBound,
    Bound = Placed,
    NotAFamily = NotAFamilyInstance,
}
