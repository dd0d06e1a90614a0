// Stand-in for the product UI library (UIComponents): one point cloud the insert dialog chose.
using UIComponents.ProjectSources;

namespace UIComponents;

public class InsertResultType
{
    public PointCloudModel PointCloud { get; set; } = null!;
    public ProjectSource Source { get; set; } = null!;
    public InsertMode Mode { get; set; } = InsertMode.Project;
    public bool UseSpatialReference { get; set; }
}
