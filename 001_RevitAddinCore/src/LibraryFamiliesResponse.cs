using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>The family-library listing (<c>list_library_families</c>): the computed <c>ready</c> envelope. One
/// whole answer object - no streaming, ever (the bridge's no-silent-partial rule, <c>GetWorksetsCommandHandler</c>
/// class remarks).</summary>
public static class LibraryFamiliesResponse
{
    /// <summary>The default <c>max_entries</c>: matches the write-time ceiling on every batch array
    /// (<c>BatchArrayLimits</c>, handoff contract section 3), so the default listing cannot silently hide anything
    /// a write could have used. A larger libraries answer sets <c>truncated</c>.</summary>
    public const int DefaultMaxEntries = 5000;

    /// <summary>At most this many shadowed rows are returned; the full count is reported as <c>shadowed_omitted</c>.</summary>
    public const int MaxShadowed = 200;

    /// <summary>A filter (<c>categories</c>) applies before truncation, so one category is never starved by another
    /// category's size: <c>max_entries</c> is divided across the requested categories with the leftover cascaded to
    /// whoever still has rows - one round of even division strands rows, because a small category's unused quota
    /// cannot spill into a fixed quota already spent on a bigger sibling.</summary>
    private static int[] FairShare(IReadOnlyList<int> counts, int maxEntries)
    {
        var takes = new int[counts.Count];
        var remaining = maxEntries;
        // Empty categories never join, so if every count is zero or the list is empty, every take
        // stays 0.
        var active = Enumerable.Range(0, counts.Count).Where(i => counts[i] > 0).ToList();
        while (remaining > 0 && active.Count > 0)
        {
            // The floor of 1 keeps the loop moving when fewer units remain than active categories:
            // 2 left across 3 categories divides to 0, so the earliest categories in order get one
            // each instead.
            var fair = Math.Max(1, remaining / active.Count);
            // The loop iterates over a copy because a filled category is removed from active
            // inside the loop.
            foreach (var index in active.ToList())
            {
                // The take is clamped to what the category still holds and to what is left, so the
                // sum of takes never exceeds maxEntries. Example: counts [1,10,10] with 9 gives
                // 1,3,3 in round one, then 1,1, ending at [1,4,4].
                var take = Math.Min(Math.Min(fair, counts[index] - takes[index]), remaining);
                takes[index] += take;
                remaining -= take;
                if (takes[index] == counts[index])
                    active.Remove(index);
            }
        }

        return takes;
    }

    /// <summary>A library-listing request that cannot be answered gets an explicit <c>not_ready</c> envelope:
    /// <c>disabled</c> (the listing toggled off) sets the <c>disabled</c> key to true; any other unusable index
    /// leaves the key out.</summary>
    public static LibraryFamiliesNotReady NotReady(bool disabled) => new(false, disabled ? true : null);

    /// <summary>The full sorted expansion of an index, cached per index, so the per-request work after the first
    /// call is the category filter and a cut - never a re-expansion or a re-sort.</summary>
    private static readonly ConditionalWeakTable<LibraryFamilyIndex, IReadOnlyList<LibraryFamilyEntry>> SortedRows = new();
    private static readonly ConditionalWeakTable<LibraryFamilyIndex, IReadOnlyList<LibraryShadowedFamily>> SortedShadowed = new();

