namespace RevitAddin.Core;

/// <summary>The pace of the changes the add-in makes in Revit, as the ribbon's Pace selector names them.</summary>
public enum UpdatePace
{
    Slow,
    Balanced,
    Fast,
    ChatOnly,
}
