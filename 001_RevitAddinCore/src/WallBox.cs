/*
 * Holds an axis-aligned box in metres and tests whether two boxes overlap, counting shared faces
 * as touching.
 */
namespace RevitAddin.Core;

/// An axis-aligned box in metres.
public sealed record WallBox(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
{
    public bool Touches(WallBox other) =>
        MinX <= other.MaxX && other.MinX <= MaxX
        && MinY <= other.MaxY && other.MinY <= MaxY
        && MinZ <= other.MaxZ && other.MinZ <= MaxZ;
}
