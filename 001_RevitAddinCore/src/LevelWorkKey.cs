using System.Globalization;

namespace RevitAddin.Core;

/// Identity of one Update-Levels demand: the sorted set of story name, elevation key and datum flag,
/// joined into one deterministic string.
public static class LevelWorkKey
{
    public const string TranslateThrew = " translate-threw";

    private const char PartSeparator = '|';

    /// The work key for a set of resolved level specs. Every story is included: a
    /// rename or flag change is work even when no story's elevation moved.
    public static string For(IReadOnlyList<LevelSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        // Ordinal sorting makes the key independent of spec order, and equal parts collapse into
        // one.
        var parts = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var spec in specs)
        {
            // The elevation is keyed through the view-provisioning key rather than raw metres.
            // Datum-ness is identity: flipping the flag changes the work.
            var key = ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters);
            // The name is upper-cased, so a rename that only changes letter case yields the same
            // key. A datum gets a "#datum" suffix, so flipping the flag changes the key.
            parts.Add(spec.Name.Value.ToUpperInvariant() + "@" + key.ToString(CultureInfo.InvariantCulture)
                + (spec.IsBuildingStory ? string.Empty : "#datum"));
        }
        // An empty spec list gives an empty key, which LevelUpdateBudget neither tracks nor
        // counts.
        return string.Join(PartSeparator, parts);
    }
}
