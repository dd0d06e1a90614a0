namespace RevitAddin.Core;

/// <summary>
/// Pure, side-effect-free computation of a managed-level reconcile pass: identity-first
/// matching, together with the monitor-declaration semantics
/// ("is this level already declared anywhere in the DSL?").
/// </summary>
public static class LevelReconcile
{
    /// <summary>
    /// The DSL's full declared level identity for one monitored level: a held-out level, a spec
    /// with the same name (case-insensitive), or a spec at the same elevation key.
    /// </summary>
    public static bool DeclaredInDsl(
        string levelName,
        double levelElevationMeters,
        IReadOnlyList<LevelSpec> dslSpecs,
        IReadOnlyList<HeldOutLevel> heldOut)
    {
        ArgumentNullException.ThrowIfNull(levelName);
        ArgumentNullException.ThrowIfNull(dslSpecs);
        var elevationKey = ViewProvisionPlan.LevelProvisionKey(levelElevationMeters);
        return IsHeldOut(levelName, heldOut) || dslSpecs.Any(spec =>
            string.Equals(spec.Name.Value, levelName, StringComparison.OrdinalIgnoreCase) ||
            ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters) == elevationKey);
    }

    /// <summary>
    /// A name-only predicate for contexts that lack per-level elevation.
    /// </summary>
    public static bool IsHeldOut(string levelName, IReadOnlyList<HeldOutLevel> heldOut)
    {
        ArgumentNullException.ThrowIfNull(heldOut);
        return heldOut.Any(level => string.Equals(level.Name.Value, levelName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Computes name/elevation (and owned story-flag) updates toward the DSL desired state.
    /// UID holders are matched first; remaining specs are matched by name and elevation.
    /// </summary>
    public static IReadOnlyList<LevelUpdate> ComputeUpdates(
        IReadOnlyList<LevelState> ownedLevels,
        IReadOnlyList<LevelSpec> dslSpecs,
        IReadOnlyList<HeldOutLevel> heldOut,
        IReadOnlyCollection<string>? unownedNames = null)
    {
        // Defaulting runs before the null checks, so a null unownedNames is never rejected.
        unownedNames ??= Array.Empty<string>();
        ArgumentNullException.ThrowIfNull(ownedLevels);
        ArgumentNullException.ThrowIfNull(dslSpecs);
        ArgumentNullException.ThrowIfNull(heldOut);
        // Case-insensitive, so a spec name that differs from an owned name only in case counts as
        // already taken.
        var ownedNames = new HashSet<string>(ownedLevels.Select(o => o.Name), StringComparer.OrdinalIgnoreCase);
        // Built from current elevations and never updated in this pass, so planned moves do not
        // free or occupy keys here.
        var ownedKeys = new HashSet<long>(ownedLevels.Select(o => ViewProvisionPlan.LevelProvisionKey(o.ElevationMeters)));

        // Names excluded as rename/re-elevate targets: held-out owned levels and owned levels
        // already matching a spec exactly or by a case variant at its elevation.
        var frozenOwnedNames = new HashSet<string>(
            ownedLevels.Where(o => IsHeldOut(o.Name, heldOut)).Select(o => o.Name)
                .Concat(dslSpecs
                    .SelectMany(s => new[]
                    {
                        ExactMatch(
                            ownedLevels,
                            s.Name.Value,
                            ViewProvisionPlan.LevelProvisionKey(s.ElevationMeters)),
                        CaseVariantAt(
                            ownedLevels,
                            s.Name.Value,
                            ViewProvisionPlan.LevelProvisionKey(s.ElevationMeters))
                    })
                    .OfType<LevelState>()
                    .Select(o => o.Name)),
            StringComparer.Ordinal);
        // Owned names that already have a target in this pass. Each owned level is renamed or
        // moved for at most one spec.
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var updates = new List<LevelUpdate>();

        // Identity matcher: a trusted owned level sharing the spec's UID holds the spec.
        // Held-out holders are skipped.
        var adopted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var spec in dslSpecs)
        {
            // Held-out holders are skipped and stay unclaimed.
            if (IdentityHolder(ownedLevels, spec, claimed) is not { } holder || IsHeldOut(holder.Name, heldOut))
                continue;

            claimed.Add(holder.Name);
            // Keyed by UID rather than by spec, so the second pass skips every spec sharing this
            // UID, not just this one.
            adopted.Add(spec.Uid);
            var key = ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters);
            // Move only when the holder is at another key, no owned level already sits at the
            // target, and elevation is not held.
            if (ViewProvisionPlan.LevelProvisionKey(holder.ElevationMeters) != key &&
                !ownedKeys.Contains(key) &&
                !holder.Held.HasFlag(LevelField.Elevation))
            {
                updates.Add(new LevelUpdate(holder.ElementId, holder.Name, LevelUpdateKind.ReElevate, null, spec.ElevationMeters));
            }

            // The rename target comes from the spec's name and the holder's current name.
            var ownName = LevelNaming.OwnedLevelName(spec.Name.Value, holder.Name, unownedNames);
            // Rename only when the target differs, no other owned level has it in any casing, and
            // the name is not held.
            if (!string.Equals(holder.Name, ownName, StringComparison.Ordinal) &&
                !ownedLevels.Any(other => other.Name != holder.Name &&
                    string.Equals(other.Name, ownName, StringComparison.OrdinalIgnoreCase)) &&
                !holder.Held.HasFlag(LevelField.Name))
            {
                updates.Add(new LevelUpdate(holder.ElementId, holder.Name, LevelUpdateKind.Rename, ownName, null));
            }

            AddStoryFlagUpdate(updates, holder, spec);
        }

        // Non-adopted specs, looked up from the spec's side:
        //   1. an owned level named the spec's name at the spec's elevation only gets its
        //      story flag updated (when unclaimed);
        //   2. else one unclaimed, unfrozen, unheld owned level at that elevation not named
        //      the spec's name is renamed to it, if no owned level already has that name;
        //   3. else one unclaimed, unfrozen, unheld owned level named the spec's name but at
        //      another elevation is re-elevated, if no owned level sits at the target.
        foreach (var spec in dslSpecs)
        {
            if (adopted.Contains(spec.Uid))
                continue;

            var specName = spec.Name.Value;
            var specKey = ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters);
            // Null when no owned level has the spec's name. The ordinal comparison below then
            // excludes no candidate by name.
            var namedLevel = Named(ownedLevels, specName)?.Name;

            var exactMatch = ExactMatch(ownedLevels, specName, specKey);
            if (exactMatch is { } matched)
            {
                // A claimed level already got any story-flag update from the identity pass, so it
                // is not re-evaluated against this spec.
                if (!claimed.Contains(matched.Name))
                    AddStoryFlagUpdate(updates, matched, spec);
                continue;
            }

            var teleportCandidates = ownedLevels
                .Where(o => ViewProvisionPlan.LevelProvisionKey(o.ElevationMeters) == specKey &&
                    !string.Equals(o.Name, namedLevel, StringComparison.Ordinal) &&
                    !claimed.Contains(o.Name) &&
                    !frozenOwnedNames.Contains(o.Name) &&
                    o.Held == LevelField.None)
                .ToList();
            // With two or more candidates the choice is ambiguous, so none is renamed. The rename
            // is also skipped when the spec's name, in any casing, is already owned.
            if (teleportCandidates.Count == 1 && !ownedNames.Contains(specName))
            {
                var teleporter = teleportCandidates[0];
                updates.Add(new LevelUpdate(teleporter.ElementId, teleporter.Name, LevelUpdateKind.Rename, specName, null));
                // Claimed so a later spec at the same key cannot rename this level a second time.
                claimed.Add(teleporter.Name);
                continue;
            }

            var misplaced = ownedLevels
                .Where(o => string.Equals(o.Name, namedLevel, StringComparison.Ordinal) &&
                    ViewProvisionPlan.LevelProvisionKey(o.ElevationMeters) != specKey &&
                    !claimed.Contains(o.Name) &&
                    !frozenOwnedNames.Contains(o.Name) &&
                    o.Held == LevelField.None)
                .ToList();
            // Skipped when any owned level already sits at the target key, or when the name
            // matches more than one eligible level.
            if (misplaced.Count == 1 && !ownedKeys.Contains(specKey))
            {
                var misplacedLevel = misplaced[0];
                updates.Add(new LevelUpdate(misplacedLevel.ElementId, misplacedLevel.Name, LevelUpdateKind.ReElevate, null, spec.ElevationMeters));
                claimed.Add(misplacedLevel.Name);
            }
        }

        return updates;
    }

    private static void AddStoryFlagUpdate(List<LevelUpdate> updates, LevelState level, LevelSpec spec)
    {
        // Only levels with a UID get story-flag changes, and a held story flag is left as is.
        if (level.Uid.Length > 0 &&
            level.IsBuildingStory != spec.IsBuildingStory &&
            !level.Held.HasFlag(LevelField.StoryFlag))
        {
            updates.Add(new LevelUpdate(level.ElementId, level.Name, LevelUpdateKind.SetBuildingStory, null, null, spec.IsBuildingStory));
        }
    }

    /// <summary>Step 1: the owned level named the spec's name that sits at the spec's
    /// elevation.</summary>
    private static LevelState? ExactMatch(IReadOnlyList<LevelState> ownedLevels, string specName, long specKey)
    {
        // A name match at a different elevation key returns null. That level is handled instead by
        // the re-elevate step.
        return Named(ownedLevels, specName) is { } match &&
            ViewProvisionPlan.LevelProvisionKey(match.ElevationMeters) == specKey
                ? match
                : null;
    }

    /// <summary>Step 1.5: the owned level occupying the spec's elevation under a case variant
    /// of its name.</summary>
    private static LevelState? CaseVariantAt(IReadOnlyList<LevelState> ownedLevels, string specName, long specKey)
    {
        var index = LevelNameMatch.CaseVariantIndex(ownedLevels, owned => owned.Name, specName);
        return index >= 0 && ViewProvisionPlan.LevelProvisionKey(ownedLevels[index].ElevationMeters) == specKey
            ? ownedLevels[index]
            : null;
    }

    private static LevelState? Named(IReadOnlyList<LevelState> ownedLevels, string name)
    {
        var index = LevelNameMatch.IndexOf(ownedLevels, owned => owned.Name, name);
        return index < 0 ? null : ownedLevels[index];
    }

    private static LevelState? IdentityHolder(
        IReadOnlyList<LevelState> ownedLevels,
        LevelSpec spec,
        HashSet<string> claimed)
    {
        var trustedClaimants = MonitoredLevels.TrustedClaimants(
            ownedLevels.Where(owned => LevelIdentity.SharesUid(owned.Uid, spec.Uid)),
            owned => owned.IsMonitoringLinkElement);
        // Returns the first unclaimed trusted claimant in the order TrustedClaimants yields.
        // Claimed ones already hold an earlier spec.
        foreach (var claimant in trustedClaimants.Where(claimant => !claimed.Contains(claimant.Name)))
            return claimant;

        return null;
    }
}
