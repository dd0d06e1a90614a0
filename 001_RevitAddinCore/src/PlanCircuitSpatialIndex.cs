namespace RevitAddin.Core;

/// <summary>
/// A static k-d index over valid plan circuits' oriented interior points. Each point is
/// represented once and its original input index is preserved. Range queries are an
/// exact axis-aligned interval search over a balanced tree; nearest ordering uses a deterministic
/// branch-and-bound search (squared distance, then original index), so exact seed ties cannot
/// depend on enumeration or query order.
/// </summary>
public sealed class PlanCircuitSpatialIndex
{
    private readonly Node? _root;
    public int Count { get; }

    private readonly record struct Entry(int Index, PointXY Point);

    private sealed class Node
    {
        public Entry Entry { get; }
        public Node? Left { get; }
        public Node? Right { get; }
        public int FirstIndex { get; }
        private double MinX { get; }
        private double MinY { get; }
        private double MaxX { get; }
        private double MaxY { get; }

        private Node(Entry entry, Node? left, Node? right)
        {
            Entry = entry;
            Left = left;
            Right = right;
            // FirstIndex is the smallest original index in the subtree. Nearest uses it to break
            // ties between subtrees.
            FirstIndex = Math.Min(entry.Index, Math.Min(left?.FirstIndex ?? entry.Index, right?.FirstIndex ?? entry.Index));
            // These four values are the bounding box of every point in the subtree, so Intersects
            // and DistanceLowerBound can prune a whole subtree at once.
            MinX = Math.Min(entry.Point.X, Math.Min(left?.MinX ?? entry.Point.X, right?.MinX ?? entry.Point.X));
            MinY = Math.Min(entry.Point.Y, Math.Min(left?.MinY ?? entry.Point.Y, right?.MinY ?? entry.Point.Y));
            MaxX = Math.Max(entry.Point.X, Math.Max(left?.MaxX ?? entry.Point.X, right?.MaxX ?? entry.Point.X));
            MaxY = Math.Max(entry.Point.Y, Math.Max(left?.MaxY ?? entry.Point.Y, right?.MaxY ?? entry.Point.Y));
        }

        public static Node? Build(Entry[] entries, int start, int count, bool splitX)
        {
            if (count == 0) return null;
            // This sorts only this subrange, in place; children sort disjoint subranges. Ties
            // broken by original index give a total order, so the tree shape is fixed for a given
            // set of entries.
            Array.Sort(entries, start, count, splitX ? ByX : ByY);
            // The median goes to the node. A count of 5 puts 2 entries left and 2 right; a count
            // of 4 puts 2 left and 1 right.
            var middle = start + count / 2;
            return new Node(
                entries[middle],
                Build(entries, start, middle - start, !splitX),
                Build(entries, middle + 1, start + count - middle - 1, !splitX));
        }

        public double DistanceLowerBound(PointXY seed)
        {
            // Clamping gives the box point closest to the seed, so the bound is 0 when the seed
            // lies inside the box.
            var dx = Math.Clamp(seed.X, MinX, MaxX) - seed.X;
            var dy = Math.Clamp(seed.Y, MinY, MaxY) - seed.Y;
            return dx * dx + dy * dy;
        }

        public bool Intersects(PointXY minimum, PointXY maximum)
            => MaxX >= minimum.X && MinX <= maximum.X && MaxY >= minimum.Y && MinY <= maximum.Y;

        private static readonly IComparer<Entry> ByX = Comparer<Entry>.Create((a, b) => Compare(a, b, true));
        private static readonly IComparer<Entry> ByY = Comparer<Entry>.Create((a, b) => Compare(a, b, false));
        private static int Compare(Entry a, Entry b, bool splitX)
        {
            var primary = splitX ? a.Point.X.CompareTo(b.Point.X) : a.Point.Y.CompareTo(b.Point.Y);
            return primary != 0 ? primary : a.Index.CompareTo(b.Index);
        }
    }

