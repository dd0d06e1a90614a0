// Stand-in for the product UI library (UIComponents): a point cloud as a project source lists it.
using System.Numerics;

namespace UIComponents;

public class PointCloudModel
{
    public string Name { get; set; } = "";
    /// <summary>The source's own id of the cloud, when it has one besides the name.</summary>
    public string? InternalName { get; set; }
    /// <summary>Where the source keeps it (for the text-file sources: the file).</summary>
    public string DataPath { get; set; } = "";
    /// <summary>Lower corner of the data, metres.</summary>
    public Vec3 Origin { get; set; }
    /// <summary>Size of the data box, metres.</summary>
    public Vec3 Length { get; set; }
    public Matrix4x4 TrafoLocalToProject { get; set; } = Matrix4x4.Identity;
    public Matrix4x4 TrafoLocalToGlobal { get; set; } = Matrix4x4.Identity;
    public List<PanoramaImage> PanoramaImages { get; } = new();
}
