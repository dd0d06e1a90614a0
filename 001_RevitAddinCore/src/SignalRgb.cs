namespace RevitAddin.Core;

/// <summary>An sRGB colour of an operation signal (pause, stop, accent), one byte per channel.</summary>
public readonly record struct SignalRgb(byte R, byte G, byte B);
