namespace RevitAddin.Core;

/// <summary>
/// A shading color as a whole value: its red, green and blue channels, each 0–255.
/// </summary>
public readonly record struct MaterialColor(byte Red, byte Green, byte Blue);
