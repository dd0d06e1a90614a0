namespace RevitAddin.Core;

// Walls indexed by elevation band for plan queries below. The readback needs
// every wall a cutter's band could reach — a set that can run to thousands of
// entries — once for every preview check and again for every cutter of every
// covering. Almost all of them reach none of the cutters, whose bands already
// reveal that geometrically. A directional segment tree over
// [min Z, max Z] answers exactly that without deciding boundary cases by
// rounding: descending below a node's key visits only walls whose min Z is
// smaller; descending above visits only walls whose max Z is larger. A wall
// the predicate rejects at that node could not pass it at the node's descendants
// either, because their bounds are contained in the same direction. The subtree
// is skipped without hiding any elevation disagreement.
//
// Runs back to back repeat the identical walk, though. Most checks
// share their band: the plan repeats each qualifying cutter per covering it
// patches, so the same band is asked for over and over. Repeats of a band hand
// back the one list built for it, reusable because nothing takes a list apart
// or joins two; a check hands its stream one band at a time and finishes with
// it before asking for the next, so no list is still open when its neighbour's
// band is read.
public sealed class WallPlanLineIndex
{
    public sealed record Entry(double MinZFeet, double MaxZFeet, IReadOnlyList<WallLineXY> Lines);

    private readonly Node? _root;

    // One list per band, shared by every repeat of the band.
    private readonly Dictionary<(double, double), IReadOnlyList<WallLineXY>> _bands = new();

    public WallPlanLineIndex(IReadOnlyList<Entry> walls)
    {
        ArgumentNullException.ThrowIfNull(walls);
        // Entries are copied into the tree at construction, so later changes to the caller's list
        // do not reach it.
        _root = Node.Build(walls.ToList());
    }

    // Every wall whose [min Z, max Z] the band reaches. Reaching the band is all
    // an index needs to do: a walk can only be spending its budget on a row
    // whose band met some wall, so dropping the rest trims no cost, and a band
    // no wall reaches reads as empty. Walking the band's own narrow bounds
    // instead would have to answer the separate question of where walls sit
    // *against* the band — what a slab-vs-underside class match needs — and
    // would answer the reach question by asking that narrow one per wall.
    public IReadOnlyList<WallLineXY> Overlapping(
        double baseElevationFeet,
        double topElevationFeet)
    {
        // The key is the exact pair of doubles, so bands differing in any bit are cached apart.
        // Entries are never evicted, and every caller asking for a band gets the same list object.
        var key = (baseElevationFeet, topElevationFeet);
        if (!_bands.TryGetValue(key, out IReadOnlyList<WallLineXY>? lines))
        {
            var results = new List<WallLineXY>();
            // An index with no walls still caches and returns an empty list.
            _root?.Collect(baseElevationFeet, topElevationFeet, results);
            lines = results;
            _bands.Add(key, lines);
        }
        return lines;
    }

    private sealed class Node
    {
        private readonly double _center;

        // MinZFeet ascending, so ascending scans can stop early.
        private readonly IReadOnlyList<Entry> _byMin;

        // MaxZFeet descending, for the matching descending early-out.
        private readonly IReadOnlyList<Entry> _byMax;
        private readonly Node? _left, _right;

        public Node(
            double center,
            IReadOnlyList<Entry> byMin,
            IReadOnlyList<Entry> byMax,
            Node? left,
            Node? right)
        {
            _center = center;
            _byMin = byMin;
            _byMax = byMax;
            _left = left;
            _right = right;
        }

        public static Node? Build(List<Entry> walls)
        {
            if (walls.Count == 0)
                return null;

            // A median of band centres, chosen for balance: a node keeps the
            // walls whose bounds span it, wherever it lies.
            double center = walls
                .Select(w => w.MinZFeet + (w.MaxZFeet - w.MinZFeet) / 2.0)
                .Order()
                .ElementAt(walls.Count / 2);

            var left = new List<Entry>();
            var right = new List<Entry>();
            var here = new List<Entry>();
            // Each wall goes to exactly one place, so a query adds its lines at most once.
            foreach (Entry wall in walls)
            {
                // Strict comparisons keep a wall whose bound touches the centre at this node.
                if (wall.MaxZFeet < center)
                    left.Add(wall);
                else if (wall.MinZFeet > center)
                    right.Add(wall);
                else
                    here.Add(wall);
            }

            return new Node(
                center,
                here.OrderBy(w => w.MinZFeet).ToList(),
                here.OrderByDescending(w => w.MaxZFeet).ToList(),
                Build(left),
                Build(right));
        }

        public void Collect(
            double baseElevation,
            double topElevation,
            List<WallLineXY> lines)
        {
            // The band lies entirely below the centre. Every wall here reaches up past the band,
            // so only MinZFeet decides. Walls on the right start above the centre and cannot reach
            // the band.
            if (topElevation < _center)
            {
                // Touching ends count as an overlap, so stop only past the band.
                foreach (Entry wall in _byMin)
                {
                    // Overlap means MinZFeet <= top and MaxZFeet >= base. The break relies on
                    // _byMin ascending.
                    if (wall.MinZFeet > topElevation)
                        break;
                    lines.AddRange(wall.Lines);
                }
                _left?.Collect(baseElevation, topElevation, lines);
            }
            else if (baseElevation > _center)
            {
                foreach (Entry wall in _byMax)
                {
                    if (wall.MaxZFeet < baseElevation)
                        break;
                    lines.AddRange(wall.Lines);
                }
                _right?.Collect(baseElevation, topElevation, lines);
            }
            else
            {
                // The band contains the centre, which every wall here spans, so all of them
                // overlap and both subtrees can hold more.
                foreach (Entry wall in _byMin)
                    lines.AddRange(wall.Lines);
                _left?.Collect(baseElevation, topElevation, lines);
                _right?.Collect(baseElevation, topElevation, lines);
            }
        }
    }
}
