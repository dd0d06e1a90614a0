// Stand-in for the product UI library (UIComponents.ProjectSources.NavVis): point clouds published on a web server
// (NavVis IVION or a public folder), addressed as "http(s)://.../<name>.txt". The data is downloaded once into a
// local cache folder; nothing but the configured server is asked.
namespace UIComponents.ProjectSources.NavVis;

public class NavVisSource : ProjectSource
{
    private static readonly HttpClient s_http = new();

    public static string CacheFolder { get; set; } = Path.Combine(Path.GetTempPath(), "UIComponents", "url-cache");

    public override string Name => "NavVis";

    public override string ConstructPath(PointCloudModel model) => model.DataPath;

    public override PointCloudModel? Open(string path)
    {
        if (!Uri.TryCreate(path, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            return null;
        var local = LocalCopy(uri, CancellationToken.None).GetAwaiter().GetResult();
        var model = local == null ? null : PointFile.Read(local);
        if (model != null) model.DataPath = path;
        return model;
    }

    public override CLI.Location GetLocationObject(PointCloudModel model)
    {
        var local = LocalCopy(new Uri(model.DataPath), CancellationToken.None).GetAwaiter().GetResult();
        return new CLI.Location(local ?? model.DataPath);
    }

    internal static async Task<string?> LocalCopy(Uri uri, CancellationToken token)
    {
        Directory.CreateDirectory(CacheFolder);
        var name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
        var local = Path.Combine(CacheFolder, name + ".txt");
        if (File.Exists(local)) return local;
        using var response = await s_http.GetAsync(uri, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        await File.WriteAllBytesAsync(local, bytes, token).ConfigureAwait(false);
        return local;
    }
}
