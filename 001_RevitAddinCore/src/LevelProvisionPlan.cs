/*
 * Turns the DSL level specs and the model's existing levels into a plan: which levels to create,
 * adopt or use as a datum, and which specs to report as blocked. Compute indexes the existing
 * levels by name and by elevation provision key, then walks the specs in order. Each planned
 * creation is added to both indexes, so later specs see its name and elevation as taken. A spec
 * that matches a level by name is settled by that level's elevation. A spec with no name match is
 * settled by whatever level already occupies its elevation.
 */
namespace RevitAddin.Core;

/// <summary>
/// Pure provisioning plan for managed level specs.
/// </summary>
public sealed record LevelProvisionPlan(
    IReadOnlyList<LevelSpec> ToCreate,
    IReadOnlyList<string> ToAdopt,
    IReadOnlyList<HeldLevel> NameCollisions,
    IReadOnlyList<HeldLevel> ElevationHeld,
    IReadOnlyList<string> ToUseAsDatum,
    IReadOnlyList<HeldLevel> MonitoredDisagreements,
    IReadOnlyList<HeldLevel> NamesDerived)
{
    public static LevelProvisionPlan Compute(
        IReadOnlyList<ExistingLevel> existing,
        IReadOnlyList<LevelSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(specs);

        // A working copy, because planned creations are appended to it while the caller's list is
        // left unchanged.
        var levels = existing.ToList();
        var byElevation = new Dictionary<long, List<ExistingLevel>>();
        foreach (var level in existing)
            Occupy(byElevation, level);

        var toCreate = new List<LevelSpec>();
        var toAdopt = new List<string>();
        var nameCollisions = new List<HeldLevel>();
        var elevationHeld = new List<HeldLevel>();
        var toUseAsDatum = new List<string>();
        var monitoredDisagreements = new List<HeldLevel>();
        var namesDerived = new List<HeldLevel>();
        // Keyed by spec name and shared by nameCollisions, elevationHeld and
        // monitoredDisagreements, so a spec name lands in at most one of them, whichever is hit
        // first.
        var reportedHolders = new HashSet<string>(StringComparer.Ordinal);

        foreach (var spec in specs)
        {
            var key = ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters);
            var namedIndex = LevelNameMatch.IndexOf(levels, level => level.Name, spec.Name.Value);
            if (namedIndex >= 0)
            {
                var named = levels[namedIndex];
                // The name matches and the elevation key matches, so the level already satisfies
                // the spec; nothing is created.
                if (ViewProvisionPlan.LevelProvisionKey(named.ElevationMeters) == key)
                {
                    if (named.IsMonitoringLinkElement)
                    {
                        // Several specs can resolve to the same level, so the name is added only
                        // once.
                        if (!toUseAsDatum.Contains(named.Name, StringComparer.Ordinal))
                            toUseAsDatum.Add(named.Name);
                    }
                    else if (!named.IsMaintained && !toAdopt.Contains(named.Name, StringComparer.Ordinal))
                    {
                        toAdopt.Add(named.Name);
                    }

                    continue;
                }

                // A monitored level that isn't maintained at another elevation is reported rather
                // than moved or sidestepped.
                if (IsUnmaintainedMonitored(named))
                {
                    AddOnce(monitoredDisagreements, reportedHolders, new HeldLevel(spec, named));
                    continue;
                }

                // Without a free derived name, the spec is blocked by the same-named level at
                // another elevation.
                var derived = DerivedNameFree(spec, named, key, levels, byElevation);
                if (derived is not null)
                {
                    // The new level takes the derived name, and the spec's DSL name is kept as its
                    // source.
                    var createSpec = spec with { Name = RevitName.FromDsl(derived), SourceName = spec.DslName };
                    Create(createSpec, toCreate, levels, byElevation);
                    namesDerived.Add(new HeldLevel(spec, named));
                }
                else
                {
                    AddOnce(elevationHeld, reportedHolders, new HeldLevel(spec, named));
                }

                continue;
            }

            // No name match and no level at this elevation key, so the spec is created as given.
            if (!byElevation.TryGetValue(key, out var occupants))
            {
                Create(spec, toCreate, levels, byElevation);
                continue;
            }

            // If any occupant is maintained, the spec is skipped silently; otherwise the first
            // occupant is the one reported.
            if (!occupants.Any(occupant => occupant.IsMaintained))
                AddOnce(IsUnmaintainedMonitored(occupants[0]) ? monitoredDisagreements : nameCollisions, reportedHolders, new HeldLevel(spec, occupants[0]));
        }

        return new LevelProvisionPlan(toCreate, toAdopt, nameCollisions, elevationHeld, toUseAsDatum, monitoredDisagreements, namesDerived);
    }

    /// <summary>
    /// Plans the derived name for a same-UID sibling. Returns null when the spec has no UID,
    /// the named level is maintained, the spec's elevation is occupied, or the derived name
    /// (or a case variant of it) is already taken.
    /// </summary>
    private static string? DerivedNameFree(LevelSpec spec, ExistingLevel named, long key, List<ExistingLevel> levels, Dictionary<long, List<ExistingLevel>> byElevation)
    {
        if (spec.Uid.Length == 0 || named.IsMaintained || byElevation.ContainsKey(key))
            return null;

        var derived = LevelNaming.Derived(spec.Name.Value);
        return LevelNameMatch.IndexOf(levels, level => level.Name, derived) >= 0 ||
            LevelNameMatch.CaseVariantIndex(levels, level => level.Name, derived) >= 0
                ? null
                : derived;
    }

    private static void Create(LevelSpec spec, List<LevelSpec> toCreate, List<ExistingLevel> levels, Dictionary<long, List<ExistingLevel>> byElevation)
    {
        toCreate.Add(spec);
        // This placeholder stands for the level the spec will create, so later specs treat its
        // name and elevation as taken.
        var planned = new ExistingLevel(spec.Name.Value, spec.ElevationMeters, true, false);
        levels.Add(planned);
        Occupy(byElevation, planned);
    }

    private static bool IsUnmaintainedMonitored(ExistingLevel level) =>
        level.IsMonitoringLinkElement && !level.IsMaintained;

    private static void AddOnce(List<HeldLevel> held, HashSet<string> reported, HeldLevel level)
    {
        // HashSet.Add returns false for a name already reported, which drops the later report.
        if (reported.Add(level.Spec.Name.Value))
            held.Add(level);
    }

    private static void Occupy(Dictionary<long, List<ExistingLevel>> byElevation, ExistingLevel level)
    {
        var key = ViewProvisionPlan.LevelProvisionKey(level.ElevationMeters);
        if (!byElevation.TryGetValue(key, out var occupants))
        {
            // Each elevation key gets its list the first time a level lands there; several levels
            // can share one key.
            occupants = [];
            byElevation[key] = occupants;
        }

        occupants.Add(level);
    }
}
