namespace RevitAddin.Core;

/// <summary>
/// Chains authored stairs into continuous walks for the walkthrough camera: a rig descended by its own
/// steps all day never arrives. Composition of <see cref="StairPath"/>, independently testable.
///
/// A walk is a maximal set of stairs joined end-to-end (one's Top reaches the next's Base, in rise as well as
/// horizontally). The spine goes from the component's lowest Base upward; every other stair in it is a side
/// branch, not part of the route.
/// </summary>
public static class StairWalkPlan
{
    /// <summary>
    /// Base and Top index PathMeters directly, so read them only when IsWalkable is true. Plan
    /// filters on that first.
    /// </summary>
    public readonly record struct WalkStair(string Name, IReadOnlyList<PointXYZ> PathMeters)
    {
        /// <summary>Where this stair's rigs start.</summary>
        public PointXYZ Base => PathMeters[0];
        /// <summary>Where this stair's rigs end.</summary>
        public PointXYZ Top => PathMeters[^1];
        /// <summary>
        /// True when this stair's rigs have a path to walk (at least two points),
        /// false when they do not.
        /// </summary>
        public bool IsWalkable => PathMeters is { Count: >= 2 };
    }

    /// <summary>
    /// The walk a camera rig flies: which stairs it passes, in order, and the polyline to fly along.
    /// Exposed separately from the camera placement so a caller can verify where the rigs sit
    /// before filming.
    /// </summary>
    /// <param name="Name">The spine's first stair's name.</param>
    /// <param name="StairNames">Every stair on the walk's spine, in the order the walk passes them.</param>
    /// <param name="PathMeters">The polyline the camera flies down the spine, each stair once, head-height.</param>
    /// <param name="HeadStairPathMeters">
    /// Just the first stair (its eye-height path), for aiming the camera when the walk starts.
    /// </param>
    public readonly record struct Walk(
        string Name,
        IReadOnlyList<string> StairNames,
        IReadOnlyList<PointXYZ> PathMeters,
        IReadOnlyList<PointXYZ> HeadStairPathMeters);

    // Eye height: each stair's path is lifted by this much so the rig does not sit inside the treads.
    public const double EyeHeightMeters = 1.6;

    // How far back, horizontally, the camera stands from the walk's head, against the direction of travel.
    public const double StandoffMeters = 2.5;

    // Two stairs join when one's Top lies within these distances of the other's Base: horizontally, and in rise.
    public const double JunctionToleranceMeters = 6.0;
    public const double JunctionRiseToleranceMeters = 0.3;

    /// <summary>Chains stairs into walks; <see cref="StairWalkPlan"/>'s own summary explains the grouping rule.</summary>
    /// <param name="stairs">Every stair in the model, walkable or not.</param>
    /// <exception cref="ArgumentNullException"><paramref name="stairs"/> is null.</exception>
    public static IReadOnlyList<Walk> Plan(IReadOnlyList<WalkStair> stairs)
    {
        ArgumentNullException.ThrowIfNull(stairs);

        // Walkable stairs only: a degenerate stair can be a component's lowest Base and would name the walk.
        // Ordered by lowest Base, then by name, so the same stairs chain into the same walks on every run.
        var seeds = stairs.Where(s => s.IsWalkable).OrderBy(s => s.Base.Z).ThenBy(s => s.Name, StringComparer.Ordinal).ToList();
        if (seeds.Count == 0)
        {
            return Array.Empty<Walk>();
        }

        // These are indexes into the ordered seeds, not into the caller's list.
        var claimed = new HashSet<int>();
        var walks = new List<Walk>();
        for (var seed = 0; seed < seeds.Count; seed++)
        {
            // Components are disjoint, so a seed already reached from an earlier seed's component
            // adds nothing new.
            if (claimed.Contains(seed))
            {
                continue;
            }
            var component = Component(seeds, seed);
            component.ForEach(index => claimed.Add(index));
            var spine = Spine(seeds, component);
            var path = Route(seeds, spine);
            // Consecutive identical points collapse in Route, so a walkable stair whose points all
            // coincide yields one point and no walk.
            if (path.Count >= 2)
            {
                // A walk needs at least two points to fly along.
                var names = spine.Select(index => seeds[index].Name).ToList();
                // The head path is the first spine stair alone, routed the same way, so it carries
                // the same eye height.
                walks.Add(new Walk(seeds[spine[0]].Name, names, path, Route(seeds, spine.Take(1))));
            }
        }
        return walks;
    }

