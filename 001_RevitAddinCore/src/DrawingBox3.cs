/*
 * Immutable three-dimensional box given by minimum and maximum X, Y and Z.
 */
namespace RevitAddin.Core;

public sealed record DrawingBox3(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ);
