namespace RevitAddin.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The pure verdict over one level: given the live level and the state the last write left behind, say whether a human moved it and in
/// which of the three own fields (name, elevation, story flag).
/// </summary>
public static class LevelDrift
{
    /// <summary>
    /// Whether two states name the same level: the same name (ordinal) and the same provision key for the elevation
    /// (<see cref="ViewProvisionPlan.LevelProvisionKey" />).
    /// </summary>
    public static bool SameIdentity(string aName, double aElevationMeters, string bName, double bElevationMeters)
    {
        ArgumentNullException.ThrowIfNull(aName);
        ArgumentNullException.ThrowIfNull(bName);
        // Identity compares elevations by provision key, not exactly, so two elevations that fall
        // under the same key count as one level. SameWrittenState below is the exact test.
        return string.Equals(aName, bName, StringComparison.Ordinal)
            && ViewProvisionPlan.LevelProvisionKey(aElevationMeters) == ViewProvisionPlan.LevelProvisionKey(bElevationMeters);
    }

    /// <summary>
    /// Whether two states are exactly the state the plugin wrote: the same name and the same finite elevation, with no tolerance.
    /// </summary>
    public static bool SameWrittenState(string aName, double aElevationMeters, string bName, double bElevationMeters)
    {
        ArgumentNullException.ThrowIfNull(aName);
        ArgumentNullException.ThrowIfNull(bName);
        // Both elevations must be finite. Two infinite elevations compare equal with ==, but they
        // still fail here and so count as moved.
        return string.Equals(aName, bName, StringComparison.Ordinal)
            && double.IsFinite(aElevationMeters) && double.IsFinite(bElevationMeters) && aElevationMeters == bElevationMeters;
    }

    /// <summary>
    /// Whether the live level moved off the state the last write left there. A <c>null</c> baseline is no verdict and answers false.
    /// </summary>
    public static bool HumanMoved(string liveName, double liveElevationMeters, LevelState? baseline)
    {
        ArgumentNullException.ThrowIfNull(liveName);
        // A null baseline gives no verdict, so this answers false rather than reporting a move.
        return baseline is LevelState prior && !SameWrittenState(prior.Name, prior.ElevationMeters, liveName, liveElevationMeters);
    }

    /// <summary>
    /// WHICH own fields moved: name and elevation against the baseline, the story flag against the flag last written. A <c>null</c>
    /// baseline or written flag contributes nothing.
    /// </summary>
    public static LevelField HumanMovedFields(LevelState live, LevelState? baseline, bool? writtenIsBuildingStory)
    {
        var moved = LevelField.None;
        if (baseline is { } prior)
        {
            if (!string.Equals(prior.Name, live.Name, StringComparison.Ordinal)) moved |= LevelField.Name;
            // This is an exact comparison with no tolerance, the same as SameWrittenState. Any
            // difference in elevation marks it as moved.
            if (prior.ElevationMeters != live.ElevationMeters) moved |= LevelField.Elevation;
        }
        // The story flag is checked against the flag last written, not against the baseline. A
        // null written flag never marks it.
        if (writtenIsBuildingStory is { } flag && flag != live.IsBuildingStory)
            moved |= LevelField.StoryFlag;
        return moved;
    }

