// Stand-in for the product UI library (UIComponents.ProjectSources): the configured sources and their paths.
using UIComponents.ProjectSources.NavVis;
using UIComponents.ProjectSources.Projekt;

namespace UIComponents.ProjectSources;

public static class ProjectSourcesManager
{
    public static List<ProjectSource> Sources { get; } = new() { new ProjektSource(), new NavVisSource() };

    public static string ConstructPath(PointCloudModel model, ProjectSource source) => source.ConstructPath(model);

    /// <summary>Splits a stored path into source, project (folder or host) and point cloud name.</summary>
    public static void DecomposePath(string path, ref string sourceName, ref string projektName, ref string pointCloudName)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
        {
            sourceName = "NavVis";
            projektName = uri.Host;
            pointCloudName = Path.GetFileNameWithoutExtension(uri.AbsolutePath);
            return;
        }
        sourceName = "Projekt";
        projektName = Path.GetFileName(Path.GetDirectoryName(path) ?? "") ?? "";
        pointCloudName = Path.GetFileNameWithoutExtension(path);
    }
}