    public PlanCircuitSpatialIndex(IReadOnlyList<PointXY> pointsInside)
        : this((pointsInside ?? throw new ArgumentNullException(nameof(pointsInside)))
            .Select((point, index) => new Entry(index, point)).ToArray()) { }

    /// <summary>
    /// Builds a balanced index directly from an optional interior-point record, skipping
    /// missing entries while keeping each point's original index.
    /// </summary>
    public static PlanCircuitSpatialIndex FromInteriorPoints(IEnumerable<PointXY?> pointsInside)
    {
        ArgumentNullException.ThrowIfNull(pointsInside);
        var entries = new List<Entry>();
        var index = 0;
        foreach (var point in pointsInside)
        {
            // The index advances for missing points too, so identities stay input positions: [a,
            // null, b] yields identities 0 and 2.
            if (point is { } interior) entries.Add(new Entry(index, interior));
            ++index;
        }
        return new PlanCircuitSpatialIndex(entries.ToArray());
    }

    private PlanCircuitSpatialIndex(Entry[] entries)
    {
        Count = entries.Length;
        _root = Node.Build(entries, 0, entries.Length, splitX: true);
    }

    /// <summary>
    /// Yields circuit identities whose exact oriented interior point lies in the inclusive box,
    /// in deterministic tree pre-order.
    /// </summary>
    public IEnumerable<int> InBox(PointXY minimum, PointXY maximum, Action? onNodeVisited = null)
    {
        if (_root is null) yield break;
        var pending = new Stack<Node>();
        pending.Push(_root);
        while (pending.TryPop(out var node))
        {
            onNodeVisited?.Invoke();
            // A pruned node has already been counted by the callback.
            if (!node.Intersects(minimum, maximum)) continue;
            var point = node.Entry.Point;
            // All four edges are inclusive. A box with minimum above maximum on either axis
            // matches nothing.
            if (point.X >= minimum.X && point.X <= maximum.X && point.Y >= minimum.Y && point.Y <= maximum.Y)
                yield return node.Entry.Index;
            // Right is pushed last, so it is popped first; the order depends only on the tree.
            if (node.Left is not null) pending.Push(node.Left);
            if (node.Right is not null) pending.Push(node.Right);
        }
    }

    /// <summary>
    /// Yields circuit identities in increasing squared plan distance from <paramref name="seed"/>.
    /// The search stops when the caller stops enumerating; once the frontier is exhausted, all
    /// circuits have been enumerated.
    /// </summary>
    public IEnumerable<int> Nearest(PointXY seed, Action? onNodeVisited = null)
    {
        // Priorities compare as tuples, so equal distances order by index. A subtree's bound never
        // exceeds any point distance inside it, so a point leaves the queue only after every
        // subtree that could hold a closer point has been expanded.
        var queue = new PriorityQueue<(Node? Node, bool IsPoint), (double DistanceSquared, int Index)>();
        // For an empty index the null root is not pushed, and nothing is yielded.
        PushNode(_root, seed, queue);
        while (queue.TryDequeue(out var entry, out _))
        {
            if (entry.IsPoint)
            {
                yield return entry.Node!.Entry.Index;
                continue;
            }
            onNodeVisited?.Invoke();
            var node = entry.Node!;
            // The node's own point is queued rather than yielded, because a child may still hold a
            // closer point.
            queue.Enqueue((node, true), (SquaredDistance(node.Entry.Point, seed), node.Entry.Index));
            PushNode(node.Left, seed, queue);
            PushNode(node.Right, seed, queue);
        }
    }

    private static void PushNode(Node? node, PointXY seed, PriorityQueue<(Node? Node, bool IsPoint), (double, int)> queue)
    {
        if (node is not null) queue.Enqueue((node, false), (node.DistanceLowerBound(seed), node.FirstIndex));
    }

    private static double SquaredDistance(PointXY point, PointXY seed)
    {
        var dx = point.X - seed.X;
        var dy = point.Y - seed.Y;
        return dx * dx + dy * dy;
    }
}
