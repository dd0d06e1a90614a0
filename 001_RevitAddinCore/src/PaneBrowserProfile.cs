namespace RevitAddin.Core;

/// <summary>
/// The pane browser's user-data folder. The folder is keyed by the
/// additional-arguments variable, so sessions started with different browser
/// arguments use different folders, and an absent value keeps the legacy
/// folder.
/// </summary>
public static class PaneBrowserProfile
{
    /// <summary>The environment variable naming optional WebView2 browser arguments.</summary>
    public const string AdditionalArgumentsVariable = "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS";

    /// <summary>HRESULT_FROM_WIN32(ERROR_INVALID_STATE) — the environment
    /// creation refusal when another session already uses the user-data
    /// folder with different settings.</summary>
    public const int FolderInUseWithOtherSettings = unchecked((int)0x8007139F);

    /// <summary>The user-data folder for the given additional arguments; empty
    /// or absent arguments keep the legacy folder, anything else gets a
    /// dedicated subfolder keyed by a hash of the arguments.</summary>
    public static string UserDataFolder(string localAppData, string? additionalArguments)
        => UserDataFolder(localAppData, additionalArguments, AddinRuntime.Current);

    /// <summary>
    /// The same decision under an explicit runtime variant: the development
    /// variant owns its own folder, so it never shares a browser cache with
    /// the release add-in.
    /// </summary>
    public static string UserDataFolder(string localAppData, string? additionalArguments, AddinRuntime.Variant variant)
    {
        // Both null and empty throw. There is no fallback base folder.
        ArgumentException.ThrowIfNullOrEmpty(localAppData);
        var dir = Path.Combine(localAppData, "FennoRa", "revit-addin");
        // The development variant uses a separate base name, so its folder and any hashed
        // subfolders never collide with the release ones.
        var legacy = variant == AddinRuntime.Variant.Development ? "WebView2-dev" : "WebView2";
        // Arguments are trimmed, so whitespace-only arguments fall back to the legacy folder, and
        // " --x " shares a folder with "--x".
        var trimmed = additionalArguments?.Trim() ?? "";
        if (trimmed.Length == 0) return Path.Combine(dir, legacy);
        // SHA-256 of the UTF-8 bytes is deterministic, so the same arguments reuse the same folder
        // across sessions. Only the first 12 hex characters are kept, lowercased.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(trimmed))).Substring(0, 12).ToLowerInvariant();
        // For example: WebView2-arguments- followed by 12 hex characters, or
        // WebView2-dev-arguments- followed by 12 for development.
        return Path.Combine(dir, legacy + "-arguments-" + hash);
    }

    /// <summary>
    /// The user-facing explanation for a pane start failure — the general
    /// sentence for everything except the folder-in-use refusal, where the
    /// remedy is closing the other Revit.
    /// </summary>
    public static string FailureMessage(int hresult, string detail)
        => hresult == FolderInUseWithOtherSettings
            ? "The Lanlafen AI panel could not start: another Revit is running it with different browser settings. "
              + "Close the other Revit, then open the Lanlafen AI panel again.\n\n" + detail
            : "The Lanlafen AI panel could not start. Restart Revit, then open the Lanlafen AI panel again.\n\n"
              + detail;
}