    // Every walkable stair connected to the seed by a shared join, position and rise together.
    private static List<int> Component(List<WalkStair> stairs, int seed)
    {
        var seen = new HashSet<int> { seed };
        var queue = new Queue<int>();
        queue.Enqueue(seed);
        var members = new List<int>();
        while (queue.Count > 0)
        {
            var index = queue.Dequeue();
            members.Add(index);
            for (var other = 0; other < stairs.Count; other++)
            {
                if (seen.Contains(other) || !Adjacent(stairs[index], stairs[other]))
                {
                    continue;
                }
                seen.Add(other);
                queue.Enqueue(other);
            }
        }
        // Indexes are sorted so a component lists its members in seed order whatever order the
        // search found them.
        members.Sort();
        return members;
    }

    private static bool Adjacent(WalkStair a, WalkStair b)
    {
        // Adjacency is checked in both directions, so components ignore which way a stair runs.
        // Only the spine follows Top to Base.
        return Meets(a.Top, b.Base) || Meets(b.Top, a.Base);
    }

    private static bool Meets(PointXYZ top, PointXYZ nextBase)
    {
        // Both bounds are inclusive. For example, a Top at (0,0,3) and a Base at (4,3,3.2) are 5 m
        // apart in plan with a 0.2 m rise, so they join.
        return Math.Abs(top.Z - nextBase.Z) <= JunctionRiseToleranceMeters
            && Math.Sqrt(Sq(top.X - nextBase.X) + Sq(top.Y - nextBase.Y)) <= JunctionToleranceMeters;
    }

    // From its lowest Base, follow the stair whose Base meets this one's Top until there is none left. At a fork
    // the stair with the lowest Top is taken, then the first by name.
    private static List<int> Spine(List<WalkStair> stairs, List<int> component)
    {
        // This uses the same ordering as the seeds, so the start is always the component's lowest
        // seed index.
        var start = component
            .OrderBy(i => stairs[i].Base.Z)
            .ThenBy(i => stairs[i].Name, StringComparer.Ordinal)
            .First();
        var spine = new List<int> { start };
        var visited = new HashSet<int> { start };
        while (true)
        {
            var current = stairs[spine[^1]];
            // Visited stairs are skipped so that stairs joined in a loop cannot repeat forever.
            // Members of the component that are never reached stay off the spine as side branches.
            var next = component
                .Where(i => !visited.Contains(i) && Meets(current.Top, stairs[i].Base))
                .OrderBy(i => stairs[i].Top.Z)
                .ThenBy(i => stairs[i].Name, StringComparer.Ordinal)
                .DefaultIfEmpty(-1)
                .First();
            if (next < 0)
            {
                return spine;
            }
            visited.Add(next);
            spine.Add(next);
        }
    }

    // Each stair's own polyline, concatenated head-height, shared join points taken once.
    private static IReadOnlyList<PointXYZ> Route(List<WalkStair> stairs, IEnumerable<int> spine)
    {
        var path = new List<PointXYZ>();
        foreach (var index in spine)
        {
            foreach (var point in stairs[index].PathMeters)
            {
                var eye = new PointXYZ(point.X, point.Y, point.Z + EyeHeightMeters);
                // Only a point equal to the one just added is dropped. This takes the shared join
                // between stairs once, but a repeat further back stays.
                if (path.Count == 0 || !Same(path[^1], eye))
                {
                    path.Add(eye);
                }
            }
        }
        return path;
    }

