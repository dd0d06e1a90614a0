/*
 * Builds a fixed lookup over harvested families: the input is copied once, grouped by exact family
 * name, and paired with optional per-root display names and root statuses. A short content hash
 * over the families and library names is computed at construction. Find returns the first family
 * in input order that passes a caller's test, and IsShadowed reuses it with a category match, so
 * supply order decides which same-named family wins.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RevitAddin.Core;

/// <summary>Immutable name lookup over harvested family types.</summary>
public sealed class LibraryFamilyIndex
{
    private readonly IReadOnlyList<LibraryFamily> _families;
    private readonly ILookup<string, LibraryFamily> _byName;
    private readonly IReadOnlyDictionary<string, string> _libraryNames;

    public LibraryFamilyIndex(
        IEnumerable<LibraryFamily> families,
        IReadOnlyDictionary<string, string>? libraryNames = null,
        IReadOnlyList<LibraryRootStatus>? rootStatuses = null)
    {
        _families = families.ToList();
        // Ordinal comparison makes names case-sensitive; an unknown name yields an empty group
        // rather than an error.
        _byName = _families.ToLookup(family => family.FamilyName, StringComparer.Ordinal);
        _libraryNames = libraryNames
            ?? new Dictionary<string, string>();
        RootStatuses = rootStatuses ?? Array.Empty<LibraryRootStatus>();
        Hash = ComputeHash(_families, _libraryNames);
    }

    public string Hash { get; }

    public IReadOnlyList<LibraryFamily> Families => _families;

    /// <summary>The library folders with their provenance and family counts.</summary>
    public IReadOnlyList<LibraryRootStatus> RootStatuses { get; }

    /// <summary>
    /// The first family carrying the name that fits, or null when none does.
    /// </summary>
    public LibraryFamily? Find(string familyName, Func<LibraryFamily, bool> fits)
    {
        // The lookup indexer returns an empty sequence for an absent name, so this gives null
        // instead of throwing.
        return _byName[familyName].FirstOrDefault(fits);
    }

    /// <summary>True when another family of the same name and category is found ahead of this one.</summary>
    public bool IsShadowed(LibraryFamily family)
    {
        ArgumentNullException.ThrowIfNull(family);
        LibraryFamily? winner = Find(family.FamilyName,
            candidate => candidate.Category == family.Category);
        // Also true when the family is not in this index, since the winner is then null or another
        // instance.
        return !ReferenceEquals(winner, family);
    }

    public int FamilyCountIn(string folder)
    {
        // Both sides are normalized and compared ignoring case, so differently cased or formatted
        // paths to one folder match.
        string root = LibraryFolderSettings.Normalize(folder);
        return _families.Count(family => string.Equals(family.Root, root, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A root's persisted display name, or the one its folder's own label gives.</summary>
    public string LibraryName(string root) =>
        _libraryNames.TryGetValue(root, out string? persisted) ? persisted : LibraryRoot.DisplayNameOf(root, null);

    private static string ComputeHash(IEnumerable<LibraryFamily> families,
        IReadOnlyDictionary<string, string> libraryNames)
    {
        // Family rows keep input order, so reordering families changes the hash; only library-name
        // rows are sorted.
        IEnumerable<string> rows = families.Select(Serialize)
            .Concat(libraryNames.Select(pair => $"library|{pair.Key}|{pair.Value}")
                .OrderBy(row => row, StringComparer.Ordinal));
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', rows)));
        // Keeps the first 16 hex characters, that is 8 of the 32 digest bytes.
        return Convert.ToHexString(digest).ToLowerInvariant()[..16];
    }

    private static string Serialize(LibraryFamily family)
    {
        // Type rows are sorted, so type order within a family does not affect the hash.
        IEnumerable<string> types = family.Types.Select(type =>
            string.Join(',', type.Name, Number(type.WidthMeters), Number(type.DepthMeters), Number(type.HeightMeters)))
            .OrderBy(row => row, StringComparer.Ordinal);
        return string.Join('|', family.Root, family.Path, family.Category,
            family.TypeNamesKnown, family.TypesFromCatalog, string.Join(';', types));
    }

    /// <summary>
    /// A missing dimension prints empty, unlike 0 which prints "0", so the two hash differently.
    /// </summary>
    private static string Number(double? value) => value?.ToString("R", CultureInfo.InvariantCulture) ?? "";
}
