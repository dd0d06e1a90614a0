namespace RevitAddin.Core;

/// <summary>
/// Restricts family-type candidates to a set of family/type identities.
/// </summary>
public static class FamilyTypeIdentityFilter
{
    /// <summary>
    /// When nothing matches and <paramref name="fallbackToAllOnNoMatch"/> is set, all candidates are returned.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="candidates"/> or <paramref name="identities"/> is null.</exception>
    public static IReadOnlyList<FamilyTypeItem> Apply(
        IReadOnlyList<FamilyTypeItem> candidates,
        IReadOnlyList<(string Family, string TypeName)> identities,
        bool fallbackToAllOnNoMatch)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(identities);
        // Empty identities mean no restriction. The input is returned whatever the fallback flag
        // says.
        if (identities.Count == 0)
            return candidates;

        // Both parts are compared ignoring case, so duplicate identities collapse into one key.
        var keys = new HashSet<(string Family, string TypeName)>(identities, IdentityComparer.Instance);
        var narrowed = candidates
            .Where(c => keys.Contains((c.Family, c.TypeName)))
            .ToList();
        // Without the fallback, no match returns an empty list.
        return narrowed.Count > 0 || !fallbackToAllOnNoMatch ? narrowed : candidates;
    }

    private sealed class IdentityComparer : IEqualityComparer<(string Family, string TypeName)>
    {
        public static readonly IdentityComparer Instance = new();
        public bool Equals((string Family, string TypeName) a, (string Family, string TypeName) b) =>
            string.Equals(a.Family, b.Family, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.TypeName, b.TypeName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Lowercasing both parts makes pairs that differ only in case hash alike. A null part
        /// throws here.
        /// </summary>
        public int GetHashCode((string Family, string TypeName) v) =>
            HashCode.Combine(v.Family.ToLowerInvariant(), v.TypeName.ToLowerInvariant());
    }
}
