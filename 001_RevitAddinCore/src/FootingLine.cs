using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// One footing's centreline.
/// </summary>
/// <param name="StartXMeters">The X coordinate of the start, in metres.</param>
/// <param name="StartYMeters">The Y coordinate of the start, in metres.</param>
/// <param name="StartZMeters">The Z coordinate of the start, in metres.</param>
/// <param name="EndXMeters">The X coordinate of the end, in metres.</param>
/// <param name="EndYMeters">The Y coordinate of the end, in metres.</param>
/// <param name="EndZMeters">The Z coordinate of the end, in metres.</param>
public readonly record struct FootingLine(
    double StartXMeters,
    double StartYMeters,
    double StartZMeters,
    double EndXMeters,
    double EndYMeters,
    double EndZMeters);
