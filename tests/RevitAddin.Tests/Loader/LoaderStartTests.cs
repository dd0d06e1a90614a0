using Autodesk.Revit.UI;
using RevitAddin.Update;
using Xunit;

namespace RevitAddin.Tests.Loader;

/// <summary>
/// The start as the host stand-in drives it: the shipped registration, LoaderApp, OnStartup,
/// quit. The log goes under a local application data folder of the test's own.
/// </summary>
[Collection(nameof(LoaderEnvironment))]
public class LoaderStartTests
{
    [Fact]
    public void The_host_starts_LoaderApp_from_the_shipped_registration_and_the_start_is_logged()
    {
        using var home = new LocalApplicationData();
        var output = new StringWriter();
        var session = new HostSession(output);

        var results = session.Start(Path.Combine(AppContext.BaseDirectory, "FennoRa.Production.addin"));
        Assert.False(session.Run("quit"));

        var log = home.ReadLog();
        Assert.Contains("Lanlafen AI loader starting (Revit 2025", log);
        Assert.Contains("[production-addin]", log);
        // The resolved variant is handed on to the rest of the process.
        Assert.Equal("prod", Environment.GetEnvironmentVariable("FENNORA_ADDIN_VARIANT"));
        // WPF does not run on this machine: building the ribbon's glyphs fails, which the loader
        // logs and answers as a failed start; the host still shuts it down cleanly.
        Assert.Equal([Result.Failed], results);
        Assert.Contains("could not build its ribbon or pane", log);
        Assert.Contains("PresentationCore", log);
        Assert.Contains("OnShutdown 'Lanlafen AI': Succeeded", output.ToString());
    }

    [Fact]
    public void A_variant_request_that_conflicts_with_the_registered_id_stops_the_start_before_anything_is_written()
    {
        using var home = new LocalApplicationData();
        Environment.SetEnvironmentVariable("FENNORA_ADDIN_VARIANT", "dev");
        var output = new StringWriter();

        var results = new HostSession(output).Start(Path.Combine(AppContext.BaseDirectory, "FennoRa.Production.addin"));

        Assert.Equal([Result.Failed], results);
        Assert.Contains("OnStartup threw InvalidOperationException", output.ToString());
        Assert.False(Directory.Exists(home.Logs));
    }

    [Fact]
    public void The_install_ships_a_trust_that_pins_no_key_and_a_config_that_leaves_the_pane_title_plain()
    {
        var install = AppContext.BaseDirectory;

        Assert.Empty(AddinUpdateTrust.Load(install).SigningKeysSpki);
        Assert.Equal("Lanlafen AI", RevitAddin.Core.AddinPaneTitle.Load(
            "Lanlafen AI", Path.Combine(install, "no-user-config.json"), Path.Combine(install, "config.default.json"), _ => null));
    }
}
