namespace RevitAddin.Core;

/// <summary>
/// Remembers the UID→element identity of each Level the add-in
/// tracks so it survives a rename or an elevation edit.
///
/// Every value a Change Event delivers is AFTER-state: the old
/// identity is gone and only the element id carries across. So the
/// ledger is recorded at the write path and consulted on the edit
/// event to recover "this is still that Level".
///
/// The in-memory copy is rebuilt from the Levels' own identity
/// stamps. Stamps are authoritative over the ledger.
///
/// Kept free of Revit types so the arbitration stays unit-testable.
/// </summary>
public sealed class LevelIdentityLedger
{
    /// <summary>
    /// Holds only design-held Levels; human-added ones live in _humanAdded, so an element id never
    /// resolves through both maps at once.
    /// </summary>
    private readonly Dictionary<long, LevelIdentityEntry> _byId = new();
    private readonly Dictionary<string, long> _holderByUid = new(StringComparer.Ordinal);

    /// <summary>
    /// The stamped element per UID, whether or not the design spec
    /// holds it. Rebuild's holder choice reads it as the previous
    /// verdict.
    /// </summary>
    private readonly Dictionary<string, long> _stampHolderByUid =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Stays false until the first Rebuild and again after Reset; until then IsDisownedStamp
    /// reports no UID as disowned.
    /// </summary>
    private bool _rebuilt;

    /// <summary>
    /// The design export's UID set, replaced whole by SetDesignUids
    /// and cleared by Reset.
    /// </summary>
    private HashSet<string> _designUids = new(StringComparer.Ordinal);

    /// <summary>
    /// The design export's non-empty UIDs.
    /// </summary>
    public IReadOnlySet<string> DesignUids => _designUids;

    /// <summary>
    /// UIDs whose design holder was deleted in this session, with
    /// the design story's identity snapshot. Change Events carry only
    /// the AFTER identity, so a later draw at the same coordinates is
    /// indistinguishable from a delete-undo unless the human's delete
    /// is remembered.
    /// </summary>
    public HumanDeleteHolds DeletedStories { get; } = new(preserveNativeAbsence: false);

    /// <summary>
    /// Human-added Level ids and the AFTER identity that produced
    /// them. Rebuild drops those that turn out to carry a stamp of
    /// their own rather than a copied one.
    /// </summary>
    private readonly Dictionary<long, (string Name, double ElevationMeters)>
        _humanAdded = new();

    /// <summary>
    /// Last name and building-story flag posted to each Level.
    /// This is deliberately local-process history: the wire still
    /// carries exactly the field that was supplied. The memory lets
    /// the next bundle supply the complementary field without
    /// changing either half.
    /// </summary>
    private readonly Dictionary<long, PostedLevelFields> _posted = new();

    /// <summary>
    /// Elements the ledger can resolve: the design-held Levels
    /// followed by the human-added ones.
    /// </summary>
    public IReadOnlyCollection<long> KnownIds
        => _byId.Keys.Concat(_humanAdded.Keys).ToArray();

