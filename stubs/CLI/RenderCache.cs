// Stand-in for the native point-cloud library (PointStreamCLI): the cache of loaded point data, shared by the clouds.
namespace CLI;

public class RenderCache : IDisposable
{
    private readonly Dictionary<string, CloudData> _loaded = new(StringComparer.OrdinalIgnoreCase);
    public bool IsDisposed { get; private set; }

    internal CloudData Load(string path)
    {
        if (IsDisposed) throw new ObjectDisposedException(nameof(RenderCache));
        lock (_loaded)
        {
            if (!_loaded.TryGetValue(path, out var data))
                _loaded[path] = data = CloudData.Read(path);
            return data;
        }
    }

    public void Dispose()
    {
        lock (_loaded) _loaded.Clear();
        IsDisposed = true;
    }
}

internal sealed class CloudData
{
    public List<Vector3> Points { get; } = new();
    public List<int> Colors { get; } = new();

    public static CloudData Read(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("point file not found", path);
        var data = new CloudData();
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var parts = line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) continue;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            data.Points.Add(new Vector3(double.Parse(parts[0], ci), double.Parse(parts[1], ci), double.Parse(parts[2], ci)));
            int color = 0xFFFFFF;
            if (parts.Length >= 6)
                color = (int.Parse(parts[3], ci) << 16) | (int.Parse(parts[4], ci) << 8) | int.Parse(parts[5], ci);
            data.Colors.Add(color);
        }
        return data;
    }
}
