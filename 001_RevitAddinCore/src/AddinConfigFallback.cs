using FluentValidation;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RevitAddin.Core;

/// <summary>
/// Maps config validation failures back to the settings they name, so a setting the
/// current build rejects can be dropped and served from its default.
/// </summary>
internal static class AddinConfigFallback
{
    // The host address is identity, not a setting: it is never matched as one.
    private const string BaseUrlKey = "baseUrl";

    /// <summary>
    /// The config keys a failure on <paramref name="propertyName"/> can refer to.
    /// BusyQuietMilliseconds also covers ApplyContinuationGapMilliseconds.
    /// </summary>
    private static IEnumerable<string> SettingsBehind(string propertyName) =>
        propertyName switch
        {
            "BusyQuietMilliseconds" => ["BusyQuietMilliseconds", "ApplyContinuationGapMilliseconds"],
            _ => [propertyName],
        };

    /// <summary>
    /// Removing the key lets the shipped default answer for it. The key is recorded in defaulted
    /// even when Remove found nothing.
    /// </summary>
    private static void Drop(JsonObject settings, string key, List<string> defaulted)
    {
        settings.Remove(key);
        defaulted.Add(key);
    }

    private static string? SettingAt(JsonObject settings, string? path)
    {
        // Only a "$."-rooted path names a setting; its first segment is the key.
        if (path is null || !path.StartsWith("$.", StringComparison.Ordinal))
        {
            // A bare "$" or a path without the "$." root names no single setting.
            return null;
        }

        // Example: "$.retry.count" gives "retry" and "$.items[0]" gives "items".
        var top = path[2..].Split(['.', '['])[0];
        // The match ignores case and returns the key as spelled in the file, so Remove hits the
        // stored key. "$.baseUrl" yields null.
        return SettingNamed(settings, top);
    }

    /// <summary>
    /// The config key matching a property name, ignoring case. The base URL is never one.
    /// </summary>
    private static string? SettingNamed(JsonObject settings, string propertyName) =>
        settings.Select(pair => pair.Key).FirstOrDefault(key =>
            key.Equals(propertyName, StringComparison.OrdinalIgnoreCase) &&
            !key.Equals(BaseUrlKey, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Resolved user + shipped-default JSON-object merge (env-overridable).</summary>
internal static class AddinConfigFiles
{
    /// <summary>The supported override. Clear it (empty string) to return to the default.</summary>
    public const string UserPathEnvVar = "FENNORA_ADDIN_CONFIG";

    /// <summary>Resolved from the current process environment.</summary>
    public static string UserPath => ResolveUserPath(Environment.GetEnvironmentVariable);

    /// <summary>
    /// Resolves the user-config path from an injected environment reader, so a test can
    /// drive it from a dictionary. A set value is trimmed; an unset OR an empty/whitespace
    /// value falls back to the default path under the roaming application data folder.
    /// </summary>
    public static string ResolveUserPath(Func<string, string?> envReader)
    {
        // A set value is trimmed. An unset or whitespace-only value falls back to the per-user
        // default path.
        var fromEnv = envReader(UserPathEnvVar);
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return fromEnv.Trim();
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FennoRa", "revit-addin", "config.json");
    }

    public static JsonObject Load(string path, string defaultPath)
    {
        // Either file alone is enough. Load throws only when both are absent, and names the user
        // path as FileName.
        var defaultJson = File.Exists(defaultPath) ? File.ReadAllText(defaultPath) : null;
        var userJson = File.Exists(path) ? File.ReadAllText(path) : null;
        if (defaultJson is null && userJson is null)
        {
            throw new FileNotFoundException(
                $"Add-in config not found. Looked for a shipped default at '{defaultPath}' and a user " +
                $"file at '{path}'. Create the user file with {{ \"baseUrl\" }} or reinstall.",
                path);
        }

        return Merge(defaultJson, userJson);
    }

    public static JsonObject Merge(string? defaultJson, string? userJson)
    {
        // Without a shipped default, the user file is the whole config.
        var merged = ParseObject(defaultJson, "shipped default") ?? new JsonObject();
        var user = ParseObject(userJson, "user");
        if (user is not null)
        {
            foreach (var kv in user)
            {
                // The merge is one level deep. A user key replaces the default's value wholesale,
                // nested objects included, and a JSON null overrides the default rather than
                // removing it. DeepClone is needed because a JsonNode can have only one parent, so
                // reusing the user's node would throw.
                merged[kv.Key] = kv.Value?.DeepClone();
            }
        }

        return merged;
    }

    private static JsonObject? ParseObject(string? json, string which)
    {
        if (json is null)
        {
            return null;
        }

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json);
        }
        catch (JsonException ex)
        {
            // This rewraps the parse error as FormatException naming which file failed, so callers
            // handle one exception type for both files.
            throw new FormatException($"{which} config JSON is malformed: {ex.Message}", ex);
        }

        // A top-level array or scalar is rejected. The literal "null" parses to a null node and is
        // reported as "got null".
        return node as JsonObject
            ?? throw new FormatException($"{which} config JSON must be a JSON object, got " +
                                         $"{node?.GetValueKind().ToString() ?? "null"}.");
    }
}

/// <summary>
/// Add-in diagnostic verbosity resolution: turns an environment value into a
/// minimum-level name, one of <see cref="Names"/>.
/// </summary>
public static class AddinLogLevel
{
    /// <summary>The level when no value is set; also the fallback for an unrecognized name.</summary>
    public const string Default = "Information";

