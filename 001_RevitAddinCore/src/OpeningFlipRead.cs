namespace RevitAddin.Core;

/// <summary>Reads an opening's flip state, which is only meaningful where the opening can flip.</summary>
public static class OpeningFlipRead
{
    /// <summary>
    /// Null when the opening cannot flip, so a flipped flag there is not reported.
    /// </summary>
    public static bool? Measured(bool canFlip, bool flipped) => canFlip ? flipped : null;
}
