namespace RevitAddin.Core;

public enum MullionSlot
{
    VerticalInterior,
    VerticalBorder1,
    VerticalBorder2,
    HorizontalInterior,
    HorizontalBorder1,
    HorizontalBorder2,
    // The corner probe's slot: the vertical border at its first wall's end, where the design states a corner.
    EndOne = VerticalBorder2,
    // Native preservation's names, by the mullions it counts for each: the horizontal lines' segments,
    // the vertical lines' segments, the horizontal borders (vertical lines + 1), the vertical borders (horizontal lines + 1).
    North = HorizontalInterior,
    West = VerticalInterior,
    South = HorizontalBorder1,
    East = HorizontalBorder2,
    Bottom = VerticalBorder1,
    Top = VerticalBorder2,
}