    /// <summary>
    /// Rebuild from the document's own stamps. Levels that carry
    /// no stamp are simply never found.
    ///
    /// A UID is held only if its Level is what some spec says the
    /// design Level holds right now. The previous rebuild's picks
    /// only decide between claimants of one UID; they are not
    /// grounds to keep a UID the spec no longer names.
    ///
    /// Returns, in ascending order, the ids of the Levels that carry
    /// a UID another Level holds.
    /// </summary>
    public IReadOnlyList<long> Rebuild(
        IReadOnlyList<StampedLevel> stamped,
        IReadOnlyList<LevelSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(stamped);
        ArgumentNullException.ThrowIfNull(specs);

        // Snapshot the stamp's prior holder before the rebuild
        // overwrites the shared stamp map.
        var previousHolders =
            new Dictionary<string, long>(_stampHolderByUid, StringComparer.Ordinal);

        // Only identity maps are cleared; human-added and posted memory outlive a rebuild and are
        // pruned below or by Forget.
        _byId.Clear();
        _holderByUid.Clear();
        _stampHolderByUid.Clear();
        _rebuilt = true;

        // Several elements can carry one UID: a Level the human
        // copied has the design Level's stamp while the design
        // Level still exists. One holder is picked per UID; it is
        // held only when the design spec names it.
        var copyIds = new List<long>();
        // Levels with an empty UID never compete for a holder.
        foreach (var uidClaimants in stamped
                     .Where(level => !string.IsNullOrEmpty(level.Uid))
                     .GroupBy(level => level.Uid, StringComparer.Ordinal))
        {
            // Kept whole: untrusted claimants dropped inside PickHolder still count as copies
            // below.
            var claimants = uidClaimants.ToList();
            var holder = PickHolder(claimants, previousHolders, specs);
            // Recorded even when the design does not hold the UID, so the next rebuild keeps the
            // same pick among claimants.
            _stampHolderByUid[holder.Uid] = holder.ElementId;
            // A spec without a UID matches by exact name here, so a holder can be held through its
            // name alone.
            if (DesignHolds(holder, specs))
            {
                _holderByUid[holder.Uid] = holder.ElementId;
                _byId[holder.ElementId] = new LevelIdentityEntry(
                    holder.Uid, holder.Name);
            }
            // Every other claimant of the UID is a copy, reported to
            // the caller whether or not the design holds the UID.
            copyIds.AddRange(claimants
                .Where(c => c.ElementId != holder.ElementId)
                .Select(c => c.ElementId));
        }
        // Human-added memory is dropped for every stamped element
        // that is not a copy.
        var copyIdSet = new HashSet<long>(copyIds);
        // Every stamped element that is not a copy loses its human-added memory, including one
        // whose UID is empty.
        foreach (var stamp in stamped)
            if (!copyIdSet.Contains(stamp.ElementId))
                _humanAdded.Remove(stamp.ElementId);

        // Grouping follows input order, so sorting is what makes the result ascending by element
        // id.
        copyIds.Sort();
        return copyIds;
    }

