using System.Collections.Generic;
using System.Linq;
using System;

namespace RevitAddin.Core;

/// <summary>
/// An in-memory index of the dependency relationships among managed elements' observations,
/// answering "which managed elements are affected by these changed elements" in O(affected) — the
/// outward search inverts direct reads (who is read by what) — so an edit is matched against the
/// index instead of being re-read for any element edited.
/// <para>
/// An element is affected when one of its sources, direct or transitive, changed. Opaque
/// observations cannot be placed by the index; the managed elements reaching them are reported
/// as unverifiable.
/// </para>
/// </summary>
public sealed class DependencyImpactIndex
{
    /// <summary>The managed elements the index knows.</summary>
    public IReadOnlyCollection<string> ManagedKeys => managed.Values;
    /// <summary>The managed elements whose traversal was opaque — the index cannot place them.
    /// Empty for a complete index.</summary>
    public IReadOnlyCollection<string> Unverifiable { get; private set; } = [];

    /// <summary>Whether the index holds every managed element's relationships. A partial index
    /// (one whose collection was failed, cancelled, or cut short) is never trusted: queries fall
    /// back to everything, and a later complete build is needed to become exact.</summary>
    public bool IsComplete => complete;

    /// <summary>
    /// Maps each element to what it reads directly. The last observation of an id replaces the
    /// earlier one's set.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> dependencies = new();
    /// <summary>
    /// The inverse of dependencies: a read element maps to its readers. Both outward searches walk
    /// this map.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> dependents = new();
    private readonly Dictionary<long, string> managed;
    private readonly HashSet<string> managedNames;
    private readonly Dictionary<long, string?> relationshipTokens = new();
    private readonly HashSet<long> holdOnSelfChange = [];
    private readonly bool complete;
    /// <summary>
    /// Holds only managed elements that were observed. A managed id with no observation has no
    /// entry, so lookups yield null.
    /// </summary>
    private readonly Dictionary<long, string?> managedUniqueIds = new();
    private readonly Dictionary<string, List<DependencyIdentity>> identitiesByName =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the index from each observation's direct reads, the managed elements among them, and
    /// whether the collection that produced them was complete.
    /// </summary>
    public static DependencyImpactIndex Build(
        IEnumerable<DependencyNode> observations, IReadOnlyDictionary<long, string> managed,
        bool complete = true)
    {
        ArgumentNullException.ThrowIfNull(observations);
        ArgumentNullException.ThrowIfNull(managed);
        var index = new DependencyImpactIndex(managed, complete);
        var opaque = new List<long>();
        foreach (var node in observations)
        {
            // Self-reads are dropped so that an element never counts as its own reader. Otherwise
            // every change to an element would affect it, and HoldOnSelfChange would mean nothing.
            var ownerDeps = node.Dependencies.Where(id => id != node.ElementId).ToHashSet();
            index.dependencies[node.ElementId] = ownerDeps;
            index.relationshipTokens[node.ElementId] = node.RelationshipToken;
            if (node.HoldOnSelfChange)
            {
                index.holdOnSelfChange.Add(node.ElementId);
            }
            if (node.Opaque)
            {
                opaque.Add(node.ElementId);
            }
            index.KeepHeldUntilRevertedRoles(node);
            if (managed.ContainsKey(node.ElementId))
            {
                index.managedUniqueIds[node.ElementId] = node.NativeUniqueId;
            }
            foreach (var dependency in ownerDeps)
            {
                if (!index.dependents.TryGetValue(dependency, out var set))
                {
                    set = new HashSet<long>();
                    index.dependents.Add(dependency, set);
                }
                set.Add(node.ElementId);
            }
        }
        // This must run after the loop, because the upward search needs the whole dependents map.
        index.Unverifiable = index.ManagedReaching(opaque);
        // Identities come from the managed map, not from the observations. A managed element that
        // was never observed still gets an identity with a null generation. Several ids can share
        // one name.
        foreach (var (id, name) in managed)
        {
            if (!index.identitiesByName.TryGetValue(name, out var identities))
            {
                index.identitiesByName[name] = identities = new List<DependencyIdentity>();
            }
            identities.Add(new DependencyIdentity(
                id, index.managedUniqueIds.GetValueOrDefault(id)));
        }
        return index;
    }

