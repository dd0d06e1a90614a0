// Stand-in for Revit's API (Autodesk.Revit.DB.PointClouds): the engines the host knows by identifier.
namespace Autodesk.Revit.DB.PointClouds;

public static partial class PointCloudEngineRegistry
{
    private static readonly Dictionary<string, (IPointCloudEngine Engine, bool FileBased)> s_engines = new(StringComparer.OrdinalIgnoreCase);

    public static void RegisterPointCloudEngine(string identifier, IPointCloudEngine engine, bool isFileBased)
    {
        if (string.IsNullOrEmpty(identifier)) throw new Autodesk.Revit.Exceptions.ArgumentException("An engine needs an identifier.");
        if (s_engines.ContainsKey(identifier)) throw new Autodesk.Revit.Exceptions.ArgumentException($"Engine '{identifier}' is already registered.");
        s_engines[identifier] = (engine ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(engine)), isFileBased);
    }

    public static void UnregisterPointCloudEngine(string identifier)
    {
        if (s_engines.Remove(identifier, out var entry)) entry.Engine.Free();
    }

    public static IList<string> GetSupportedEngines() => s_engines.Keys.ToList();

    internal static IPointCloudEngine? GetEngine(string identifier) => s_engines.TryGetValue(identifier, out var e) ? e.Engine : null;
}
