using Xunit;

namespace RevitAddin.Tests.Loader;

/// <summary>Tests that change the process environment the loader reads run one at a time.</summary>
[CollectionDefinition(nameof(LoaderEnvironment), DisableParallelization = true)]
public class LoaderEnvironment;

/// <summary>
/// Points the local application data folder (XDG_DATA_HOME here) at a fresh folder while in use,
/// so the loader's log lands where the test reads it; puts the environment back when done.
/// </summary>
public sealed class LocalApplicationData : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    // LoaderApp hands its resolved variant on through the environment; it is put back afterwards.
    private readonly string? _variant = Environment.GetEnvironmentVariable("FENNORA_ADDIN_VARIANT");

    public LocalApplicationData()
    {
        Root = Directory.CreateTempSubdirectory("loader-home-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public string Root { get; }

    public string Logs => Path.Combine(Root, "FennoRa", "revit-addin", "logs");

    public string ReadLog() => File.ReadAllText(Assert.Single(Directory.GetFiles(Logs, "revit-addin-*.log")));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Environment.SetEnvironmentVariable("FENNORA_ADDIN_VARIANT", _variant);
        Directory.Delete(Root, recursive: true);
    }
}