    /// <summary>The managed element names transitively reaching the given elements by direct reads.</summary>
    HashSet<string> ManagedReaching(IEnumerable<long> origins)
    {
        // Origins count too, if they are managed. The seen set ends the search on cycles.
        var names = new HashSet<string>(StringComparer.Ordinal);
        var seen = new HashSet<long>();
        var queue = new Queue<long>(origins);
        while (queue.TryDequeue(out var id))
        {
            if (!seen.Add(id))
            {
                continue;
            }
            if (managed.TryGetValue(id, out var name))
            {
                names.Add(name);
            }
            if (dependents.TryGetValue(id, out var parents))
            {
                foreach (var parent in parents)
                {
                    queue.Enqueue(parent);
                }
            }
        }
        return names;
    }

    private DependencyImpactIndex(IReadOnlyDictionary<long, string> managed, bool complete)
    {
        // Copied, so that later edits to the caller's map do not change the index.
        this.managed = new Dictionary<long, string>(managed);
        managedNames = new HashSet<string>(managed.Values, StringComparer.Ordinal);
        this.complete = complete;
    }

    /// <summary>The current identities of the managed elements with the given name; empty when
    /// no managed element has that name.</summary>
    internal IReadOnlyList<DependencyIdentity> IdentitiesOf(string name) =>
        identitiesByName.TryGetValue(name, out var identities) ? identities : [];

    /// <summary>The managed name an identity answers to, or null when its element is not managed
    /// or its generation differs from the stored one. A partial index with no stored generation
    /// for the element accepts any generation.</summary>
    internal string? NameOf(DependencyIdentity identity)
    {
        // The && binds before the ||. A stale generation is rejected unless the index is partial
        // and stores none. For example, in a complete index a stored null matches only an identity
        // whose UniqueId is null.
        if (!managed.TryGetValue(identity.ElementId, out var name)
            || identity.UniqueId != managedUniqueIds.GetValueOrDefault(identity.ElementId)
            && (complete || managedUniqueIds.GetValueOrDefault(identity.ElementId) != null))
        {
            return null;
        }
        return name;
    }

    /// <summary>The identity of a managed place's current observation: its id and stored
    /// generation.</summary>
    internal DependencyIdentity IdentityOf(long id) =>
        new(id, managedUniqueIds.GetValueOrDefault(id));

    /// <summary>The held-until-reverted roles an identity keeps, empty when it holds none, or null
    /// when the identity no longer answers to a managed name.</summary>
    internal IReadOnlyDictionary<string, string>? RolesOf(DependencyIdentity identity)
    {
        // A managed place that holds no roles gets the shared empty NoRoles, not null. Null is
        // kept to mean "no longer managed".
        return NameOf(identity) is { } name
            ? HeldUntilRevertedRolesOf(name).GetValueOrDefault(identity.ElementId) ?? NoRoles
            : null;
    }

    /// <summary>The held-until-reverted roles each place of a managed name keeps, empty when none
    /// of its places holds any, or null when the name is not managed.</summary>
    public IReadOnlyDictionary<long, IReadOnlyDictionary<string, string>>? HeldUntilRevertedRolesOf(
        string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (heldUntilRevertedRoles.TryGetValue(name, out var roles))
        {
            return roles;
        }
        // A managed name with no ties gets the shared empty map. Null is returned only for names
        // that are not managed.
        return managedNames.Contains(name) ? NoTieRoles : null;
    }

    private readonly Dictionary<string, Dictionary<long, IReadOnlyDictionary<string, string>>>
        heldUntilRevertedRoles = new(StringComparer.Ordinal);

    /// <summary>The no-tie state — a reading, not missing data.</summary>
    private static readonly IReadOnlyDictionary<long, IReadOnlyDictionary<string, string>> NoTieRoles =
        new Dictionary<long, IReadOnlyDictionary<string, string>>();

    private static readonly IReadOnlyDictionary<string, string> NoRoles =
        new Dictionary<string, string>();

