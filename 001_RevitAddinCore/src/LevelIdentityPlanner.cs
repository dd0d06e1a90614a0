namespace RevitAddin.Core;

/// <summary>
/// Claims the project's levels for the design's stories. The reconcile tells the
/// situations a tracked level can be in apart before it corrects anything:
///
/// - a stamped level IS the story the design names; an edit there is the
///   design's to overwrite, unless <see cref="HeardTheHumansEdit"/> finds that a
///   human moved the level off its accepted <see cref="LiveLevel.Baseline">baseline</see>
///   to what the design already says, in which case it is rebaselined;
/// - a stamped level whose elevation was moved away from the design's story is
///   released from that story's uid;
/// - a design story nobody claims is bound to the level standing at its elevation,
///   and a level already claimed by another design story reads <see cref="SharedLevel"/>.
///
/// Stamps the design no longer carries are released, bound levels still wearing a
/// stock template name are adopted, and bound levels whose building-story flag
/// disagrees with the design are noted.
/// </summary>
public static class LevelIdentityPlanner
{
    /// <summary>
    /// Both lists must be non-null. With no specs, every stamped level that is neither maintained
    /// nor monitored ends up released.
    /// </summary>
    public static LevelIdentityPlan Plan(
        IReadOnlyList<LiveLevel> levels,
        IReadOnlyList<LevelSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(specs);

        // Holders are taken once from the input and never re-derived, so later steps still see
        // holders that ResolveByIdentity unbinds and must filter them out themselves.
        var holders = HoldersByUid(levels);
        var plan = new LevelIdentityPlan();

        // The order matters because each step reads what the earlier ones wrote to the plan.
        ResolveByIdentity(holders, specs, plan);
        StampMaintainedLevels(levels, holders, specs, plan);
        // Reads ResolvedByUid and Unbinds from the two steps above: a story already resolved or
        // stamped is not bound again, and an unbound level's old claim no longer blocks it.
        BindTemplateLevels(levels, specs, plan);
        // Must follow binding, since a level a template bind takes over is not released.
        ReleaseBindsTheDesignDropped(levels, specs, plan);
        // Needs Unbinds, Shared and Binds to be complete.
        AdoptStockNamedBinds(levels, holders, specs, plan);
        // Must run after adoption, because adopted levels are skipped here.
        NoteBoundStoryFlags(levels, holders, specs, plan);

        return plan;
    }

    // One holder per uid: the oldest of its trusted claimants.
    private static Dictionary<string, LiveLevel> HoldersByUid(IReadOnlyList<LiveLevel> levels)
    {
        var byUid = new Dictionary<string, LiveLevel>(StringComparer.Ordinal);
        foreach (var group in levels
                     .Where(l => l.StampUid.Length > 0)
                     .GroupBy(l => l.StampUid, StringComparer.Ordinal))
        {
            // The lowest ElementId wins, so a uid stamped on several levels gets the same holder
            // whatever the input order.
            byUid[group.Key] = MonitoredLevels
                .TrustedClaimants(group, l => l.IsMonitoringLinkElement)
                .OrderBy(l => l.ElementId)
                .First();
        }
        return byUid;
    }

