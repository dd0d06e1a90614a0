namespace RevitAddin.Core;

/// <summary>
/// Coordinated wall-change orders are pass-scoped dependency graphs, not a wall-id
/// allow-list. Wall deletion is conservative; wall replacement gives dependent
/// hosts and joins only enough room to move, then restores intact joins.
/// Natively owned follower ties span orders: a wall joined into an opening-bearing
/// root must be carried with that opening, and a flipped/restored root removes
/// a flipped/restored room-boundary container's manufactured closure. Revit carries some of
/// those relations natively, while others have to be repaired explicitly.
/// </summary>
internal static class CoordinatedWallChanges
{
    /// <summary>
    /// Builds independent sets of wall orders that must be applied together. The
    /// before graph is the accepted plan; the after graph covers explicit root
    /// replacements that were not previously connected to an incoming wall.
    /// Only members affected by the order are connected, so one room create/change
    /// in a complex batch does not collapse the whole request into one pass.
    /// </summary>
    internal static Graph Components(
        DesignCommands design,
        DesignChangeDependents.Index relations,
        IReadOnlyDictionary<string, IElementCommand> prior,
        IReadOnlySet<string> changing,
        IReadOnlySet<string> observed,
        IReadOnlyDictionary<string, IElementCommand> hosts)
    {
        var current = ForwardTranslator.CommandsBySourceName(design);
        var adjacent = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var ties = new CoordinatedTies();
        // The after pass runs first, so its ties are recorded first. CoordinatedTies keeps only
        // the first tie for each follower and root, so this order decides which relation and carry
        // flag survive when both passes name a pair.
        AddRelations(relations, current, false, current, prior, changing, observed, adjacent, ties);
        // The before pass rebuilds the index from the prior commands, because a root that this
        // pass deletes has no row in the index for the current design.
        AddRelations(DesignChangeDependents.Build(prior.Values.ToList()), prior, true,
            current, prior, changing, observed, adjacent, ties);

        // Both current and prior commands are scanned, so a roof or host link present on only one
        // side still ties the pair.
        foreach (var command in current.Values.Concat(prior.Values))
        {
            if (command is CreateSlabOpeningCommand { CoveringRoofSourceName: { } roof } &&
                (current.GetValueOrDefault(roof) is CreateRoofCommand
                { SlopedGlazing: not null } ||
                prior.GetValueOrDefault(roof) is CreateRoofCommand
                { SlopedGlazing: not null }))
                Connect(command.SourceName, roof, NativeRelation.None, false,
                    changing, observed, adjacent, ties);
            var host = command.HostSourceName;
            // Only wall-hosted coverings are left uncarried, so WaitingWith walks from them up to
            // their host.
            if (host is not null)
                Connect(command.SourceName, RootOf(host), NativeRelation.HostedInsert,
                    command is not CreateWallHostedCoveringCommand,
                    changing, observed, adjacent, ties);

            // A host listed in hosts is replaced by that command's source name, so the edge lands
            // on the root. An unlisted host is used as named.
            string RootOf(string source) => hosts.TryGetValue(source, out var root) ? root.SourceName : source;
        }
        return new Graph(ConnectedComponents(adjacent), ties);
    }

