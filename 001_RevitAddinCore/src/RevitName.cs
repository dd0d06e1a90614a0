using System.Text.RegularExpressions;

namespace RevitAddin.Core;

/// <summary>
/// A name Revit is guaranteed to accept. Construct one only from the DSL at
/// the boundary; no other code may build a legal name by any other route, so
/// legality is a property of the type rather than a promise kept by every
/// caller. <see cref="Value"/> is the sanitized text; <see cref="Empty"/> is
/// the empty name.
/// </summary>
public readonly struct RevitName : IEquatable<RevitName>
{
    private readonly string _value;

    /// <summary>
    /// Private, so every non-default value has passed through the sanitizer in FromDsl.
    /// </summary>
    private RevitName(string legal) => _value = legal;

    // Property, not field: default(RevitName) is inevitable in an array and a
    // property lets the never-null guarantee and an empty-default read share one
    // declaration rather than two.
    public string Value => _value ?? string.Empty;

    /// <summary>
    /// A null raw name is taken as empty rather than rejected.
    /// </summary>
    public static RevitName FromDsl(string raw) =>
        new(RevitNameSanitizer.Sanitize(raw ?? string.Empty));

    public bool IsEmpty => Value.Length == 0;

    /// <summary>
    /// Sanitizing an empty string gives an empty string, so default(RevitName) and Empty compare
    /// equal and hash alike.
    /// </summary>
    public static readonly RevitName Empty = FromDsl(string.Empty);

    public bool Equals(RevitName other) =>
        string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is RevitName other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode(StringComparison.Ordinal);

    // Ordinal, case-sensitive: the comparison that decides whether two names are
    // the same Revit identity, which a culture-aware or case-insensitive equality
    // would get wrong for names that differ only by case.
    public static bool operator ==(RevitName left, RevitName right) => left.Equals(right);

    public static bool operator !=(RevitName left, RevitName right) => !left.Equals(right);

    public override string ToString() => Value;
}

/// <summary>Revit name legalization: illegal characters and whitespace runs become single spaces.</summary>
public static partial class RevitNameSanitizer
{
    public static string Sanitize(string name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        // Prohibited characters are replaced before whitespace is collapsed, so "a : b" becomes "a
        // b". A name made only of prohibited characters ends up empty after the trim.
        var replaced = Prohibited().Replace(name, " ");
        // \s matches tabs, newlines and other Unicode whitespace as well as spaces.
        return Whitespace().Replace(replaced, " ").Trim();
    }

    [GeneratedRegex(@"[\\:{}\[\]|;<>?`~]")]
    private static partial Regex Prohibited();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
