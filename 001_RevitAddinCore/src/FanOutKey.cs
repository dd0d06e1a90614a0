namespace RevitAddin.Core;

/// <summary>
/// The canonical fan-out key language. Each part of a fan-out binding
/// carries a tag of the form <c>{PARENT}::{PART}</c>, e.g.
/// <c>{PARENT}::BOTTOM</c> and <c>{PARENT}::TOP</c>.
/// </summary>
/// <remarks>
/// <see cref="Of"/> and <see cref="ParentOf"/> share the separator, so the
/// key language's two pieces live here rather than restated by each caller.
/// <see cref="ParentOf"/> cuts at the FIRST separator.
/// </remarks>
public static class FanOutKey
{
    /// <summary>The key language's separator.</summary>
    private const string Separator = "::";

    /// <summary>
    /// The canonical fan-out part key: <c>{PARENT}::{PART}</c>.
    /// </summary>
    public static string Of(string entityName, string part) => entityName + Separator + part;

    /// <summary>
    /// The parent name of a part key — everything before the first
    /// separator — or <c>null</c> when the key is not a part key.
    /// </summary>
    public static string? ParentOf(string bindingKey)
    {
        ArgumentNullException.ThrowIfNull(bindingKey);
        // The cut is at the first separator, compared ordinally, so "A::B::TOP" has parent "A". A
        // parent name that itself contains "::" therefore does not round-trip through Of. A key
        // such as "::TOP" yields the empty parent, which still counts as a part.
        var at = bindingKey.IndexOf(Separator, StringComparison.Ordinal);
        return at < 0 ? null : bindingKey[..at];
    }

    /// <summary>True when <paramref name="bindingKey"/> is a fan-out part key.</summary>
    public static bool IsPart(string bindingKey) => ParentOf(bindingKey) is not null;
}