    private static void ResolveByIdentity(
        Dictionary<string, LiveLevel> holders,
        IReadOnlyList<LevelSpec> specs,
        LevelIdentityPlan plan)
    {
        foreach (var spec in specs)
        {
            // A spec with no uid, or whose uid no level holds, is left to stamping and template
            // binding.
            if (spec.Uid.Length == 0 || !holders.TryGetValue(spec.Uid, out var holder))
            {
                continue;
            }

            // Elevations compare by provision key, so two values with the same key count as
            // unmoved.
            var elevationMoved = ViewProvisionPlan.LevelProvisionKey(holder.ElevationMeters)
                                 != ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters);

            // A monitored holder is not unbound. The disagreement is recorded once per uid, and
            // resolving the uid keeps template binding from handing the story to another level.
            if (!holder.Maintained && elevationMoved && !AwaitsTheHumansDrag(holder, spec)
                && holder.IsMonitoringLinkElement)
            {
                if (plan.ResolvedByUid.Add(spec.Uid))
                {
                    plan.MonitoredDisagreements.Add(new HeldLevel(
                        spec,
                        new ExistingLevel(holder.Name, holder.ElevationMeters, false, true)));
                }
            }
            else if (!holder.Maintained && elevationMoved && !AwaitsTheHumansDrag(holder, spec))
            {
                // The holder's elevation was moved off the design's story, and not by a
                // drag the design awaits: the uid is released rather than refused or
                // pulled back, so the level becomes one the design says nothing about.
                if (plan.Unbinds.All(u => u.ElementId != holder.ElementId))
                {
                    // The uid stays unresolved, so template binding may bind the story to the
                    // level now at its elevation. The element check keeps one unbind per level
                    // when two specs share a uid.
                    plan.Unbinds.Add(new LevelStampChange(
                        holder.ElementId, holder.Name, spec, holder.StampUid));
                }
            }
            else
            {
                // Maintained holders, unmoved holders and drags the design awaits all keep the
                // story resolved.
                plan.ResolvedByUid.Add(spec.Uid);

                // Only an untracked, unmonitored holder whose human edits already match the design
                // is rebaselined.
                if (!holder.Maintained && !holder.IsMonitoringLinkElement
                    && HeardTheHumansEdit(holder, spec)
                    && plan.RebaselineBinds.All(r => r.ElementId != holder.ElementId))
                {
                    plan.RebaselineBinds.Add(new LevelStampChange(
                        holder.ElementId, holder.Name, spec, holder.StampUid));
                }
            }
        }
    }

    /// <summary>
    /// True only when a baseline exists, the level has left it, and the baseline key equals the
    /// design's. Example: baseline and spec both at key K, level now at another key gives true, so
    /// the move is not read as a release.
    /// </summary>
    private static bool AwaitsTheHumansDrag(LiveLevel holder, LevelSpec spec)
    {
        if (holder.Baseline is { } baseline
            && ViewProvisionPlan.LevelProvisionKey(baseline.ElevationMeters)
               != ViewProvisionPlan.LevelProvisionKey(holder.ElevationMeters))
        {
            return ViewProvisionPlan.LevelProvisionKey(baseline.ElevationMeters)
                   == ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters);
        }
        return false;
    }

    private static bool HeardTheHumansEdit(LiveLevel holder, LevelSpec spec)
    {
        var human = LevelDrift.HumanMovedFields(
            holder.State, holder.Baseline, holder.WrittenIsBuildingStory);
        if (human == LevelField.None)
        {
            return false;
        }
        // Each field a human changed must now equal the design's value; untouched fields are not
        // compared. Names compare ordinally, so a case-only difference fails.
        if (human.HasFlag(LevelField.Name)
            && !string.Equals(spec.Name.Value, holder.Name, StringComparison.Ordinal))
        {
            return false;
        }
        if (human.HasFlag(LevelField.Elevation)
            && ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters)
               != ViewProvisionPlan.LevelProvisionKey(holder.ElevationMeters))
        {
            return false;
        }
        if (human.HasFlag(LevelField.StoryFlag) && spec.IsBuildingStory != holder.IsBuildingStory)
        {
            return false;
        }
        return true;
    }

    private static void StampMaintainedLevels(
        IReadOnlyList<LiveLevel> levels,
        Dictionary<string, LiveLevel> holders,
        IReadOnlyList<LevelSpec> specs,
        LevelIdentityPlan plan)
    {
        foreach (var level in levels.Where(l => l.Maintained && !l.IsMonitoringLinkElement))
        {
            var story = LevelIdentity.StoryOf(level.State, specs);
            if (story is not { } spec || !LevelIdentity.NeedsStamp(level.StampUid, spec.Uid))
            {
                continue;
            }
            // A uid that another level already holds is never stamped onto a second level.
            if (holders.TryGetValue(spec.Uid, out var holder) && holder.ElementId != level.ElementId)
            {
                continue;
            }
            plan.Stamps.Add(new(level.ElementId, level.Name, spec, level.StampUid));
            // Resolving the uid keeps template binding away from this story.
            plan.ResolvedByUid.Add(spec.Uid);
        }
    }

    private static void BindTemplateLevels(
        IReadOnlyList<LiveLevel> levels,
        IReadOnlyList<LevelSpec> specs,
        LevelIdentityPlan plan)
    {
        // A level that already carries a story's name at its elevation is left to the
        // name match and never bound here.
        var alreadyNamed = new HashSet<(string Name, long Elevation)>(
            levels.Select(l => (l.Name.ToUpperInvariant(),
                ViewProvisionPlan.LevelProvisionKey(l.ElevationMeters))));
        var designUids = specs.Select(s => s.Uid).Where(uid => uid.Length > 0).ToHashSet(StringComparer.Ordinal);

        // Stamped levels keep their claim, bar the ones being unbound.
        var unbound = plan.Unbinds.Select(u => u.ElementId).ToHashSet();
        // ClaimOrShare writes into this map, so the first spec in order to claim a level keeps it.
        var claims = levels
            .Where(l => !l.Maintained && l.StampUid.Length > 0 && !unbound.Contains(l.ElementId))
            .ToDictionary(l => l.ElementId, l => l.StampUid);

        foreach (var spec in specs)
        {
            var elevation = ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters);
            if (spec.Uid.Length == 0 || plan.ResolvedByUid.Contains(spec.Uid)
                || alreadyNamed.Contains((spec.Name.Value.ToUpperInvariant(), elevation)))
            {
                continue;
            }

            // Every level at this elevation, oldest first.
            var candidates = levels
                .Where(l => ViewProvisionPlan.LevelProvisionKey(l.ElevationMeters) == elevation)
                .OrderBy(l => l.ElementId)
                .ToList();
            // Any maintained level at the elevation blocks binding for this story.
            if (candidates.Count == 0 || candidates.Any(l => l.Maintained))
            {
                continue;
            }

            // If every candidate is inherited or monitored, the story stays unbound.
            var claim = candidates.FindIndex(level => !level.InheritedFromAnotherProject
                                                      && !level.IsMonitoringLinkElement);
            if (claim < 0)
            {
                continue;
            }

            ClaimOrShare(candidates[claim], spec, specs, designUids, claims, plan);
        }
    }

    // A level stamped with a uid no design story carries holds a bind the design
    // dropped; it is released unless a template bind takes the level over.
    private static void ReleaseBindsTheDesignDropped(
        IReadOnlyList<LiveLevel> levels,
        IReadOnlyList<LevelSpec> specs,
        LevelIdentityPlan plan)
    {
        var designUids = specs.Select(s => s.Uid).Where(uid => uid.Length > 0).ToHashSet(StringComparer.Ordinal);
        var inBind = plan.Binds.Select(bind => bind.ElementId).ToHashSet();

        foreach (var level in levels)
        {
            if (level.Maintained || level.IsMonitoringLinkElement || level.StampUid.Length == 0 || designUids.Contains(level.StampUid)
                || inBind.Contains(level.ElementId))
            {
                continue;
            }
            plan.ReleasedBinds.Add(new(level.ElementId, level.Name, level.StampUid));
        }
    }

    // A bound level whose building-story flag disagrees with the design's story is
    // noted, so the flag is corrected to the design's answer. Levels being unbound or
    // adopted go through their own correction instead.
    private static void NoteBoundStoryFlags(
        IReadOnlyList<LiveLevel> levels,
        Dictionary<string, LiveLevel> holders,
        IReadOnlyList<LevelSpec> specs,
        LevelIdentityPlan plan)
    {
        var unbound = plan.Unbinds.Select(u => u.ElementId).ToHashSet();
        var adopted = plan.AdoptBinds.Select(adopt => adopt.ElementId).ToHashSet();

        foreach (var (level, spec) in BoundLevels(levels, holders, specs, plan))
        {
            if (unbound.Contains(level.ElementId) || level.IsBuildingStory == spec.IsBuildingStory)
            {
                continue;
            }
            // Add also returns false for a level already noted, so a level reached twice yields
            // one conflict.
            if (adopted.Add(level.ElementId))
            {
                plan.BoundFlagConflicts.Add(new(level.ElementId, level.Name, spec, level.StampUid));
            }
        }
    }

    // Every level bound to a design story: the untracked holder of its uid and the
    // template binds, each with the story it binds.
    private static IEnumerable<(LiveLevel Level, LevelSpec Spec)> BoundLevels(
        IReadOnlyList<LiveLevel> levels,
        Dictionary<string, LiveLevel> holders,
        IReadOnlyList<LevelSpec> specs,
        LevelIdentityPlan plan)
    {
        // Every bind's element was taken from levels, so the lookup always finds it.
        var byId = levels.ToDictionary(level => level.ElementId);
        // Holder entries include levels that were unbound or recorded as monitored disagreements,
        // which callers must filter.
        return specs
            .Where(spec => spec.Uid.Length > 0
                           && holders.TryGetValue(spec.Uid, out var held) && !held.Maintained)
            .Select(spec => (holders[spec.Uid], spec))
            .Concat(plan.Binds.Select(bind => (byId[bind.ElementId], bind.Story)));
    }

    // A bound level still wearing a stock template name that nobody renamed since its
    // baseline is adopted into the design story, unless another level already carries
    // the story's name.
    private static void AdoptStockNamedBinds(
        IReadOnlyList<LiveLevel> levels,
        Dictionary<string, LiveLevel> holders,
        IReadOnlyList<LevelSpec> specs,
        LevelIdentityPlan plan)
    {
        // Unbound and shared levels do not belong to one story, so they are never adopted.
        var unownedNames = plan.Unbinds.Select(u => u.ElementId)
            .Concat(plan.Shared.Select(s => s.ElementId)).ToHashSet();
        // Every name in the project, shared levels included, compared case-insensitively.
        var spoken = levels.Select(level => level.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var (level, spec) in BoundLevels(levels, holders, specs, plan))
        {
            // && binds tighter than ||, so a level with no baseline passes the rename test. The
            // name set is taken before any adoption.
            if (level.InheritedFromAnotherProject || level.IsMonitoringLinkElement
                || unownedNames.Contains(level.ElementId) || !IsStockTemplateName(level.Name)
                || level.Baseline is { } baseline && !string.Equals(baseline.Name, level.Name, StringComparison.Ordinal)
                || spoken.Contains(spec.Name.Value))
            {
                continue;
            }
            // A level reached twice through BoundLevels is adopted only once.
            unownedNames.Add(level.ElementId);
            plan.AdoptBinds.Add(new(level.ElementId, level.Name, spec, level.StampUid));
        }
    }

    // The stock template's "Level N" names: "Level " followed by digits only.
    private static bool IsStockTemplateName(string name)
        => name.StartsWith("Level ", StringComparison.Ordinal)
           && name.Length > 6 && name[6..].All(char.IsAsciiDigit);

    private static void ClaimOrShare(
        LiveLevel level,
        LevelSpec spec,
        IReadOnlyList<LevelSpec> specs,
        HashSet<string> designUids,
        Dictionary<long, string> claims,
        LevelIdentityPlan plan)
    {
        // A stamp that is another uid the design still carries makes the level contested: the
        // owner keeps it, and this spec is recorded as sharing and stays unresolved. A stamp the
        // design dropped does not block the claim.
        if (claims.TryGetValue(level.ElementId, out var claimant)
            && designUids.Contains(claimant) && claimant != spec.Uid)
        {
            var owner = specs.First(s => s.Uid == claimant);
            plan.Shared.Add(new(level.ElementId, level.Name, owner, spec));
            return;
        }

        // Recording the claim makes any later spec at this elevation read Shared.
        claims[level.ElementId] = spec.Uid;
        plan.ResolvedByUid.Add(spec.Uid);
        // A level already wearing this uid needs no bind, and the element check keeps one bind per
        // level.
        if (level.StampUid != spec.Uid && plan.Binds.All(b => b.ElementId != level.ElementId))
        {
            plan.Binds.Add(new(level.ElementId, level.Name, spec, level.StampUid));
        }
    }
}
