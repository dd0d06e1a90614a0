namespace RevitAddin.Core;

/// <summary>
/// A rectangle on a wall: the chord stations where it starts and ends, and its bottom and top.
/// </summary>
public readonly record struct WallFaceRect(double StartStation, double EndStation, double Bottom, double Top);
