namespace RevitAddin.Core;

/// <summary>The spelling-switch rule a default-on flag uses:
/// UNSET means ON (enabled), and only an explicit off spelling — "0", "false", "off" or "no",
/// case-insensitive after trimming — disables. The predicate reads
/// nothing — the caller passes the value it looked up, so this stays Revit-free and testable
/// without a process environment.</summary>
public static class DefaultEnabledFlag {
    /// <summary>
    /// Matching is ordinal and case-insensitive after the caller's trim, so " OFF " disables. Any
    /// other text, such as "disabled" or "2", leaves the flag on.
    /// </summary>
    private static readonly HashSet<string> OffSpellings = new(StringComparer.OrdinalIgnoreCase) {
        "0", "false", "off", "no",
    };

    /// <summary><paramref name="envValue"/> is the named environment variable's value, or
    /// <c>null</c> when it is unset. Unset and every spelling outside <see cref="OffSpellings"/>
    /// answer <c>true</c>; only an explicit off spelling answers <c>false</c>.</summary>
    public static bool IsEnabled(string? envValue) =>
        envValue is null || !OffSpellings.Contains(envValue.Trim());
}
