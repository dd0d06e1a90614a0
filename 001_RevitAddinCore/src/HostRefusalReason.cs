using System.Text.RegularExpressions;

namespace RevitAddin.Core;

/// <summary>
/// The bounded form of a host element's own refusal message: control and
/// whitespace characters collapsed to single spaces, file paths replaced, and
/// the length capped.
/// </summary>
public static partial class HostRefusalReason
{
    public const int MaxLength = 240;

    public static string? Of(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        var text = new System.Text.StringBuilder(message.Length);
        foreach (char c in message)
            text.Append(char.IsControl(c) || char.IsWhiteSpace(c) ? ' ' : c);
        // Paths are matched after whitespace became spaces, so a path's last segment ends at the
        // first space.
        string collapsed = Whitespace().Replace(
            FilePath().Replace(text.ToString(), "<path>"), " ").Trim();
        if (collapsed.Length == 0) return null;
        // Cut to MaxLength - 1 characters plus the ellipsis, so the result never exceeds 240
        // characters.
        return collapsed.Length <= MaxLength
            ? collapsed
            : string.Concat(
                  System.MemoryExtensions.TrimEnd(
                      System.MemoryExtensions.AsSpan(collapsed, 0, MaxLength - 1)),
                  System.MemoryExtensions.AsSpan("…"));
    }

    [GeneratedRegex(@"(?:[A-Za-z]:[\\/]|\\\\|/(?:home|Users|mnt|tmp|var)/)(?:[^\\/""'<>|]*[\\/])*[^\s\\/""'<>|]*")]
    private static partial Regex FilePath();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