    /// <summary>The unset default in verifier mode.</summary>
    public const string VerifierDefault = "Debug";

    /// <summary>The default for the verifier mode the caller already read.</summary>
    public static string DefaultFor(bool verifierMode) => verifierMode ? VerifierDefault : Default;

    /// <summary>
    /// Resolves a log-level value to a level NAME.
    ///
    /// Recognized values are accepted case-insensitively ("debug", "DEBUG" and "Debug"
    /// all resolve to "Debug") and resolve to the CANONICAL member of <see cref="Names"/>
    /// rather than the raw trimmed input, so every consumer sees the same spelling.
    /// An unset, empty or unrecognized value falls back to the mode's default.
    ///
    /// <paramref name="recognized"/> is false only when a NON-EMPTY value was not a
    /// recognized name, so a caller can tell a typo from an unset value.
    /// </summary>
    public static string Resolve(string? envValue, bool verifierMode, out bool recognized)
    {
        // This starts true, so an unset value counts as recognized. Only a non-empty unknown name
        // clears it.
        recognized = true;
        if (string.IsNullOrWhiteSpace(envValue))
        {
            return DefaultFor(verifierMode);
        }

        var trimmed = envValue.Trim();
        // Example: " debug " trims to "debug" and returns the canonical "Debug".
        var match = Names.FirstOrDefault(name =>
            string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            // Example: "Debgu" returns "Information", or "Debug" in verifier mode, with recognized
            // false.
            recognized = false;
            return DefaultFor(verifierMode);
        }

        return match;
    }

    /// <summary>
    /// The recognized minimum-level names in their canonical casing.
    /// Order is ascending verbosity threshold (Verbose first, Fatal last).
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
        ["Verbose", "Debug", "Information", "Warning", "Error", "Fatal"];
}

/// <summary>
/// Bounded presentation suffix for the add-in's pane title, taken from the environment
/// or, failing that, from the config's <c>titleSuffix</c>.
/// </summary>
public static class AddinPaneTitle
{
    public const string SuffixEnvironmentVariable = "FENNORA_REVIT_TITLE_SUFFIX";
    public const string Separator = " — ";
    public const int MaxSuffixLength = 40;
    private const string Ellipsis = "…";

    public static string Load(string productName, string? path, string defaultPath,
        Func<string, string?>? envReader = null)
    {
        var read = envReader ?? Environment.GetEnvironmentVariable;
        var environment = read(SuffixEnvironmentVariable);
        // The environment wins over config. "none" in any case clears the suffix even when config
        // sets one, and a whitespace-only value falls through to config.
        if (!string.IsNullOrWhiteSpace(environment))
        {
            return Compose(
                productName,
                string.Equals(environment, "none", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : environment);
        }

        // Config is read only when the environment did not decide. This throws when neither config
        // file exists.
        var values = AddinConfigFiles.Load(path ?? AddinConfigFiles.UserPath, defaultPath);
        // Keys compare case-insensitively. If several spellings are present, the last one wins.
        var configured = values.LastOrDefault(entry =>
            string.Equals(entry.Key, "titleSuffix", StringComparison.OrdinalIgnoreCase)).Value;
        // titleSuffix must be a JSON string or null, since GetValue<string> throws on a number or
        // object.
        return Compose(productName, configured?.GetValue<string>());
    }

    public static string Compose(string productName, string? suffix)
    {
        // An empty product name throws. An empty cleaned suffix yields the bare product name with
        // no separator.
        ArgumentException.ThrowIfNullOrEmpty(productName);
        var cleaned = Clean(suffix);
        return cleaned.Length == 0 ? productName : productName + Separator + cleaned;
    }

    private static string Clean(string? suffix)
    {
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(suffix.Length);
        var needsSpace = false;
        foreach (var character in suffix)
        {
            if (char.IsWhiteSpace(character))
            {
                // Whitespace runs collapse to one space, and a space is emitted only before a
                // later visible character, so leading and trailing whitespace vanish. Example: "
                // QA   build " becomes "QA build".
                needsSpace = builder.Length > 0;
                continue;
            }

            if (char.IsControl(character))
            {
                continue;
            }

            if (needsSpace)
            {
                builder.Append(' ');
                needsSpace = false;
            }

            builder.Append(character);
        }

        var cleaned = builder.ToString();
        if (cleaned.Length <= MaxSuffixLength)
        {
            return cleaned;
        }

        // Length counts UTF-16 chars. Example: a 50-char suffix keeps 39 chars and adds the
        // ellipsis, 40 in all.
        return cleaned[..(MaxSuffixLength - Ellipsis.Length)] + Ellipsis;
    }
}

/// <summary>
/// Ribbon button text and tooltip. Labels are title-cased (stacked label breaks become
/// spaces); the development add-in adds a badge to the label and a line to the tooltip.
/// </summary>
public static class AddinRibbonPresentation
{
    private const string DevelopmentLabel = " · DEV";
    private const string DevelopmentToolTip = "This is the Lanlafen AI development add-in.";

