namespace RevitAddin.Core;

/// <summary>
/// One planned stamp/unstamp on a level element. <see cref="ElementId"/> is what the revit-side applier looks the
/// element up by; the rest is a diagnostic trail. <see cref="PreviousUid"/> is what was already stamped onto that
/// element, when there is one, so an overwrite shows what it overwrote.
/// </summary>
public readonly record struct LevelStampChange(long ElementId, string LevelName, LevelSpec Story, string? PreviousUid);

/// <summary>
/// A Revit level two different stories have bound. <see cref="Holder"/> is the level's owner and
/// <see cref="Other"/> is the second story riding on it. <see cref="ElementId"/> names the element for the log.
/// </summary>
public readonly record struct SharedLevel(long ElementId, string LevelName, LevelSpec Holder, LevelSpec Other)
{
    /// <summary>
    /// Two stories of the building sharing one level.
    /// </summary>
    public bool BothStories => Holder.IsBuildingStory && Other.IsBuildingStory;
}

/// <summary>
/// Everything the Revit side must do to bring level element identity in line with the analyzer's levels.
/// Revit-free on purpose: the matching and planning happen here.
/// </summary>
public sealed class LevelIdentityPlan
{
    /// <summary>
    /// Uids of levels resolved by the uid their element already carries; these are not stamped again.
    /// </summary>
    public HashSet<string> ResolvedByUid { get; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Levels Lanlafen AI created, to be stamped with their story.
    /// </summary>
    public List<LevelStampChange> Stamps { get; } = new List<LevelStampChange>();

    /// <summary>
    /// Pre-existing levels to be bound to the story spec this run synced into them.
    /// </summary>
    public List<LevelStampChange> Binds { get; } = new List<LevelStampChange>();

    /// <summary>
    /// Levels whose binding to a story is to be removed.
    /// </summary>
    public List<LevelStampChange> Unbinds { get; } = new List<LevelStampChange>();

    /// <summary>
    /// Levels that two different stories have bound.
    /// </summary>
    public List<SharedLevel> Shared { get; } = new List<SharedLevel>();

    /// <summary>
    /// Bound levels whose parameters are to be rebaselined before a rise change is written.
    /// </summary>
    public List<LevelStampChange> RebaselineBinds { get; } = new List<LevelStampChange>();

    /// <summary>
    /// Bound levels whose declared line is to be rewritten to where the level actually is.
    /// </summary>
    public List<LevelStampChange> AdoptBinds { get; } = new List<LevelStampChange>();

    /// <summary>
    /// Conflicting writes detected on bound levels, recorded for the log.
    /// </summary>
    public List<LevelStampChange> BoundFlagConflicts { get; } = new List<LevelStampChange>();

    /// <summary>
    /// Stamps left on elements this run released; the applier scrubs them.
    /// </summary>
    public List<ReleasedBind> ReleasedBinds { get; } = new List<ReleasedBind>();

    /// <summary>
    /// Levels whose position in the model disagrees with the story that is monitoring them.
    /// </summary>
    public List<HeldLevel> MonitoredDisagreements { get; } = new List<HeldLevel>();

    /// <summary>
    /// True when the plan would write anything at all.
    /// </summary>
    public bool WritesStamps =>
        Stamps.Count > 0 || Binds.Count > 0 || Unbinds.Count > 0 || RebaselineBinds.Count > 0 || ReleasedBinds.Count > 0
        || AdoptBinds.Count > 0;
}

/// <summary>
/// A stamp stranded on an element this run released. The applier scrubs the identity markers on sight.
/// </summary>
public readonly record struct ReleasedBind(long ElementId, string LevelName, string Uid);

/// <summary>
/// Which links a levels.json rise change re-offsets rigidly rather than retargeting.
/// </summary>
public static class LevelMoveShape
{
    /// <summary>
    /// The elements referencing a level whose rise changes that see more than one rise across all the levels they
    /// reference (a level without an entry in <paramref name="riseByLevel"/> counts as a rise of 0).
    /// </summary>
    public static HashSet<long> Reshaped(
        IReadOnlyDictionary<long, double> riseByLevel,
        IReadOnlyDictionary<long, IReadOnlyCollection<long>> referencingByLevel)
    {
        Dictionary<long, HashSet<double>> risesByElement = new Dictionary<long, HashSet<double>>();
        var moved = new HashSet<long>();

        foreach (var (level, elements) in referencingByLevel)
        {
            // An unlisted level gives 0 here and still counts as a rise, so a level that stays put
            // sets that element apart from a level that moves.
            double rise = riseByLevel.GetValueOrDefault(level);
            foreach (long element in elements)
            {
                // One set per element gathers the rises of every level it references, across all
                // levels rather than per level.
                if (!risesByElement.TryGetValue(element, out var rises))
                    risesByElement[element] = rises = new HashSet<double>();
                rises.Add(rise);

                // Only a level listed in riseByLevel marks an element as moved. An element that
                // touches no changing level is never reported, whatever rises it sees.
                if (riseByLevel.ContainsKey(level))
                    moved.Add(element);
            }
        }

        var reshaped = new HashSet<long>();
        // Example: an element on level A (rise 0.5) and unlisted level B collects {0.5, 0} and is
        // reshaped. One on A and C, both rising 0.5, collects {0.5} and is not. Rises compare by
        // exact double equality, and an explicit rise of 0 equals an unlisted level.
        foreach (long element in moved.Where(element => risesByElement[element].Count > 1))
            reshaped.Add(element);
        return reshaped;
    }
}

/// <summary>
/// Finds levels by name.
/// </summary>
public static class LevelNameMatch
{
    /// <summary>
    /// The index of the one level whose name is exactly <paramref name="name"/>; -1 when there is none, more than
    /// one, or the name is empty.
    /// </summary>
    public static int IndexOf<T>(IReadOnlyList<T> levels, Func<T, string> nameOf, string name)
    {
        return Single(levels, nameOf, name);
    }

