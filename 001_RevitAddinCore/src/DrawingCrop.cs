/*
 * Rectangular min/max crop with optional Near and Far values that default to null.
 */
namespace RevitAddin.Core;

public sealed record DrawingCrop(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    double? Near = null,
    double? Far = null);
