// Stand-in for the product UI library (UIComponents): resolves a stored point cloud path to its model and source.
// The interactive variants would ask the user to locate a missing cloud; the stand-in has no user to ask.
using UIComponents.ProjectSources;

namespace UIComponents;

public static class ModelDataInteractive
{
    public static (PointCloudModel? model, ProjectSource? source, string? identifier) Get(string path)
    {
        foreach (var source in ProjectSourcesManager.Sources)
        {
            var model = source.Open(path);
            if (model != null) return (model, source, path);
        }
        return (null, null, null);
    }

    public static (PointCloudModel? model, ProjectSource? source, string? identifier) Get(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            var found = Get(path);
            if (found.model != null) return found;
        }
        return (null, null, null);
    }

    public static (PointCloudModel? model, ProjectSource? source, string? identifier) GetInteractive(string pointCloudName, string path) => Get(path);

    public static (PointCloudModel? model, ProjectSource? source, string? identifier) GetInteractive(string pointCloudName, IEnumerable<string> paths) => Get(paths);
}
