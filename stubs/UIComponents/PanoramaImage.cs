// Stand-in for the product UI library (UIComponents): a panoramic image of a point cloud and where it was taken.
namespace UIComponents;

public class PanoramaImage
{
    public string Path { get; set; } = "";
    /// <summary>Camera position, metres, in the point cloud's coordinates.</summary>
    public Vec3 Position { get; set; }
    /// <summary>Camera rotation as a quaternion (x, y, z, w).</summary>
    public double[] Rotation { get; set; } = { 0, 0, 0, 1 };
}
