// Stand-in for the native point-cloud library (PointStreamCLI): a rotation stored as a unit quaternion.
namespace CLI;

public struct Orientation
{
    public double X, Y, Z, W;

    public Orientation(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }

    public static Orientation Identity => new(0, 0, 0, 1);

    public System.Numerics.Quaternion ToQuaternion() => new((float)X, (float)Y, (float)Z, (float)W);
}
