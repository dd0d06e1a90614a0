namespace RevitAddin.Core;

/// <summary>The level provider's category-agnostic half of group continuity (CPD-0052): a reverse index from level id to the elements referencing it, plus each element's super-component. Indexing stays with the provider; only the groups-first walk rule is shared (<see cref="Rides"/>).</summary>
public sealed class LevelReferenceIndex
{
    private readonly Dictionary<long, HashSet<long>> _references = [];
    private readonly Dictionary<long, long> _superComponents = [];

    /// <summary>Indexes every element's level references. Levels the index never mentions are levels nothing rides.</summary>
    public static LevelReferenceIndex Build(IEnumerable<LevelReferences> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);

        LevelReferenceIndex index = new();
        foreach (LevelReferences observation in observations)
        {
            if (observation.SuperComponentId is { } parent)
            {
                // Only elements with a parent are recorded. A repeated element id keeps the last
                // parent seen.
                index._superComponents[observation.ElementId] = parent;
            }

            foreach (long levelId in observation.LevelIds)
            {
                if (!index._references.TryGetValue(levelId, out HashSet<long>? riders))
                {
                    riders = [];
                    index._references.Add(levelId, riders);
                }

                // A set, so a repeated level id or observation adds the rider once.
                riders.Add(observation.ElementId);
            }
        }

        return index;
    }

    /// <summary>The element ids whose level refs name this one; empty for a level nothing rides.</summary>
    public IReadOnlyCollection<long> Referencing(long levelId) =>
        _references.TryGetValue(levelId, out HashSet<long>? riders) ? riders : [];

    /// <summary>The ids referencing this level that ride it (<see cref="Rides"/>), ordered.</summary>
    public IReadOnlyList<long> RidersOf(long levelId, Func<long, bool> owned) =>
        [.. Referencing(levelId).Where(id => Rides(id, owned)).Order()];

    /// <summary>The groups-first walk (CPD-0052): climbs super-components (cycle-guarded) and asks the caller's category gate of the element and each of its components; true if any owns the walked level. A component above the whole chain that owns it counts, so nothing owned detaches.</summary>
    public bool Rides(long elementId, Func<long, bool> owned)
    {
        ArgumentNullException.ThrowIfNull(owned);

        HashSet<long> visited = [];
        long current = elementId;
        // A repeated id ends the walk, so a super-component cycle cannot loop. owned is called at
        // most once per distinct id.
        while (visited.Add(current))
        {
            if (owned(current))
            {
                return true;
            }

            // An element with no recorded parent maps to itself. visited.Add then fails and the
            // walk ends. For example, with 5 under 9 and 9 top-level, owned is asked of 5, then 9,
            // and the result is false.
            current = _superComponents.GetValueOrDefault(current, current);
        }

        return false;
    }
}
