namespace RevitAddin.Core;

public enum MullionShape
{
    Rectangular,
    Profile,
    Circular,
    TrapezoidCorner,
    QuadCorner,
    LCorner,
    VCorner,
    L,
    V,
    Rectangle,
    Outline,
}