    /// <summary>
    /// The plan points with elevations rising evenly, point by point, from <paramref name="baseZ"/> at the first
    /// to <paramref name="topZ"/> at the last. A single point gets <paramref name="baseZ"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="planPoints"/> is null.</exception>
    public static IReadOnlyList<PointXYZ> LegAtElevations(IReadOnlyList<PointXYZ> planPoints, double baseZ, double topZ)
    {
        ArgumentNullException.ThrowIfNull(planPoints);
        // Clamping to 1 avoids dividing by zero for one point, and an empty list returns empty.
        // For example, three points from 0 to 3 get elevations 0, 1.5 and 3.
        var last = Math.Max(1, planPoints.Count - 1);
        var path = new List<PointXYZ>(planPoints.Count);
        for (var i = 0; i < planPoints.Count; i++)
        {
            var fraction = planPoints.Count <= 1 ? 0.0 : (double)i / last;
            path.Add(new PointXYZ(planPoints[i].X, planPoints[i].Y, baseZ + (topZ - baseZ) * fraction));
        }
        return path;
    }

    /// <summary>
    /// Where the camera starts and which way it points. When the path's first segment moves in plan, the camera
    /// stands <see cref="StandoffMeters"/> back from the head against that direction and looks along it (plan unit
    /// vector). When it is vertical, the camera stands at the head and looks straight up or down; when it does not
    /// move at all, or the path has fewer than two points, the gaze is +X.
    /// </summary>
    /// <param name="path">The polyline the camera flies down the spine, each stair once, head-height.</param>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
    public static (PointXYZ Head, PointXYZ Gaze) StartGaze(IReadOnlyList<PointXYZ> path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (path.Count < 2)
        {
            // An empty path returns PointXYZ's default value as the head.
            var only = path.Count == 1 ? path[0] : default;
            return (only, new PointXYZ(1, 0, 0));
        }
        var head = path[0];
        var dx = path[1].X - head.X;
        var dy = path[1].Y - head.Y;
        var norm = Math.Sqrt((dx * dx) + (dy * dy));
        // A first segment of (3,4) in plan gives a gaze of (0.6,0.8,0), and the camera stands 1.5
        // m back in X and 2 m back in Y, at the head's height.
        if (norm > 1e-6)
        {
            var away = new PointXYZ(dx / norm, dy / norm, 0);
            return (
                new PointXYZ(head.X - (away.X * StandoffMeters), head.Y - (away.Y * StandoffMeters), head.Z),
                away);
        }
        var dz = path[1].Z - head.Z;
        // Below 1e-6 of plan movement, only the sign of the rise sets the gaze.
        return (head, Math.Abs(dz) <= 1e-9 ? new PointXYZ(1, 0, 0) : new PointXYZ(0, 0, Math.Sign(dz)));
    }

    private static bool Same(PointXYZ a, PointXYZ b)
    {
        const double tol = 1e-6;
        return Math.Abs(a.X - b.X) < tol && Math.Abs(a.Y - b.Y) < tol && Math.Abs(a.Z - b.Z) < tol;
    }

    private static double Sq(double v) => v * v;
}

/// <summary>
/// An outcome cache that is valid for as long as a caller-supplied stamp says it is, and no longer.
///
/// Whatever the read returns is kept, failures as well as successes, until the stamp for that key changes
/// or the memo is cleared.
/// </summary>
public sealed class StampedMemo<TKey, TStamp, TValue>
{
    private readonly Dictionary<TKey, (TStamp Stamp, TValue Value)> _values = new();

    /// <summary>How many reads actually ran.</summary>
    public int Reads { get; private set; }

    /// <param name="key">What is being read.</param>
    /// <param name="stamp">How to tell a reusable earlier read from a changed one; compared with equality.</param>
    /// <param name="read">Called only when the stamp changed (or on first use of the key); whatever it returns replaces the memo.</param>
    /// <exception cref="ArgumentNullException"><paramref name="read"/> is null.</exception>
    public TValue Get(TKey key, TStamp stamp, Func<TValue> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // A key whose stamp changed falls through and is overwritten below, so each key holds at
        // most one outcome.
        if (_values.TryGetValue(key, out var cached) && EqualityComparer<TStamp>.Default.Equals(cached.Stamp, stamp))
        {
            return cached.Value;
        }
        // The count rises before the read runs, so a read that throws is still counted. Nothing is
        // stored in that case, and any earlier entry for the key stays as it was.
        Reads++;
        var value = read();
        _values[key] = (stamp, value);
        return value;
    }

    /// <summary>Drops every cached outcome.</summary>
    public void Clear() => _values.Clear();
}
