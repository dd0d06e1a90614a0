/*
 * Checks how AddinConfigFiles lays the user config JSON over the shipped default, and where the
 * user file is looked for. Merge takes the shipped text first and the user text second. Either
 * text may be null, and a malformed or non-object text raises FormatException naming the file it
 * came from. Load fails only when neither path exists. ResolveUserPath takes a variable lookup
 * function, so the test supplies the values itself.
 */
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>The user config laid over the shipped default, and where the user file is looked for.</summary>
public class ConfigFallbackTests
{
    [Fact]
    public void User_settings_replace_shipped_defaults_one_level_deep_and_the_rest_fall_back()
    {
        // The user's retry object replaces the default's as a whole, so delayMs 500 is gone rather
        // than kept beside count 5. An explicit null in the user file stays a present null key
        // instead of falling back to 800.
        var merged = AddinConfigFiles.Merge(
            "{\"baseUrl\":\"http://127.0.0.1:8080\",\"retry\":{\"count\":3,\"delayMs\":500},\"BusyQuietMilliseconds\":800}",
            "{\"retry\":{\"count\":5},\"BusyQuietMilliseconds\":null}");

        Assert.Equal("http://127.0.0.1:8080", (string?)merged["baseUrl"]);
        Assert.Equal(5, (int?)merged["retry"]!["count"]);
        Assert.Null(merged["retry"]!["delayMs"]);
        Assert.True(merged.ContainsKey("BusyQuietMilliseconds"));
        Assert.Null(merged["BusyQuietMilliseconds"]);
    }

    [Fact]
    public void Either_file_alone_is_the_whole_config_and_a_malformed_one_names_itself()
    {
        Assert.Equal("u", (string?)AddinConfigFiles.Merge(null, "{\"baseUrl\":\"u\"}")["baseUrl"]);
        Assert.Equal("d", (string?)AddinConfigFiles.Merge("{\"baseUrl\":\"d\"}", null)["baseUrl"]);

        // The message prefix tells which of the two texts failed: here the user text is not
        // parseable, while the shipped "{}" is fine.
        var malformed = Assert.Throws<FormatException>(() => AddinConfigFiles.Merge("{}", "{not json"));
        Assert.StartsWith("user config JSON is malformed", malformed.Message);
        var array = Assert.Throws<FormatException>(() => AddinConfigFiles.Merge("[1]", null));
        Assert.Contains("shipped default config JSON must be a JSON object, got Array", array.Message);
    }

    [Fact]
    public void Load_refuses_only_when_both_files_are_missing()
    {
        var dir = Directory.CreateTempSubdirectory("corecfg").FullName;
        var user = Path.Combine(dir, "config.json");
        var shipped = Path.Combine(dir, "config.default.json");
        try
        {
            // The fresh temp directory holds neither file, so Load throws. Once only the shipped
            // default is written, it loads that file alone, and the user path stays absent.
            Assert.Throws<FileNotFoundException>(() => AddinConfigFiles.Load(user, shipped));
            File.WriteAllText(shipped, "{\"baseUrl\":\"http://127.0.0.1:9\"}");
            Assert.Equal("http://127.0.0.1:9", (string?)AddinConfigFiles.Load(user, shipped)["baseUrl"]);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void The_user_file_path_comes_from_the_variable_trimmed_else_the_roaming_default()
    {
        // The lookup answers only the path variable and pads its value with spaces, which
        // ResolveUserPath trims away.
        Assert.Equal("/tmp/my.json", AddinConfigFiles.ResolveUserPath(name =>
            name == AddinConfigFiles.UserPathEnvVar ? "  /tmp/my.json " : null));

        // A value of only whitespace counts as unset, so the result falls back to a per-user path
        // ending in these folder names.
        var fallback = AddinConfigFiles.ResolveUserPath(_ => "   ");
        Assert.EndsWith(Path.Combine("FennoRa", "revit-addin", "config.json"), fallback);
    }
}
