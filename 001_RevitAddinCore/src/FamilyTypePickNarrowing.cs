namespace RevitAddin.Core;

/// <summary>
/// Decides the Revit category a <c>pick.family_type</c> listing request
/// searches, from the three signals the turn carried: the family-picker
/// entity's own category (<c>CONTEXT:ENTITY_FILTER_CATEGORY</c>), the
/// family-picker entity's own IFC class (<c>CONTEXT:ENTITY_FILTER_IFC_TYPE</c>),
/// and the items' category/IFC-type pair.
/// </summary>
public static class FamilyTypePickNarrowing
{
    /// <summary>
    /// <paramref name="filterCategory"/> and <paramref name="filterIfcType"/>
    /// are the two <c>CONTEXT:ENTITY_FILTER_*</c> strings (both may be
    /// blank); <paramref name="items"/> are the tool request's
    /// <see cref="FamilyTypeIntent"/>s. The category is the first of:
    /// <list type="number">
    /// <item><paramref name="filterCategory"/>, once trimmed;</item>
    /// <item><paramref name="filterIfcType"/> through
    /// <see cref="FamilyLibraryMapping.CategoryForIfcType"/>;</item>
    /// <item>the one category every item agrees on;</item>
    /// <item>the one IFC type every item agrees on, through
    /// <see cref="FamilyLibraryMapping.CategoryForIfcType"/>.</item>
    /// </list>
    /// The terms are each item's family and type name as given, for the
    /// items that state both.
    /// </summary>
    public static NarrowingResult Resolve(
        string filterCategory, string filterIfcType, IReadOnlyList<FamilyTypeIntent> items)
    {
        // items is the only argument that must be non-null; the two filter strings may be null or
        // blank.
        ArgumentNullException.ThrowIfNull(items);

        // Terms come from every item, whether or not it agrees on category, and keep family and
        // type name untrimmed. An item missing either name adds no term, so the list may be empty.
        var terms = items
            .Where(static i => !string.IsNullOrWhiteSpace(i.Family)
                            && !string.IsNullOrWhiteSpace(i.TypeName))
            .Select(static i => (Family: i.Family, TypeName: i.TypeName))
            .ToList();

        // The first non-null signal wins. An explicit filter category outranks every item signal,
        // so items whose own category differs are still searched under the filter's category. The
        // filter category is trimmed here, but the IFC filter string is passed as given.
        var category = FirstNonBlank(filterCategory)
                    ?? FamilyLibraryMapping.CategoryForIfcType(filterIfcType)
                    ?? CommonCategory(items)
                    ?? FamilyLibraryMapping.CategoryForIfcType(CommonIfcType(items));

        return new NarrowingResult(category, terms);
    }

    /// <summary>
    /// The trimmed value when it is not blank (whitespace is no category);
    /// otherwise <c>null</c>.
    /// </summary>
    private static string? FirstNonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The <c>item.category</c> every item carries, when there is one and
    /// they all carry the same one: items with no category, or two
    /// different ones, yield <c>null</c>.
    /// </summary>
    private static string? CommonCategory(IReadOnlyList<FamilyTypeIntent> items) =>
        CommonValue(items.Select(static i => i.Category));

    /// <summary>
    /// The IFC type every item carries, when there is one and they all carry
    /// the same one; otherwise <c>null</c>.
    /// </summary>
    private static string? CommonIfcType(IReadOnlyList<FamilyTypeIntent> items) =>
        CommonValue(items.Select(static i => i.IfcType));

    /// <summary>
    /// The single distinct non-blank value of <paramref name="values"/>
    /// (trimmed, compared ignoring case), or <c>null</c> when there are no
    /// values or there are at least two distinct ones.
    /// </summary>
    private static string? CommonValue(IEnumerable<string?> values)
    {
        // Blanks are dropped and case is ignored. ["Walls", " walls ", null, ""] gives the single
        // value "Walls" (the first spelling seen, trimmed), while ["Walls", "Doors"] gives two.
        var distinct = values
            .Where(static v => !string.IsNullOrWhiteSpace(v))
            .Select(static v => v!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A blank item does not spoil agreement: one item saying "Doors" and the rest saying
        // nothing still yields "Doors".
        return distinct.Count == 1 ? distinct[0] : null;
    }
}