    public static (string Text, string ToolTip) ForButton(
        string text, string toolTip, bool stacked, bool development)
    {
        // Line breaks become spaces before title-casing. ToTitleCase leaves all-uppercase words
        // alone, so "DEV" survives a second pass and the EndsWith checks stop repeated calls
        // stacking badges or tooltip lines.
        var title = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
            stacked ? text.ReplaceLineEndings(" ") : text);
        if (!development)
        {
            return (title, toolTip);
        }

        return (
            title.EndsWith(DevelopmentLabel, StringComparison.Ordinal)
                ? title
                : title + DevelopmentLabel,
            toolTip.EndsWith(DevelopmentToolTip, StringComparison.Ordinal)
                ? toolTip
                : toolTip + "\n\n" + DevelopmentToolTip);
    }
}

/// <summary>
/// Derives this Revit process's installation variant from its registered add-in
/// identity. The environment variable remains accepted only when it agrees with that
/// identity.
/// </summary>
public static class AddinRuntime
{
    public const string VariantEnvironmentVariable = "FENNORA_ADDIN_VARIANT";

    /// <summary>
    /// Both resources are read once, on first Resolve. Lazy caches a factory exception, so every
    /// later Resolve rethrows it.
    /// </summary>
    private static readonly Lazy<(Guid Production, Guid Development)> RegisteredIds = new(() =>
        (
            ReadRegisteredId("FennoRa.Production.addin"),
            ReadRegisteredId("FennoRa.Development.addin")));

    public enum Variant { Production, Development }

    /// <summary>
    /// This reads only the environment, not the AddInId. An invalid value throws.
    /// </summary>
    public static Variant Current =>
        Parse(Environment.GetEnvironmentVariable(VariantEnvironmentVariable));

    public static Variant Resolve(Guid activeAddinId, string? requestedVariant)
    {
        var ids = RegisteredIds.Value;
        // The AddInId is authoritative: an unknown id throws before the environment is consulted.
        var active = Guid.Equals(activeAddinId, ids.Production)
            ? Variant.Production
            : Guid.Equals(activeAddinId, ids.Development)
            ? Variant.Development
            : throw new InvalidOperationException(
                $"Unrecognized Lanlafen AI Revit AddInId '{activeAddinId}'.");
        // A whitespace-only request is ignored. Any other value must parse and agree, so
        // "production" throws from Parse rather than as a conflict.
        if (!string.IsNullOrWhiteSpace(requestedVariant) &&
            Parse(requestedVariant) != active)
        {
            throw new InvalidOperationException(
                $"{VariantEnvironmentVariable}='{requestedVariant}' conflicts with the " +
                $"active Revit AddInId '{activeAddinId}'.");
        }
        return active;
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive. Only "dev", "prod" or a blank value are accepted,
    /// and blank means Production.
    /// </summary>
    public static Variant Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        null or "" or "prod" => Variant.Production,
        "dev" => Variant.Development,
        _ => throw new InvalidOperationException(
            $"{VariantEnvironmentVariable} must be 'dev' or 'prod', not '{value}'."),
    };

    public static string EnvironmentValue(Variant variant) =>
        variant == Variant.Development ? "dev" : "prod";

    /// <summary>
    /// Production keeps its root unchanged; the development variant uses a sibling
    /// root with a "-dev" suffix.
    /// </summary>
    public static string PayloadStoreRoot(string productionRoot, Variant variant) =>
        variant == Variant.Development ? productionRoot + "-dev" : productionRoot;

    /// <summary>
    /// Only production allows payload updates.
    /// </summary>
    public static bool AllowsPayloadUpdates(Variant variant) =>
        variant != Variant.Development;

    private static Guid ReadRegisteredId(string resource)
    {
        // Both registrations ship as embedded resources, so one probe serves whichever
        // variant Revit launches.
        using var stream = typeof(AddinRuntime).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"The Lanlafen AI registration resource '{resource}' is missing.");
        var document = System.Xml.Linq.XDocument.Load(stream);
        // This expects AddIn/AddInId under the root. A missing element throws
        // NullReferenceException, and a malformed id throws FormatException.
        return Guid.Parse(document.Root!.Element("AddIn")!.Element("AddInId")!.Value);
    }
}