    public static LibraryFamiliesAnswer Build(LibraryFamilyIndex index, IReadOnlySet<string> categories, int maxEntries)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntries);
        // The cache is keyed by the index instance, so the expansion and sort run once per index
        // and are dropped when that index is collected.
        var selected = SortedRows.GetValue(index, AllRowsSorted).AsEnumerable();
        // An empty category set means no filter, not an empty answer.
        if (categories.Count > 0)
            selected = selected.Where(row => categories.Contains(row.Category));
        // The rows are already sorted by category, and GroupBy keeps first-seen order, so
        // groups[i] stays in category order and lines up with quota[i].
        var groups = selected.GroupBy(row => row.Category, StringComparer.Ordinal)
            .Select(group => group.ToList()).ToList();
        var quota = FairShare([.. groups.Select(group => group.Count)], maxEntries);
        // Each group is cut to a prefix of its own sorted rows, so entries stay in the cached
        // order.
        var entries = groups.SelectMany((group, i) => group.Take(quota[i])).ToList();
        // Truncation is measured against the filtered rows, so rows in categories that were not
        // requested never set it.
        var truncated = groups.Sum(group => group.Count) > entries.Count;
        // The shadowed list takes the same category filter as the entries.
        var allShadowed = SortedShadowed.GetValue(index, AllShadowedSorted).AsEnumerable();
        if (categories.Count > 0)
            allShadowed = allShadowed.Where(family => categories.Contains(family.Category));
        // The filtered shadowed list is materialized once, so the count and the cut both come from
        // the same evaluation.
        var shadowedAll = allShadowed.ToList();
        var shadowed = shadowedAll.Take(MaxShadowed).ToList();
        // The omitted count is never negative: 250 shadowed families give 200 rows and 50 omitted,
        // while 30 give 0.
        return new LibraryFamiliesAnswer(true, index.Hash, truncated, entries, shadowed,
            Math.Max(0, shadowedAll.Count - MaxShadowed), index.RootStatuses);
    }

    /// <summary>Every row of the non-shadowed families, sorted once by category, family and type name (the cached
    /// sort); the cut to <c>max_entries</c> is the caller's job and always a prefix of this order.</summary>
    private static IReadOnlyList<LibraryFamilyEntry> AllRowsSorted(LibraryFamilyIndex index) =>
        [.. index.Families
            .Where(family => !index.IsShadowed(family))
            .SelectMany(family => Rows(family, index.LibraryName(family.Root)))
            .OrderBy(row => row.Category, StringComparer.Ordinal)
            .ThenBy(row => row.Family, StringComparer.Ordinal)
            .ThenBy(row => row.TypeName, StringComparer.Ordinal)];

    /// <summary>Every shadowed family in the index with the library that keeps its name and the one it is hidden in,
    /// sorted once by category, family and hidden library (the cached sort).</summary>
    private static IReadOnlyList<LibraryShadowedFamily> AllShadowedSorted(LibraryFamilyIndex index) =>
        [.. index.Families
            .Where(index.IsShadowed)
            .Select(family => new LibraryShadowedFamily(family.Category, family.FamilyName,
                index.LibraryName(index.Find(family.FamilyName, candidate => candidate.Category == family.Category).Root),
                index.LibraryName(family.Root)))
            .OrderBy(family => family.Category, StringComparer.Ordinal)
            .ThenBy(family => family.Family, StringComparer.Ordinal)
            .ThenBy(family => family.HiddenLibrary, StringComparer.Ordinal)];

    /// <summary>One row per type; a family whose types were not enumerated surfaces as a single type-less row so a
    /// caller still sees the family.</summary>
    private static IEnumerable<LibraryFamilyEntry> Rows(LibraryFamily family, string library)
    {
        // A family whose types are unknown, or that has no types, still yields one row: the type
        // name repeats the family name, the flag is false and all dimensions are null.
        if (!family.TypeNamesKnown || family.Types.Count == 0)
            return [new LibraryFamilyEntry(family.Category, family.FamilyName, family.FamilyName, false,
                new LibraryFamilyParams(null, null, null), library)];
        return family.Types.Select(type => new LibraryFamilyEntry(family.Category, family.FamilyName, type.Name, true,
            new LibraryFamilyParams(type.WidthMeters, type.DepthMeters, type.HeightMeters), library));
    }
}

public sealed record LibraryFamiliesAnswer(
    [property: JsonPropertyName("ready")] bool Ready,
    [property: JsonPropertyName("index_hash")] string IndexHash,
    [property: JsonPropertyName("truncated")] bool Truncated,
    [property: JsonPropertyName("entries")] IReadOnlyList<LibraryFamilyEntry> Entries,
    [property: JsonPropertyName("shadowed")] IReadOnlyList<LibraryShadowedFamily> Shadowed,
    [property: JsonPropertyName("shadowed_omitted")] int ShadowedOmitted,
    [property: JsonPropertyName("roots")] IReadOnlyList<LibraryRootStatus> Roots);

public sealed record LibraryShadowedFamily(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("family")] string Family,
    [property: JsonPropertyName("kept_library")] string KeptLibrary,
    [property: JsonPropertyName("hidden_library")] string HiddenLibrary);

/// <summary>The not_ready envelope: <c>disabled</c> is written only when it has a value.</summary>
public sealed record LibraryFamiliesNotReady(
    [property: JsonPropertyName("ready")] bool Ready,
    [property: JsonPropertyName("disabled")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Disabled);
