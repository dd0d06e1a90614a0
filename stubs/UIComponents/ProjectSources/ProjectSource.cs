// Stand-in for the product UI library (UIComponents.ProjectSources): where point clouds come from.
namespace UIComponents.ProjectSources;

public abstract class ProjectSource
{
    public abstract string Name { get; }

    /// <summary>The path under which the add-in stores the cloud (readable again by Open).</summary>
    public abstract string ConstructPath(PointCloudModel model);

    /// <summary>The cloud at that path, or null when this source does not know it or it is gone.</summary>
    public abstract PointCloudModel? Open(string path);

    /// <summary>Where the native reader finds the cloud's points.</summary>
    public abstract CLI.Location GetLocationObject(PointCloudModel model);
}
