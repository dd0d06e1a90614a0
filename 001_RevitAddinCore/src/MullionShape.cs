/*
 * Seven mullion shapes; L, V, Rectangle and Outline are aliases sharing existing values.
 */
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
    L = LCorner,
    V = VCorner,
    Rectangle = Rectangular,
    Outline = Profile,
}
