namespace RevitAddin.Core;

public enum MullionSlot
{
    VerticalInterior,
    VerticalBorder1,
    VerticalBorder2,
    HorizontalInterior,
    HorizontalBorder1,
    Vertical,
    Horizontal,
    VerticalEnd,
    HorizontalEnd,
    VerticalJunction,
    HorizontalJunction,
    EndOne,
    North,
    South,
    East,
    West,
    Bottom,
    Top,
}