    private void KeepHeldUntilRevertedRoles(DependencyNode node)
    {
        // Only managed elements with roles are considered. When PersonEditTies yields null,
        // nothing is kept for the element.
        if (node.Roles == null || !managed.TryGetValue(node.ElementId, out var name)
            || PersonEditTies.HeldUntilRevertedRolesOf(node.Roles) is not { } roles)
        {
            return;
        }
        if (!heldUntilRevertedRoles.TryGetValue(name, out var perName))
        {
            perName = new Dictionary<long, IReadOnlyDictionary<string, string>>();
            heldUntilRevertedRoles.Add(name, perName);
        }
        perName[node.ElementId] = roles;
    }

    /// <summary>The managed names whose elements are affected by a change to any of the given
    /// elements — each managed element that reads a changed element directly or transitively, plus
    /// each changed managed element that holds on its own change. A *partial* index (one whose
    /// collection was cut short) is not exact, so this returns every managed element rather than
    /// trusting the narrowing — a change can never be silently missed.</summary>
    public IReadOnlyCollection<string> AffectedBy(IEnumerable<long> changedIds)
    {
        ArgumentNullException.ThrowIfNull(changedIds);
        // A partial index is not exact: every managed element counts as affected.
        if (!complete)
        {
            // Distinct, because several managed ids can share one name.
            return [.. managed.Values.Distinct(StringComparer.Ordinal)];
        }
        var affectedManagedNames = new HashSet<string>(StringComparer.Ordinal);
        // Records at most two distinct origins per element, so each element is expanded at most
        // twice. Two are enough: a parent can equal only one of them, so at least one of the two
        // expansions counts it. Example: A and C changed, B reads A and C, and A reads B. From A,
        // the cycle returns to A and is skipped. The second expansion of B, from C, is what counts
        // A.
        var origins = new Dictionary<long, (long First, long? Second)>();
        var pending = new Queue<(long Element, long Origin)>();
        void add(long element, long origin)
        {
            if (origins.TryGetValue(element, out var recorded))
            {
                if (recorded.First == origin || recorded.Second != null)
                {
                    return;
                }
                origins[element] = (recorded.First, origin);
            }
            else
            {
                origins.Add(element, (origin, null));
            }
            pending.Enqueue((element, origin));
        }
        foreach (var changed in changedIds)
        {
            // A changed managed element counts itself only when it holds on self-change. Otherwise
            // it counts only when reached from a different origin.
            if (holdOnSelfChange.Contains(changed) && managed.TryGetValue(changed, out var self))
            {
                affectedManagedNames.Add(self);
            }
            add(changed, changed);
        }
        while (pending.TryDequeue(out var edge))
        {
            if (dependents.TryGetValue(edge.Element, out var parents))
            {
                foreach (var parent in parents)
                {
                    // A path that comes back to its own origin does not make the origin affected.
                    if (parent != edge.Origin && managed.TryGetValue(parent, out var name))
                    {
                        affectedManagedNames.Add(name);
                    }
                    // The parent's readers are reached in turn from the same origin.
                    add(parent, edge.Origin);
                }
            }
        }
        return affectedManagedNames;
    }

    /// <summary>
    /// The managed relationships whose own dependency set or relationship token changed since the
    /// previous snapshot. Every changed managed element counts when either index is partial or
    /// either token is unknown.
    /// </summary>
    public IReadOnlyCollection<string> ChangedManagedRelationships(
        DependencyImpactIndex previous, IEnumerable<long> changedIds)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(changedIds);
        var changed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in changedIds)
        {
            // Only changed ids that are managed now are considered. A dependency set or token
            // missing on either side, or a null token, counts as changed, and so does any change
            // when either index is partial.
            if (managed.TryGetValue(id, out var name)
                && (!complete || !previous.complete
                    || !dependencies.TryGetValue(id, out var current)
                    || !previous.dependencies.TryGetValue(id, out var before)
                    || !current.SetEquals(before)
                    || !relationshipTokens.TryGetValue(id, out var currentToken)
                    || currentToken == null
                    || !previous.relationshipTokens.TryGetValue(id, out var previousToken)
                    || previousToken == null
                    || !string.Equals(currentToken, previousToken, StringComparison.Ordinal)))
            {
                changed.Add(name);
            }
        }
        return changed;
    }
}
