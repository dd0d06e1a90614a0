namespace RevitAddin;

/// <summary>
/// Picks the family template a mullion profile is drawn from: the metric mullion profile template,
/// else the imperial one, searching the candidates in the order given (the configured template folder
/// first, then the installed ones).
/// </summary>
internal static class MullionProfileTemplate
{
    internal static IReadOnlyList<string> FileNames { get; } = ["Metric Profile-Mullion.rft", "Profile-Mullion.rft"];

    /// <summary>The chosen template path, or null when none of the candidates is a mullion profile template.</summary>
    internal static string? Choose(IEnumerable<string> candidates, string hint)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var files = candidates.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        foreach (var name in FileNames)
        {
            // Within one name, a file under the hint folder wins over an installed one.
            var matching = files.Where(path => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase)).ToArray();
            var underHint = hint.Length > 0
                ? matching.FirstOrDefault(path => string.Equals(Path.GetDirectoryName(path), hint.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase))
                : null;
            if ((underHint ?? matching.FirstOrDefault()) is { } chosen) return chosen;
        }
        return null;
    }
}
