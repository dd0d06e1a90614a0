namespace RevitAddin.Core;

/// <summary>
/// Resolves a design's authored manufacturer identity against a library the designer put
/// there.
/// </summary>
public static class FamilyIdentitySelection
{
    /// <summary>
    /// Exact identity when the author wrote one; name-only defaults to the sole exact type
    /// name across families, refusing an ambiguous name instead of choosing by folder order.
    /// </summary>
    public static T? MatchExact<T>(string? authoredFamily, string? authoredType,
        IReadOnlyList<T> available) where T : class, IFamilyIdentity
    {
        ArgumentNullException.ThrowIfNull(available);
        // Without a type name there is no match, even when a family name is given.
        if (string.IsNullOrWhiteSpace(authoredType)) return null;
        var namedFamily = !string.IsNullOrWhiteSpace(authoredFamily);
        if (namedFamily)
            return available.FirstOrDefault(symbol =>
                symbol.FamilyName == authoredFamily && symbol.Name == authoredType);
        var candidates = available.Where(symbol => symbol.Name == authoredType).ToList();
        // Zero candidates also gives a count other than one, so candidates[0] never sees an empty
        // list. Several types with that name in one family return the first.
        if (candidates.Select(symbol => symbol.FamilyName).Distinct().Count() != 1) return null;
        return candidates[0];
    }

    /// <summary>
    /// Loose designer input: exact type name, then family name.
    /// </summary>
    public static T? MatchLoose<T>(string? authoredName, IReadOnlyList<T> available)
        where T : class, IFamilyIdentity
    {
        ArgumentNullException.ThrowIfNull(available);
        if (string.IsNullOrWhiteSpace(authoredName)) return null;
        // A type-name match wins over any family-name match.
        var symbol = available.FirstOrDefault(instance => instance.Name == authoredName);
        return symbol ?? available.FirstOrDefault(instance => instance.FamilyName == authoredName);
    }
}