    /// <summary>
    /// The per-field changes for a level (<paramref name="elementId" />) stamped with <paramref name="key" />: the elevation always; the
    /// name and the story flag when they moved, or when they differ from what was last posted.
    /// </summary>
    public static IReadOnlyList<ChangedField> OwnFieldChanges(
        long elementId, string key, LevelState live, LevelState? baseline, bool? writtenIsBuildingStory, PostedLevelFields lastPosted)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // The elevation always goes first, so the list is never empty.
        var changes = new List<ChangedField> { new(key, "elevation", live.ElevationMeters, elementId) };
        var moved = HumanMovedFields(live, baseline, writtenIsBuildingStory);
        // The name is sent when it moved, and also when the live name differs from the last posted
        // one. A null posted name adds nothing.
        if (moved.HasFlag(LevelField.Name)
            || (lastPosted.Name is { } postedName && !string.Equals(postedName, live.Name, StringComparison.Ordinal)))
            changes.Add(new(key, "name", live.Name, elementId));
        if (moved.HasFlag(LevelField.StoryFlag)
            || (lastPosted.IsBuildingStory is { } postedFlag && postedFlag != live.IsBuildingStory))
            changes.Add(new(key, "is_building_story", live.IsBuildingStory, elementId));
        return changes;
    }

    /// <summary>
    /// What may be put back for this level, per own field: a moved field whose value differs from the story the level refers to is HELD.
    /// When no story is found, every moved field is held. <see cref="LevelHold.Rebaseline" /> is true when some moved field is not held.
    /// </summary>
    public static LevelHold Hold(LevelState live, LevelState? baseline, bool? writtenIsBuildingStory, IReadOnlyList<LevelSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        var moved = HumanMovedFields(live, baseline, writtenIsBuildingStory);
        // When nothing moved, nothing is held and there is no rebaseline.
        if (moved == LevelField.None) return new(LevelField.None, Rebaseline: false);
        // When no story is found, every moved field is held. Held then equals moved, so Rebaseline
        // stays false.
        if (StoryOfMovedLevel(live, baseline, specs) is not { } story) return new(moved, Rebaseline: false);
        var held = LevelField.None;
        if (moved.HasFlag(LevelField.Name) && !string.Equals(story.Name.Value, live.Name, StringComparison.Ordinal))
            held |= LevelField.Name;
        if (moved.HasFlag(LevelField.Elevation) && story.ElevationMeters != live.ElevationMeters) held |= LevelField.Elevation;
        if (moved.HasFlag(LevelField.StoryFlag) && story.IsBuildingStory != live.IsBuildingStory) held |= LevelField.StoryFlag;
        // Rebaseline is true when at least one moved field already matches the story. Example:
        // Name and Elevation both moved, and the story carries the live name but a different
        // elevation. Then only Elevation is held, and Rebaseline is true.
        return new(held, Rebaseline: held != moved);
    }

    /// <summary>
    /// The story a moved level refers to: the spec sharing its UID, else the spec named as the baseline was, else the spec named as the
    /// live level is.
    /// </summary>
    public static LevelSpec? StoryOfMovedLevel(LevelState live, LevelState? baseline, IReadOnlyList<LevelSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        LevelSpec? byName = null;
        LevelSpec? byBaselineName = null;
        foreach (var spec in specs)
        {
            // A UID match returns at once and beats any earlier name match.
            if (LevelIdentity.SharesUid(spec.Uid, live.Uid)) return spec;
            // ??= keeps the first match in list order.
            byName ??= string.Equals(spec.Name.Value, live.Name, StringComparison.Ordinal) ? spec : null;
            byBaselineName ??= baseline is { } prior && string.Equals(spec.Name.Value, prior.Name, StringComparison.Ordinal) ? spec : null;
        }
        // The baseline name wins over the live name, so a renamed level still finds the story it
        // was named for.
        return byBaselineName ?? byName;
    }

    /// <summary>
    /// The state the write left the level at: the live state, with the held fields pinned to the baseline's values. Without a baseline,
    /// the live state.
    /// </summary>
    public static LevelState BaselineAfterWrite(LevelState live, LevelState? baseline, LevelField held)
    {
        if (baseline is not LevelState prior) return live;
        var written = live with { Name = held.HasFlag(LevelField.Name) ? prior.Name : live.Name };
        // Only name and elevation are pinned. The story flag stays at its live value even when it
        // is held.
        written = written with { ElevationMeters = held.HasFlag(LevelField.Elevation) ? prior.ElevationMeters : live.ElevationMeters };
        return written;
    }
}

/// <summary>
/// What a level's hold left: the HELD fields (name, elevation, story flag) and whether some moved field was not held.
/// </summary>
public readonly record struct LevelHold(LevelField Held, bool Rebaseline);

/// <summary>A level's move the model refused: the level, its name and the elevation it was meant to reach.</summary>
public readonly record struct RefusedLevelMove(long LevelId, string Name, double TargetElevationFeet);

