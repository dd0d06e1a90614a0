namespace RevitAddin.Core;

/// <summary>
/// A ValidationReport finding's message: the wire's own text, collapsed into a
/// single line so that a long report cannot make an alert unreadable.
/// </summary>
public static class DialogText
{
    public const int MaxLength = 500;
    private const string Ellipsis = "…";

    public static string? OneLine(string? message)
    {
        // Null, empty or all-whitespace input gives null, never an empty line.
        if (string.IsNullOrWhiteSpace(message)) return null;

        // Splits on every whitespace run, including "\r" and "\n".
        var oneLine = string.Join(' ', message.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        if (oneLine.Length <= MaxLength) return oneLine;

        var cut = MaxLength - Ellipsis.Length;
        // Never leave half of a surrogate pair before the ellipsis.
        if (char.IsHighSurrogate(oneLine[cut - 1])) cut--;
        return oneLine[..cut] + Ellipsis;
    }
}
