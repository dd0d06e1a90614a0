namespace RevitAddin.Core;

/// <summary>
/// A drawable area in pixels.
/// </summary>
public readonly record struct PixelSize(int Width, int Height);