    /// <summary>
    /// The index of the first level whose name differs from <paramref name="name"/> only in case; -1 when the name
    /// is empty, an exact match exists, or no level matches.
    /// </summary>
    public static int CaseVariantIndex<T>(IReadOnlyList<T> levels, Func<T, string> nameOf, string name)
    {
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(nameOf);
        // Any exact match takes precedence over case variants, so this reports only a level that
        // differs from the name by case alone. A null name also gives -1.
        if (string.IsNullOrEmpty(name)
            || levels.Any(level => string.Equals(nameOf(level), name, StringComparison.Ordinal)))
            return -1;

        for (int i = 0; i < levels.Count; i++)
        {
            // When several levels differ only in case, the lowest index wins; unlike the exact
            // lookup, there is no ambiguity check.
            if (string.Equals(nameOf(levels[i]), name, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    private static int Single<T>(IReadOnlyList<T> levels, Func<T, string> nameOf, string name)
    {
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(nameOf);
        // A null or empty name never matches, even when some level's name is empty.
        if (string.IsNullOrEmpty(name))
            return -1;

        int found = -1;
        for (int i = 0; i < levels.Count; i++)
        {
            if (string.Equals(nameOf(levels[i]), name, StringComparison.Ordinal))
            {
                // A second exact match makes the name ambiguous, so duplicates yield -1 rather
                // than the first hit.
                if (found >= 0)
                    return -1;
                found = i;
            }
        }
        return found;
    }
}

/// <summary>
/// How Lanlafen AI names a modelling level.
/// </summary>
public static class LevelNaming
{
    /// <summary>
    /// The derived level name for a story: <c>Story (Lanlafen AI)</c>.
    /// </summary>
    public static string Derived(string storyName)
    {
        // OwnedLevelName compares against this exact text, so changing the suffix changes which
        // current names are kept.
        return storyName + " (Lanlafen AI)";
    }

    /// <summary>
    /// The name this run holds for a level: the current name while it is exactly the derived name and the story
    /// name is among <paramref name="unownedNames"/>; otherwise the story name.
    /// </summary>
    public static string OwnedLevelName(string storyName, string currentName, IReadOnlyCollection<string> unownedNames)
    {
        ArgumentNullException.ThrowIfNull(unownedNames);
        // Example: story "L2" whose current name is Derived("L2"), with "L2" in unownedNames,
        // keeps the derived name. Any other current name, or "L2" missing from unownedNames, gives
        // back "L2". The comparison is ordinal, so a case difference falls back to the story name.
        return string.Equals(currentName, Derived(storyName), StringComparison.Ordinal)
               && unownedNames.Contains(storyName, StringComparer.Ordinal)
            ? currentName
            : storyName;
    }
}

/// <summary>
/// A Revit level as the matcher sees it, reduced to what identity needs: exact name, elevation, and whether this tool
/// is the one writing it.
/// </summary>
/// <param name="Name">The level's exact Revit name.</param>
/// <param name="ElevationMeters">The level's elevation in meters, for matching against the analyzer's heights.</param>
/// <param name="IsMaintained">
/// True for a level this tool writes. <b>Only such a level is matched by elevation.</b>
/// </param>
/// <param name="IsMonitoringLinkElement">
/// True for a level one of the current levels.json's stories is wired to as its level-monitoring link.
/// </param>
public readonly record struct ExistingLevel(
    string Name,
    double ElevationMeters,
    bool IsMaintained,
    bool IsMonitoringLinkElement = false);

/// <summary>
/// A story's spec together with the level that holds it in the model now.
/// </summary>
public readonly record struct HeldLevel(LevelSpec Spec, ExistingLevel Holder);
