namespace RevitAddin.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The level's durable identity in the document: a stable UID beside the display name, so a renamed level is still recognised as the
/// same story.
/// </summary>
public static class LevelIdentity
{
    /// <summary>
    /// Whether two stories are one: the UID when BOTH carry one, else the name.
    /// </summary>
    public static bool SameStory(string? aUid, string aName, string? bUid, string bName)
        => !string.IsNullOrEmpty(aUid) && !string.IsNullOrEmpty(bUid)
            ? string.Equals(aUid, bUid, StringComparison.Ordinal)
            : string.Equals(aName, bName, StringComparison.Ordinal);

    /// <summary>Whether a non-empty UID <paramref name="a" /> equals <paramref name="b" />.</summary>
    public static bool SharesUid(string? a, string? b)
        => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.Ordinal);

    /// <summary>
    /// Whether the live level is a story the DSL declares: a spec sharing its UID, else the name-and-elevation reconcile.
    /// </summary>
    public static bool DeclaredInDsl(
        LevelState live, IReadOnlyList<LevelSpec> specs, IReadOnlyList<HeldOutLevel> heldOut)
    {
        ArgumentNullException.ThrowIfNull(specs);
        // The UID is checked first, so a renamed but stamped level is still declared before the
        // name-and-elevation reconcile runs.
        return specs.Any(spec => SharesUid(spec.Uid, live.Uid))
               || LevelReconcile.DeclaredInDsl(live.Name, live.ElevationMeters, specs, heldOut);
    }

    /// <summary>
    /// The story a live level already is, if any: the spec sharing its UID first, else the spec of the same identity
    /// (<see cref="LevelDrift.SameIdentity" />).
    /// </summary>
    public static LevelSpec? StoryOf(LevelState live, IReadOnlyList<LevelSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        // There are two passes, so a UID match anywhere in the list beats an identity match
        // earlier in it.
        foreach (var spec in specs)
            if (SharesUid(spec.Uid, live.Uid)) return spec;
        foreach (var spec in specs)
            if (LevelDrift.SameIdentity(spec.Name.Value, spec.ElevationMeters, live.Name, live.ElevationMeters)) return spec;
        return null;
    }

    /// <summary>Whether a level must be stamped: the story has a UID and the stamp differs from it.</summary>
    public static bool NeedsStamp(string? stampUid, string? storyUid)
        => !string.IsNullOrEmpty(storyUid) && !string.Equals(stampUid, storyUid, StringComparison.Ordinal);

    /// <summary>
    /// The key a level is named by in reverse: its stamp when it has one (or <c>null</c> when the stamp is not a design UID), else the
    /// baseline name, else the live name.
    /// </summary>
    public static string? ReverseKey(string? stampUid, string? baselineName, string liveName, IReadOnlySet<string> designUids)
    {
        ArgumentNullException.ThrowIfNull(liveName);
        ArgumentNullException.ThrowIfNull(designUids);
        // A stamped level never falls back to a name. A stamp outside the design UIDs gives null.
        if (!string.IsNullOrEmpty(stampUid)) return designUids.Contains(stampUid) ? stampUid : null;
        // An empty baseline name counts as absent and falls back to the live name.
        return !string.IsNullOrEmpty(baselineName) ? baselineName : liveName;
    }
}

/// <summary>
/// The identity stamp of a level: the UID and the story-membership flag written on it last.
/// </summary>
public readonly record struct LevelIdentityStamp(string Uid, bool? WrittenIsBuildingStory);
