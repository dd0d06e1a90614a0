namespace RevitAddin.Core;

public enum MullionSlot
{
    VerticalInterior,
    VerticalBorder1,
    VerticalBorder2,
    HorizontalInterior,
    HorizontalBorder1,
}
