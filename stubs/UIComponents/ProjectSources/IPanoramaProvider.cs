// Stand-in for the product UI library (UIComponents.ProjectSources): a source that also has panoramic images.
namespace UIComponents.ProjectSources;

public interface IPanoramaProvider
{
    Task FetchPanoramas(PointCloudModel pointCloud, CancellationToken cancellationToken, bool replaceExisting);
}
