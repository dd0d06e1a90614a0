using System.Globalization;

namespace RevitAddin.Update;

/// <summary>
/// The stable loader&lt;-&gt;payload API version, an integer MAJOR.MINOR pair.
/// </summary>
/// <remarks>
/// Compatibility is <see cref="CanRun"/>: same <see cref="Major"/>, and this
/// addin's <see cref="Minor"/> is <b>at least</b> the required minimum.
/// </remarks>
public readonly record struct LoaderApiVersion(int Major, int Minor)
{
    internal const string ContractFingerprint = "54aaf00c7d648d6f5f59466b9e635a93bc7efcd25b889eb69a94669e54ee1179";

    /// <summary>The pair this addin currently expresses.</summary>
    public static LoaderApiVersion Current { get; } = new(2, 6);

    /// <summary>Parses the MAJOR.MINOR transport string.</summary>
    public static LoaderApiVersion Parse(string text)
    {
        if (!TryParse(text, out var version))
        {
            throw new FormatException($"Loader API version must be MAJOR.MINOR, got '{text}'.");
        }

        return version;
    }

    /// <summary>Parses the MAJOR.MINOR transport string without throwing.</summary>
    public static bool TryParse(string? text, out LoaderApiVersion version)
    {
        // On failure, version is left as 0.0.
        version = default;
        if (text is null)
        {
            return false;
        }

        var dot = text.IndexOf('.');
        // Both sides of the first dot need at least one character, so ".6" and "2." fail. Any
        // later dot stays in the minor part and fails the digit parse.
        if (dot <= 0 || dot == text.Length - 1)
        {
            return false;
        }

        // Always digits-only and InvariantCulture, never locale-dependent.
        if (!TryParseComponent(text.AsSpan(0, dot), out var major)
            || !TryParseComponent(text.AsSpan(dot + 1), out var minor))
        {
            return false;
        }
        version = new(major, minor);
        return true;
    }

    /// <summary>The compatibility predicate: the single source of truth.</summary>
    public bool CanRun(LoaderApiVersion required) => Major == required.Major && Minor >= required.Minor;

    public override string ToString() => $"{Major}.{Minor}";

    private static bool TryParseComponent(ReadOnlySpan<char> text, out int value) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
}
