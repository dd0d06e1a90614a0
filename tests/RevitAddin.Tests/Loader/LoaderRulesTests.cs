using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Loader;

/// <summary>The Core rules the loader's start rests on: log level, pane title, user agent, signal colours.</summary>
public class LoaderRulesTests
{
    [Fact]
    public void The_log_level_override_is_read_case_blind_and_a_typo_falls_back_to_the_mode_default_and_is_named()
    {
        Assert.Equal("Debug", AddinLogLevel.Resolve(" debug ", verifierMode: false, out var understood));
        Assert.True(understood);
        Assert.Equal("Information", AddinLogLevel.Resolve(null, verifierMode: false, out understood));
        Assert.True(understood);
        Assert.Equal("Debug", AddinLogLevel.Resolve("Debgu", verifierMode: true, out understood));
        Assert.False(understood);
        // Every name Resolve answers is one Serilog parses, or building the loader's logger throws.
        Assert.All(AddinLogLevel.Names, name => Enum.Parse<Serilog.Events.LogEventLevel>(name));
    }

    [Fact]
    public void The_pane_title_suffix_comes_from_the_environment_first_then_config_and_is_cleaned_and_bounded()
    {
        var folder = Directory.CreateTempSubdirectory("pane-title-").FullName;
        try
        {
            var shipped = Path.Combine(folder, "config.default.json");
            File.WriteAllText(shipped, """{ "baseUrl": "http://127.0.0.1:5080/", "titleSuffix": "  QA \n build " }""");
            var user = Path.Combine(folder, "config.json");

            Assert.Equal("Lanlafen AI — QA build", AddinPaneTitle.Load("Lanlafen AI", user, shipped, _ => null));
            Assert.Equal("Lanlafen AI", AddinPaneTitle.Load("Lanlafen AI", user, shipped, _ => "NONE"));
            var bounded = AddinPaneTitle.Load("Lanlafen AI", user, shipped, _ => new string('x', 50));
            Assert.Equal("Lanlafen AI — " + new string('x', 39) + "…", bounded);
            // With neither config file the loader's ReadPaneTitle falls back to the product title.
            Assert.Throws<FileNotFoundException>(() =>
                AddinPaneTitle.Load("Lanlafen AI", user, Path.Combine(folder, "missing.json"), _ => null));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void The_user_agent_names_the_build_the_host_and_the_component_and_only_a_yes_word_enables_the_verifier()
    {
        Assert.Equal("FennoRa-RevitAddin/1.2.3 Revit/2025 Component/production-addin",
            ClientIdentity.BuildUserAgent("1.2.3", "2025", isVerifier: false));
        Assert.Equal("FennoRa-RevitAddin/1.2.3 Revit/unknown Component/verifier",
            ClientIdentity.BuildUserAgent("1.2.3", "", isVerifier: true));
        Assert.True(ClientIdentity.IsVerifier(" TRUE "));
        Assert.False(ClientIdentity.IsVerifier("0"));
        Assert.False(ClientIdentity.IsVerifier(null));
    }

    [Fact]
    public void A_signal_colour_is_kept_where_it_reads_moved_just_enough_where_not_and_balanced_between_both_ribbons()
    {
        var light = OperationSignalColors.LightCardSurface;
        var pause = OperationSignalColors.PauseAnchor;
        // The amber is too light for a white card: it is darkened to the first shade that reads.
        var onLight = OperationSignalColors.ReadableOn(pause, light);
        Assert.InRange(OperationSignalColors.Contrast(onLight, light), 3.0, 3.1);
        Assert.True(onLight.R < pause.R && onLight.G < pause.G);
        Assert.Equal(pause, OperationSignalColors.ReadableOn(pause, OperationSignalColors.DarkCardSurface));

        // A dark and a light ribbon leave almost no colour at 3:1 on both: the shade comes as
        // close as there is, well above what the anchor has on its weaker side.
        var dark = OperationSignalColors.DarkRibbonSurface;
        var ribbon = OperationSignalColors.LightRibbonSurface;
        var both = OperationSignalColors.ReadableOnEither(pause, dark, ribbon);
        var weaker = Math.Min(OperationSignalColors.Contrast(both, dark), OperationSignalColors.Contrast(both, ribbon));
        Assert.InRange(weaker, 2.9, 3.1);
    }
}
