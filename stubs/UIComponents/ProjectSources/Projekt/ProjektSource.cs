// Stand-in for the product UI library (UIComponents.ProjectSources.Projekt): point clouds in local project folders;
// the stored path is the point file's full path. Panoramas are listed in "<file>.panos" beside it
// (one line each: image path, x y z, qx qy qz qw).
using System.Globalization;

namespace UIComponents.ProjectSources.Projekt;

public class ProjektSource : ProjectSource, IPanoramaProvider
{
    public override string Name => "Projekt";

    public override string ConstructPath(PointCloudModel model) => Path.GetFullPath(model.DataPath);

    public override PointCloudModel? Open(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains("://")) return null;
        return PointFile.Read(path);
    }

    public override CLI.Location GetLocationObject(PointCloudModel model) => new CLI.Location(model.DataPath);

    public Task FetchPanoramas(PointCloudModel pointCloud, CancellationToken cancellationToken, bool replaceExisting)
    {
        var list = pointCloud.DataPath + ".panos";
        if (replaceExisting) pointCloud.PanoramaImages.Clear();
        if (!File.Exists(list)) return Task.CompletedTask;
        foreach (var raw in File.ReadLines(list))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var p = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 8) continue;
            double D(int i) => double.Parse(p[i], CultureInfo.InvariantCulture);
            pointCloud.PanoramaImages.Add(new PanoramaImage
            {
                Path = p[0],
                Position = new Vec3(D(1), D(2), D(3)),
                Rotation = new[] { D(4), D(5), D(6), D(7) },
            });
        }
        return Task.CompletedTask;
    }
}
