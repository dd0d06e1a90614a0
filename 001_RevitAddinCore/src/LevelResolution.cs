
namespace RevitAddin.Core;

public static class LevelResolution
{
    /// Pick the existing level a target story resolves to, as an index into <paramref name="levels"/>
    /// (-1 when there is nothing to pick from). The string-name overload is for internal lookups (level
    /// bubbles) that have no contracts story identity; story resolution uses the <paramref name="story"/>
    /// overload.
    ///
    /// Identity comes before name, because name is not unique: two stories may both read "Level 1".
    /// When neither identity nor name resolves, the nearest elevation wins, and an equal distance is
    /// broken by the lower Revit id.
    public static int PickIndex(
        IReadOnlyList<LevelCandidate> levels, double targetElevationFeet, string? name = null
    )
    {
        // With no Uid, only the name can resolve identity before the elevation fallback.
        return PickIndex(levels, targetElevationFeet, uid: null, name);
    }

    public static int PickIndex(
        IReadOnlyList<LevelCandidate> levels, double targetElevationFeet, LevelRef story
    )
    {
        return PickIndex(levels, targetElevationFeet, story.Uid, name: story.Name.Value);
    }

    /// Whether <paramref name="story"/> names a level that nothing in the document is — neither by
    /// identity (the Uid, through trusted claimants) nor by name. Such a story's elements are built on
    /// whatever level is nearest by elevation. False when there are no levels or the story is empty.
    public static bool NamesAMissingLevel(IReadOnlyList<LevelCandidate> levels, LevelRef story)
    {
        ArgumentNullException.ThrowIfNull(levels);

        // Short-circuits to false on an empty document or an empty story, before any identity
        // lookup.
        return levels.Count > 0 && !story.IsEmpty && IdentityIndex(levels, story.Uid, story.Name.Value) < 0;
    }

    private static int PickIndex(
        IReadOnlyList<LevelCandidate> levels, double targetElevationFeet, string? uid, string? name
    )
    {
        ArgumentNullException.ThrowIfNull(levels);
        if (levels.Count == 0)
            return -1;

        // Identity and name first; another level may carry the same name by coincidence, so the
        // elevation fallback only runs when neither resolves.
        int identity = IdentityIndex(levels, uid, name);
        if (identity >= 0)
            return identity;

        // Index 0 seeds the search, so a non-empty list always yields an index.
        int best = 0;
        double bestDistance = Math.Abs(levels[0].ElevationFeet - targetElevationFeet);
        for (int i = 1; i < levels.Count; i++)
        {
            double distance = Math.Abs(levels[i].ElevationFeet - targetElevationFeet);
            // A candidate replaces the best only when strictly nearer, or equally near with a
            // lower Revit id. A NaN distance fails both tests and never replaces the best.
            // Example: target 10 ft, levels at 8 ft (id 5) and 12 ft (id 3): both are 2 ft away,
            // so id 3 wins.
            if (!(distance < bestDistance) && (distance != bestDistance || levels[i].Id >= levels[best].Id))
                continue;
            best = i;
            bestDistance = distance;
        }
        return best;
    }

    /// The index `story`'s own level holds, or -1 — the same Uid-then-name order as the element lookup,
    /// so an element and the view it is laid into end up on the same Revit level.
    public static int IdentityIndex(IReadOnlyList<LevelCandidate> levels, LevelRef story)
    {
        ArgumentNullException.ThrowIfNull(levels);
        return IdentityIndex(levels, story.Uid, story.Name.Value);
    }

    private static int IdentityIndex(IReadOnlyList<LevelCandidate> levels, string? uid, string? name)
    {
        // Revit's own identity first. A monitoring-link level carries the same UniqueId as the level it
        // monitors, so the claimants sharing the Uid are filtered through the trusted ones.
        if (!string.IsNullOrEmpty(uid))
        {
            // Only claimants whose Uid matches are offered. FirstOrDefault(-1) means no trusted
            // claimant, and lookup falls through to the name.
            var host = MonitoredLevels.TrustedClaimants(
                    Enumerable.Range(0, levels.Count).Where(i => LevelIdentity.SharesUid(levels[i].Uid, uid)),
                    i => levels[i].IsMonitoringLinkElement)
                .FirstOrDefault(-1);
            if (host >= 0)
                return host;
        }

        int byName = LevelNameMatch.IndexOf(levels, level => level.Name, name);
        // No level carries the name, so there is no identity match and the caller falls back to
        // elevation.
        if (byName < 0)
            return -1;

        // A name match counts only when the matched level and the story are the same story.
        return LevelIdentity.SameStory(levels[byName].Uid, name, uid, name) ? byName : -1;
    }
}
