/*
 * Wraps a fixed list of family type items and works out its distinct categories once, at
 * construction. Filter narrows the items by a search, then groups them by family. StatusLine
 * compares the type count of those groups against the full list.
 */
namespace RevitAddin.Core;

public sealed record FamilyGroup(string Family, IReadOnlyList<FamilyTypeItem> Types);

/// <summary>
/// Grouping, filtering, and status text for the family type bank. Match precedes grouping,
/// so searching matches members rather than bare family headers.
/// </summary>
public sealed class FamilyTypeCatalog
{
    private readonly IReadOnlyList<FamilyTypeItem> _items;

    public IReadOnlyList<string> Categories { get; }

    /// <exception cref="ArgumentNullException"><paramref name="items"/> is null.</exception>
    public FamilyTypeCatalog(IReadOnlyList<FamilyTypeItem> items)
    {
        _items = items ?? throw new ArgumentNullException(nameof(items));

        // Blank categories are dropped, and case-only duplicates collapse to the first spelling
        // seen. The ordinal sort puts uppercase before lowercase.
        Categories = _items
            .Select(i => i.Category)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.Ordinal)
            .ToList();
    }

    public IReadOnlyList<FamilyGroup> Filter(string? search)
    {
        // Null or whitespace shows every item; other input is trimmed before matching.
        var s = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        // Families that differ only in case share one group, keyed by the spelling of its first
        // item.
        return _items
            .Where(i => s == null || Matches(i, s))
            .GroupBy(i => i.Family, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new FamilyGroup(
                g.Key,
                g.OrderBy(i => i.TypeName, StringComparer.Ordinal).ToList()))
            .ToList();
    }

    public string StatusLine(IReadOnlyList<FamilyGroup> shown)
    {
        var shownCount = shown.Sum(g => g.Types.Count);
        // The plural follows the total when filtered, so 0 of 1 gives "0 of 1 type", and 3 of 10
        // gives "3 of 10 types".
        var typeLabel = shownCount != _items.Count
            ? $"{shownCount} of {_items.Count} {(_items.Count == 1 ? "type" : "types")}"
            : $"{shownCount} {(shownCount == 1 ? "type" : "types")}";
        return Categories.Count > 0
            ? string.Join(", ", Categories) + " · " + typeLabel
            : typeLabel;
    }

    /// <summary>
    /// This is a case-insensitive substring match on type name or family; the category is not
    /// searched.
    /// </summary>
    private static bool Matches(FamilyTypeItem i, string search) =>
        i.TypeName.Contains(search, StringComparison.OrdinalIgnoreCase)
        || i.Family.Contains(search, StringComparison.OrdinalIgnoreCase);
}
