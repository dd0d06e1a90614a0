// Stand-in for the native point-cloud library (PointStreamCLI): a panoramic image and where it was taken (metres).
namespace CLI;

public class PanoramaLoader
{
    public string ImagePath { get; }
    public Vector3 Position { get; }
    public Orientation Rotation { get; }

    public PanoramaLoader(string imagePath, Vector3 position, Orientation rotation)
    {
        ImagePath = imagePath;
        Position = position;
        Rotation = rotation;
    }
}

/// <summary>A rotation stored as a unit quaternion.</summary>
public struct Orientation
{
    public double X, Y, Z, W;

    public Orientation(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }

    public static Orientation Identity => new(0, 0, 0, 1);

    public System.Numerics.Quaternion ToQuaternion() => new((float)X, (float)Y, (float)Z, (float)W);
}
