/*
 * Twelve mullion parameters numbered 0 to 11 in declared order; reordering renumbers them.
 */
namespace RevitAddin.Core;

public enum MullionParameter
{
    WidthSide1,
    WidthSide2,
    Thickness,
    Leg1,
    Leg2,
    Radius,
    CenterWidth,
    Depth1,
    Depth2,
    CornerThickness,
    Offset,
    Depth,
}
