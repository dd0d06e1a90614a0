namespace RevitAddin.Core;

/// <summary>
/// The native ties among follower wall orders, within one coordinated pass.
/// <para>One wall can be "coordinated" by more reasons than one, and every one
/// of them matters:</para>
/// <list type="bullet">
/// <item><description>An opening line names the host wall its wall is hosted in.</description></item>
/// <item><description>A wall that joins a wall is cut where that wall is cut, and has to
/// carry the native joint that cut left behind.</description></item>
/// <item><description>A flipped or restored root removes every manufactured closure of a
/// room-boundary container; the container has to be replaced with the root,
/// or it keeps pointing at a wall that no longer splits it.</description></item>
/// </list>
/// <para>Pure bookkeeping over the component's roots: which follower depends on which, and
/// what to move when a root is moved, recreated or kept out of a join beyond that root's own
/// reach. Everything Revit-facing stays in the translator, which is why this is testable
/// without Revit.</para>
/// </summary>
internal sealed class CoordinatedTies
{
    private readonly Dictionary<string, List<Tie>> _byRoot = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Tie>> _byFollower = new(StringComparer.Ordinal);

    internal void Add(string follower, string root, NativeRelation how, bool revitCarries)
    {
        // Ties are unique per follower and root. A later Add for the same pair is ignored even
        // when its relation or carry flag differs.
        var forward = ListOf(_byFollower, follower);
        if (forward.Exists(tie => tie.Root == root)) return;
        var tie = new Tie(follower, root, how, revitCarries);
        forward.Add(tie);
        ListOf(_byRoot, root).Add(tie);
    }

    /// <summary>One tie: the wall that is coordinated, and the root it is coordinated
    /// <em>with</em>. <paramref name="How"/> is the native relation the tie carries across the
    /// component. Ties are followed both ways — see <see cref="WaitingWith"/> — but the graph the ties
    /// grow out of is an ordering relation, so the pair keeps its name.</summary>
    internal readonly record struct Tie(
        string Follower, string Root,
        NativeRelation How,
        // When true, the tie is not followed from the follower up to its root.
        bool RevitCarries);

    /// <summary>A wall the component reaches coordinated with the parent order: the reached
    /// <paramref name="Name"/>, which <paramref name="Seed"/> it is tied to, the wall
    /// <paramref name="From"/> which it was reached, and the <paramref name="How"/> of the
    /// edge that carried it there.</summary>
    internal readonly record struct Reached(
        string Name, string Seed, string From,
        NativeRelation How);

    /// <summary>
    /// Everything the component must move beside wall orders that are staying while any of its orders
    /// is recreated, reached by walking the native ties from the changing wall out to the
    /// walls reachable through them.
    /// <para>A component is reachable from either end of a tie, so every direction has to be
    /// followed: a host has to reach its followers, and a join has to reach the wall it joins.</para>
    /// <para>Returns only walls outside <paramref name="seeds"/>: an order that is already part
    /// of the parent request reapplies with it, rather than running a nested pass of its own.</para>
    /// </summary>
    internal IReadOnlyList<Reached> WaitingWith(
        IReadOnlyCollection<string> seeds, IReadOnlyCollection<string> heldFollowers)
    {
        var reached = new List<Reached>();
        // Seeds start claimed, so they never appear in the result. Claimed is shared across seeds,
        // so each wall is reported once, under the first seed that reaches it.
        var claimed = new HashSet<string>(seeds, StringComparer.Ordinal);
        foreach (var seed in seeds)
        {
            // Followers are claimed before the upward walk. A wall that is both follower and root
            // of the seed is reported as a follower with its tie's relation.
            Descend(seed, seed, claimed, reached);
            var frontier = new List<string> { seed };
            for (var position = 0; position < frontier.Count; position++)
            {
                foreach (var tie in TiesOf(_byFollower, frontier[position]))
                {
                    // The upward walk skips ties Revit carries and records None, since the reached
                    // wall is a root, not a typed follower.
                    if (tie.RevitCarries || !claimed.Add(tie.Root)) continue;
                    frontier.Add(tie.Root);
                    reached.Add(new Reached(tie.Root, seed, frontier[position], NativeRelation.None));
                }
            }
            // Each root reached upward brings its own followers, so walls sharing a root with the
            // seed are carried too.
            foreach (var root in frontier.Skip(1)) Descend(root, seed, claimed, reached);
        }

        // A held follower that was not reached yet can still have followers beneath it;
        // they are carried with it.
        foreach (var held in heldFollowers.Where(claimed.Add))
            Descend(held, held, claimed, reached);
        // Held followers are claimed but not listed. Only the walls beneath them appear, with the
        // held wall as their seed.
        return reached;
    }

    private void Descend(
        string from, string seed, HashSet<string> claimed, List<Reached> reached)
    {
        var frontier = new List<string> { from };
        for (var position = 0; position < frontier.Count; position++)
            foreach (var tie in TiesOf(_byRoot, frontier[position]))
            {
                if (!claimed.Add(tie.Follower)) continue;
                frontier.Add(tie.Follower);
                reached.Add(new Reached(tie.Follower, seed, frontier[position], tie.How));
            }
    }

    /// <summary>
    /// A name with no ties gets a fresh empty list rather than a new entry, so queries never grow
    /// the maps.
    /// </summary>
    private static IReadOnlyList<Tie> TiesOf(Dictionary<string, List<Tie>> ties, string name) =>
        ties.TryGetValue(name, out var edges) ? edges : new List<Tie>();

    private static List<Tie> ListOf(Dictionary<string, List<Tie>> ties, string name)
    {
        if (!ties.TryGetValue(name, out var edges)) ties[name] = edges = [];
        return edges;
    }
}