/// <summary>
/// This finds the commands that must wait because a level they depend on is missing, or its move
/// was refused.
/// </summary>
public static class LevelHeldCommands
{
    /// <summary>
    /// The source names of the commands held by a level: those naming a level that stands nowhere
    /// (<see cref="NamingMissingLevels" />), plus those whose level, by reference or by the nearest elevation (in the document or at the
    /// refused target elevations), is one whose move was refused.
    /// </summary>
    public static HashSet<string> On(IEnumerable<IElementCommand> commands, IReadOnlyList<LevelCandidate> documentLevels, IReadOnlyCollection<RefusedLevelMove> refused, IReadOnlyList<LevelSpec>? stories = null)
    {
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(documentLevels);
        ArgumentNullException.ThrowIfNull(refused);
        // With no document levels, no command is held, and the missing-level check is skipped as
        // well.
        if (documentLevels.Count == 0) return new(StringComparer.Ordinal);
        // ToDictionary throws if two refused moves share a LevelId.
        var targetById = refused.ToDictionary(move => move.LevelId, move => move.TargetElevationFeet);
        // These are the document levels with each refused level placed at its target elevation. An
        // elevation use can then match the level where it should have stood as well as where it
        // stands now.
        var asDesigned = documentLevels.Select(level =>
            targetById.TryGetValue(level.Id, out var target)
                ? level with { ElevationFeet = target } : level).ToArray();
        // The commands are materialised once, because they are walked twice below.
        var commandList = commands as IReadOnlyList<IElementCommand> ?? [.. commands];
        var naming = NamingMissingLevels(commandList, documentLevels, stories);
        var heldBySource = new HashSet<string>(naming.Keys, StringComparer.Ordinal);
        // A referenced use resolves by identity only. Only a use that goes by elevation alone is
        // matched by its nearest level, both in the document and in the designed layout.
        heldBySource.UnionWith(commandList.Where(command =>
            InventedDatumDemand.UsesOf(command).Any(use =>
                use.Reference is { } reference ? InHeldSet(documentLevels, LevelResolution.IdentityIndex(documentLevels, reference), targetById)
                : use.ByElevationAlone && use.ElevationMeters is { } e && (InHeldSet(documentLevels, Nearest(documentLevels, e), targetById) || InHeldSet(asDesigned, Nearest(asDesigned, e), targetById))))
            .Select(command => command.SourceName));
        return heldBySource;
    }

    /// <summary>
    /// The commands naming a level that resolves to no document level and whose story stands at no document level, mapped to the first
    /// such level name.
    /// </summary>
    public static IReadOnlyDictionary<string, string> NamingMissingLevels(IEnumerable<IElementCommand> commands, IReadOnlyList<LevelCandidate> documentLevels, IReadOnlyList<LevelSpec>? stories = null)
    {
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(documentLevels);
        var naming = new Dictionary<string, string>(StringComparer.Ordinal);
        if (documentLevels.Count == 0) return naming;
        foreach (var command in commands)
            foreach (var use in InventedDatumDemand.UsesOf(command))
                if (use.Reference is { } reference
                    && LevelResolution.IdentityIndex(documentLevels, reference) < 0 && StandsNowhere(reference, documentLevels, stories))
                {
                    // Each source keeps its first missing level name. The break moves on to the
                    // next command after the first hit.
                    naming.TryAdd(command.SourceName, reference.Name.Value);
                    break;
                }
        return naming;
    }

    // A reference stands when one of the stories it names shares a provision key with a document level.
    private static bool StandsNowhere(LevelRef reference, IReadOnlyList<LevelCandidate> documentLevels, IReadOnlyList<LevelSpec>? stories)
        => !(stories ?? []).Any(story => reference.Equals(new LevelRef(story.Name, story.Uid)) && documentLevels.Any(level => ViewProvisionPlan.LevelProvisionKey(RevitLengthUnits.ToMeters(level.ElevationFeet)) == ViewProvisionPlan.LevelProvisionKey(story.ElevationMeters)));

    /// <summary>
    /// Passing an empty reference makes the pick go by elevation alone. The meters are converted to
    /// feet to match the candidates.
    /// </summary>
    private static int Nearest(IReadOnlyList<LevelCandidate> levels, double elevationMeters) =>
        LevelResolution.PickIndex(levels, RevitLengthUnits.ToFeet(elevationMeters), LevelRef.Empty);

    /// <summary>
    /// A negative index means no level was picked. Only the keys of the held map are consulted.
    /// </summary>
    private static bool InHeldSet(IReadOnlyList<LevelCandidate> levels, int index, Dictionary<long, double> held) =>
        index >= 0 && held.ContainsKey(levels[index].Id);
}
