namespace RevitAddin.Core;

/// <summary>
/// Whether a minted type carries a width and/or a height parameter with a real reading.
/// </summary>
public readonly record struct MintedDimensions(bool HasWidth, bool HasHeight);