    /// <summary>
    /// Whether a stamped Level is what one of the add-in's
    /// specs says the design Level holds.
    ///
    /// A spec with a UID matches a Level sharing that UID; a spec
    /// with no UID of its own matches a Level with the same Name.
    /// </summary>
    public static bool DesignHolds(StampedLevel level, IReadOnlyList<LevelSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        // Name matching here is ordinal and case-sensitive, unlike DrawnKey, which upper-cases.
        return specs.Any(spec => spec.Uid.Length > 0
            ? LevelIdentity.SharesUid(spec.Uid, level.Uid)
            : string.Equals(spec.Name.Value, level.Name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Whether uid is stamped on a Level this context does not own.
    /// Meaningful only after Rebuild has run.
    /// </summary>
    public bool IsDisownedStamp(string uid)
        => _rebuilt && !string.IsNullOrEmpty(uid) && !_holderByUid.ContainsKey(uid);

    /// <summary>
    /// Remember a Level a human added, by the name and elevation it
    /// was added with. Never overwrites an identity the design
    /// already holds for the element.
    /// </summary>
    public void RecordHumanAdded(long elementId, string name, double elevationMeters)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A design-held identity takes precedence; the human-added record is ignored for such an
        // element.
        if (!_byId.ContainsKey(elementId))
            _humanAdded[elementId] = (name, elevationMeters);
    }

    /// <summary>
    /// Drop human-created memory for an element whose last extrinsic
    /// identity was the given name. Other identities, missing elements,
    /// and design memory are left untouched.
    /// </summary>
    public bool ForgetHumanAdded(long elementId, string name)
        => _humanAdded.TryGetValue(elementId, out var entry)
            && string.Equals(entry.Name, name, StringComparison.Ordinal)
            && _humanAdded.Remove(elementId);

    /// <summary>
    /// Remember that a Level holds a design UID. A later edit
    /// whose AFTER state has lost that UID — a rename or an
    /// elevation edit — can still be attributed to this Level.
    /// </summary>
    public void Record(long elementId, string uid, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(uid);
        ArgumentNullException.ThrowIfNull(name);

        // Clears the element's old UID, posted fields and stamp entries first, so a Level moving
        // to a new UID leaves nothing behind.
        Forget(elementId);
        _humanAdded.Remove(elementId);
        // One holder per UID: the previous holder stops resolving, though its posted fields are
        // kept.
        if (_holderByUid.TryGetValue(uid, out var previous) && previous != elementId)
            _byId.Remove(previous);

        _holderByUid[uid] = elementId;
        // The stamp map mirrors the stamp the element now carries.
        _stampHolderByUid[uid] = elementId;
        _byId[elementId] = new LevelIdentityEntry(uid, name);
    }

    /// <summary>
    /// Last name/BuildingStory pair posted from this Level, or the
    /// default value when this process has not posted the element.
    /// Default flag means unknown, not false.
    /// </summary>
    public PostedLevelFields LastPosted(long elementId)
        => _posted.TryGetValue(elementId, out var posted) ? posted : default;

    /// <summary>
    /// Remember exactly the fields this mutation put on the wire.
    /// Null fields mean the command did not carry a value; that is
    /// not a claim that the Level has no name or false flag.
    /// </summary>
    public void RecordPosted(long elementId, string? name, bool? isBuildingStory)
    {
        // Merges rather than replaces: posting ("L1", null) and then (null, true) leaves ("L1",
        // true).
        var previous = LastPosted(elementId);
        _posted[elementId] = new PostedLevelFields(
            name ?? previous.Name,
            isBuildingStory ?? previous.IsBuildingStory);
    }

    /// <summary>
    /// Forget only the selected members of the remembered pair.
    /// If no remembered field remains, the element entry disappears.
    /// </summary>
    public void ForgetPosted(long elementId, LevelField fields)
    {
        if (!_posted.TryGetValue(elementId, out var posted))
            return;
        // Clearing Name from ("L1", true) leaves (null, true); clearing both reaches default and
        // removes the entry.
        var next = new PostedLevelFields(
            fields.HasFlag(LevelField.Name) ? null : posted.Name,
            fields.HasFlag(LevelField.StoryFlag) ? null : posted.IsBuildingStory);
        if (next == default)
            _posted.Remove(elementId);
        else
            _posted[elementId] = next;
    }

    /// <summary>
    /// A story with a UID is keyed by the UID alone; otherwise by its upper-cased name and
    /// elevation.
    /// </summary>
    public static string DeleteKey(LevelIdentityEntry story)
        => story.Uid.Length > 0
            ? story.Uid
            : DrawnKey(story.Name, story.ElevationMeters);

    /// <summary>
    /// A spec matches a hold keyed by its UID or by its drawn name and elevation, so a hold taken
    /// before a UID existed still applies.
    /// </summary>
    public static bool IsDeleteHeld(LevelSpec spec, IReadOnlyCollection<string> held)
    {
        ArgumentNullException.ThrowIfNull(held);
        return held.Count > 0
            && ((spec.Uid.Length > 0 && held.Contains(spec.Uid))
                || held.Contains(DrawnKey(spec.Name.Value, spec.ElevationMeters)));
    }

    /// <summary>
    /// Upper-casing makes drawn keys case-insensitive: "Level 1" and "LEVEL 1" collide.
    /// </summary>
    private static string DrawnKey(string name, double? elevationMeters)
    {
        var upper = name.ToUpperInvariant();
        // Without an elevation the key is the bare upper-cased name, so "Level 1" gives "LEVEL 1".
        if (elevationMeters is not { } meters)
            return upper;
        return $"{upper}@{ViewProvisionPlan.LevelProvisionKey(meters)}";
    }

    /// <summary>
    /// Drop every mapping for an element, whether the Level was
    /// deleted outright or is about to be given a fresh UID.
    /// </summary>
    public void Forget(long elementId)
    {
        _humanAdded.Remove(elementId);
        _posted.Remove(elementId);
        // The UID mapping is removed only while it still points at this element; a newer holder
        // recorded by Record keeps it.
        if (_byId.Remove(elementId, out var entry)
            && _holderByUid.TryGetValue(entry.Uid, out var holder)
            && holder == elementId)
        {
            _holderByUid.Remove(entry.Uid);
        }
        // The stamp may be the add-in's own or the design's; either
        // way its holder is gone.
        foreach (var uid in _stampHolderByUid
                     .Where(pair => pair.Value == elementId)
                     .Select(pair => pair.Key)
                     .ToList())
            _stampHolderByUid.Remove(uid);
    }

    /// <summary>
    /// Design identity wins over human-added; a human-added entry resolves with an empty UID and
    /// its elevation, while design entries carry no elevation.
    /// </summary>
    public bool TryResolve(long elementId, out LevelIdentityEntry entry)
    {
        if (_byId.TryGetValue(elementId, out entry))
            return true;
        if (_humanAdded.TryGetValue(elementId, out var human))
        {
            entry = new LevelIdentityEntry(
                string.Empty,
                human.Name,
                human.ElevationMeters);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Null or empty UIDs never resolve.
    /// </summary>
    public long? HolderOf(string uid)
        => !string.IsNullOrEmpty(uid) && _holderByUid.TryGetValue(uid, out var id)
            ? id
            : null;

    public void SetDesignUids(IEnumerable<string> uids)
    {
        ArgumentNullException.ThrowIfNull(uids);
        // Replaced rather than mutated, so a set read earlier through DesignUids keeps its old
        // contents.
        _designUids = new HashSet<string>(
            uids.Where(uid => !string.IsNullOrEmpty(uid)),
            StringComparer.Ordinal);
    }

    public void Reset()
    {
        _byId.Clear();
        _holderByUid.Clear();
        _stampHolderByUid.Clear();
        // IsDisownedStamp reports nothing disowned again until the next Rebuild.
        _rebuilt = false;
        _humanAdded.Clear();
        _posted.Clear();
        DeletedStories.ClearDelivered();
        _designUids = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The winner among the elements stamped with one UID.
    ///
    /// Only trusted claimants compete. The previous rebuild's holder
    /// wins while it still claims the UID. Otherwise the first
    /// claimant, by ascending element id, whose name and elevation
    /// match a spec sharing the UID wins. Past that, the smallest id
    /// fixes an arbitrary but deterministic order.
    /// </summary>
    private static StampedLevel PickHolder(
        List<StampedLevel> claimants,
        Dictionary<string, long> previousHolders,
        IReadOnlyList<LevelSpec> specs)
    {
        // Ascending order makes both the spec scan and the final fallback deterministic regardless
        // of input order.
        claimants = [.. MonitoredLevels
            .TrustedClaimants(claimants, c => c.IsMonitoringLinkElement)
            .OrderBy(c => c.ElementId)];
        // Every claimant in a group shares one UID.
        var uid = claimants[0].Uid;
        // The previous pick stays sticky while it remains a trusted claimant, even if a later
        // claimant matches a spec better.
        if (previousHolders.TryGetValue(uid, out var previous)
            && claimants.Exists(c => c.ElementId == previous))
        {
            return claimants.Find(c => c.ElementId == previous);
        }
        // Specs are tried in list order, and within each spec claimants by ascending id.
        foreach (var spec in specs.Where(spec => LevelIdentity.SharesUid(spec.Uid, uid)))
            foreach (var claimant in claimants)
            {
                if (LevelDrift.SameIdentity(
                        spec.Name.Value, spec.ElevationMeters,
                        claimant.Name, claimant.ElevationMeters))
                {
                    return claimant;
                }
            }
        // No previous holder and no matching spec: the smallest element id wins.
        return claimants[0];
    }
}

/// <summary>
/// A Level carried through a rebuild with its identity stamp.
/// Structural rather than a tuple: the caller reads it off a live
/// snapshot and it travels through a public method, where member
/// names are the difference between checked and guessed.
/// </summary>
public readonly record struct StampedLevel(
    long ElementId, string Uid, string Name, double ElevationMeters,
    bool IsMonitoringLinkElement = false);

/// <summary>Structural rather than a tuple, for the reason
/// StampedLevel gives.</summary>
public readonly record struct LevelIdentityEntry(
    string Uid, string Name, double? ElevationMeters = null);
