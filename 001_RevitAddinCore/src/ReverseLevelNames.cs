namespace RevitAddin.Core;

/// <summary>
/// Reverse story renaming: maps the names of built document levels to Lanlafen AI story names, applied to the level fields
/// (level, base_level, top_level) of the reverse path's element specs and changed fields.
/// </summary>
public sealed class ReverseLevelNames
{
    /// <summary>No level resolves through a map.</summary>
    public static ReverseLevelNames None { get; } = new(new Dictionary<string, string>(StringComparer.Ordinal));

    // key: the document level's Revit name (exactly, ordinal); value: the story's DslName
    private readonly IReadOnlyDictionary<string, string> _storyByLevelName;

    private ReverseLevelNames(IReadOnlyDictionary<string, string> storyByLevelName) => _storyByLevelName = storyByLevelName;

    /// <summary>
    /// Maps built document level names onto Lanlafen AI story names: each built story claims the document level picked for its
    /// elevation and name. A level claimed by several distinct stories maps only to the one whose name it carries; stories not built in
    /// this document stay unmapped.
    /// </summary>
    public static ReverseLevelNames Build(IReadOnlyList<LevelCandidate> documentLevels, IReadOnlyList<LevelSpec> stories)
    {
        // each built story picks its level; the claims are grouped by the picked level's id
        var claims = new Dictionary<long, List<LevelSpec>>();
        foreach (var story in stories)
        {
            // Unbuilt stories are skipped here, so they never claim a level and stay unmapped.
            if (!IsBuilt(story, documentLevels)) continue;
            // The story's elevation is converted to feet to match the document levels. The pick
            // uses both the elevation and the story's name and uid.
            var index = LevelResolution.PickIndex(documentLevels, RevitLengthUnits.ToFeet(story.ElevationMeters),
                new LevelRef(story.Name, story.Uid));
            // Claims are grouped by level id, so two stories picking the same level land in one
            // list.
            var claimedBy = documentLevels[index].Id;
            if (!claims.TryGetValue(claimedBy, out var forLevel)) claims[claimedBy] = forLevel = [];
            forLevel.Add(story);
        }
        var storyByLevelName = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var level in documentLevels)
        {
            // A level no story claimed gets no entry, and Apply leaves its name unchanged.
            if (!claims.TryGetValue(level.Id, out var forLevel)) continue;
            var story = StoryOf(level.Name, forLevel);
            // The map is keyed by name. If two document levels share a name, the later level in
            // documentLevels overwrites the earlier one's story.
            if (story is not null) storyByLevelName[level.Name] = story;
        }
        return new ReverseLevelNames(storyByLevelName);
    }

    /// <summary>The spec with its renamed level fields translated to story names; returns the same instance when none match.</summary>
    public ElementSpec Apply(ElementSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Checking first lets an unchanged spec come back as the same instance.
        if (!spec.Fields.Any(field => IsRenamed(field.Key, field.Value))) return spec;
        var fields = new Dictionary<string, object?>(spec.Fields.Count);
        foreach (var (name, value) in spec.Fields)
            fields[name] = IsRenamed(name, value) ? _storyByLevelName[(string)value!] : value;
        return spec with { Fields = fields };
    }

    /// <summary>The same translation over a list of changed fields; returns the same list when none match.</summary>
    public IReadOnlyList<ChangedField> Apply(IReadOnlyList<ChangedField> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        if (!changes.Any(change => IsRenamed(change.Field, change.Value))) return changes;
        return [.. changes.Select(change => IsRenamed(change.Field, change.Value)
            ? change with { Value = _storyByLevelName[(string)change.Value!] }
            : change)];
    }

    /// <summary>Built when a document level carries the story's name, or a document level sits at its elevation.</summary>
    private static bool IsBuilt(LevelSpec story, IReadOnlyList<LevelCandidate> documentLevels)
    {
        var key = ViewProvisionPlan.LevelProvisionKey(story.ElevationMeters);
        // Either test alone counts: an exact ordinal name match, or an equal provision key for the
        // elevation.
        return documentLevels.Any(level => string.Equals(level.Name, story.Name.Value, StringComparison.Ordinal)
            || ViewProvisionPlan.LevelProvisionKey(RevitLengthUnits.ToMeters(level.ElevationFeet)) == key);
    }

    // duplicate story records can both claim one level; they count once
    private static string? StoryOf(string levelName, List<LevelSpec> hosted)
    {
        // Records with the same DslName collapse to the first one.
        var distinct = hosted.DistinctBy(story => story.DslName, StringComparer.Ordinal).ToList();
        var named = LevelNameMatch.IndexOf(distinct, story => story.Name.Value, levelName);
        // With no name match, a single distinct claimant still maps, but several leave the level
        // unmapped.
        if (named < 0) return distinct.Count == 1 ? distinct[0].DslName : null;
        return distinct[named].DslName;
    }

    /// <summary>
    /// Only these three field names are translated. Another field holding a level name is left as
    /// it is.
    /// </summary>
    private static readonly HashSet<string> _levelFields = new(StringComparer.Ordinal) { "level", "base_level", "top_level" };
    private bool IsRenamed(string field, object? value) => _levelFields.Contains(field) && value is string name && _storyByLevelName.ContainsKey(name);
}