    private static IReadOnlyList<IReadOnlySet<string>> ConnectedComponents(
        Dictionary<string, HashSet<string>> adjacent)
    {
        var groups = new List<IReadOnlySet<string>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var start in adjacent.Keys)
        {
            if (!seen.Add(start)) continue;
            var group = new HashSet<string>(StringComparer.Ordinal) { start };
            var queue = new Queue<string>();
            queue.Enqueue(start);
            while (queue.TryDequeue(out var name))
                foreach (var next in adjacent[name])
                    if (seen.Add(next)) { group.Add(next); queue.Enqueue(next); }
            if (group.Count > 1) groups.Add(group);
        }
        return groups;
    }

    /// <summary>
    /// Connect each native dependent to every root that is itself being changed
    /// in this pass. A dependent before an opening or hosted-wall root, or
    /// after a reverted or partially applied host, moves with that host; a
    /// relation outside the changed subgraph stays deterministic rather than
    /// amplifying an order into the whole item.
    /// Provenance chooses the context of comparison. Reading the current file can
    /// miss an old root, and reading the committed order can miss one the pass
    /// destroys; neither alone distinguishes native dependency from compatibility.
    /// </summary>
    private static void AddRelations(
        DesignChangeDependents.Index index,
        IReadOnlyDictionary<string, IElementCommand> commands,
        bool before,
        IReadOnlyDictionary<string, IElementCommand> current,
        IReadOnlyDictionary<string, IElementCommand> prior,
        IReadOnlySet<string> changing,
        IReadOnlySet<string> observed,
        Dictionary<string, HashSet<string>> adjacent,
        CoordinatedTies ties)
    {
        foreach (var (source, command) in commands)
        {
            // A newly created room stays conservative: moving it alone would manufacture
            // a boundary/opening/host link that was never in the design.
            if (IsRoomCreate(command, prior)) continue;
            foreach (var row in index.RootsOf(source))
            {
                var root = row.Root;
                var relation = row.Kind;
                if (!changing.Contains(root) || observed.Contains(root)) continue;
                // Consumed-only regions are maintained by their neighbouring wall:
                // moving the bare region entry invents ownership Revit never had.
                if (relation == NativeRelation.JoinedWall &&
                    prior.TryGetValue(source, out var subject) &&
                    WallJoinReach.Of(subject) is null) continue;
                var oldRoot = prior.GetValueOrDefault(root);
                var newRoot = current.GetValueOrDefault(root);
                // A root that still exists and that RootChanged reports as unchanged ties nothing,
                // so dependents of an untouched wall stay out of its group.
                if (newRoot is not null && !DesignChangeDependents.RootChanged(oldRoot, newRoot)) continue;
                // In the before pass, a tie forms only when the root is gone from the current
                // design while its dependent remains there.
                if ((before && newRoot is null && current.ContainsKey(source)) ||
                    (!before && (
                        // An item which becomes wall-bounded in-place is an inserted
                        // join, not an extension of an existing region. The new wall
                        // cannot be named by the old region row.
                        (relation == NativeRelation.JoinedWall && oldRoot is not null &&
                         WallJoinReach.Of(oldRoot) is not null && !prior.ContainsKey(source)) ||
                        // An after-recipe must be checked against the old root for
                        // typed relations like boundary or actual open-host host.
                        DesignChangeDependents.FollowsThisPass(
                            row,
                            prior.GetValueOrDefault(source), command))))
                {
                    // Joins and room boundaries are marked as carried by Revit, so WaitingWith
                    // never walks from these followers up to their root. Other relations are
                    // walked both ways.
                    Connect(source, root, relation,
                        relation == NativeRelation.JoinedWall || relation == NativeRelation.BoundedRoom,
                        changing, observed, adjacent, ties);
                }
            }
        }
    }

    private static bool IsRoomCreate(IElementCommand command, IReadOnlyDictionary<string, IElementCommand> prior) =>
        command is CreateRoomCommand && !prior.ContainsKey(command.SourceName);

    private static void Connect(
        string follower, string root, NativeRelation how, bool revitCarries,
        IReadOnlySet<string> changing, IReadOnlySet<string> observed,
        Dictionary<string, HashSet<string>> adjacent, CoordinatedTies ties)
    {
        // Self-ties, observed names and names outside changing are dropped. So adjacent only ever
        // links two distinct changing, unobserved names.
        if (follower == root || observed.Contains(follower) || observed.Contains(root) ||
            !changing.Contains(follower) || !changing.Contains(root)) return;
        ties.Add(follower, root, how, revitCarries);
        if (!adjacent.TryGetValue(follower, out var followerNeighbours))
            adjacent[follower] = followerNeighbours = new HashSet<string>(StringComparer.Ordinal);
        if (!adjacent.TryGetValue(root, out var rootNeighbours))
            adjacent[root] = rootNeighbours = new HashSet<string>(StringComparer.Ordinal);
        // The edge is stored both ways for the component search. Direction is kept only in ties.
        followerNeighbours.Add(root);
        rootNeighbours.Add(follower);
    }

    internal sealed record Graph(
        IReadOnlyList<IReadOnlySet<string>> Components,
        CoordinatedTies Ties);
}
